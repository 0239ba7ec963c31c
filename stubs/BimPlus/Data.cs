// Replacement for the BIM server client's data types (BimPlus.Sdk.*), written from the add-in's calls:
// only the types and members that it uses. Instances are read from and written to the server's data
// file by DataStore (Store.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using BimPlus.Sdk.Data.Authentication;
using BimPlus.Sdk.Data.ProjectManagement;
using BimPlus.Sdk.Data.UserAdministration;
using BimPlus.Sdk.IfcData;
using BimPlus.Sdk.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BimPlus.Sdk.Data.DbCore
{
    /// <summary>An object of the model; its subclasses are the element types (DbObjectList maps them).</summary>
    public class DtObject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, DtoAttributesGroup> AttributeGroups { get; set; } = new Dictionary<string, DtoAttributesGroup>();

        [JsonIgnore]
        public int? OrderNumber { get; set; }

        public DbLayer GetDiscipline() => DbLayerHandler.GetLayer(DbObjectList.Discpline(DbObjectList.GetElementTypeId(GetType())));
    }

    /// <summary>Attribute group: attribute name to its definition (or plain value).</summary>
    public class DtoAttributesGroup : Dictionary<string, object>
    {
        public void AddProperty(string name, object value) => this[name] = value;
    }

    public enum Controltype { Text = 0, Checkbox = 1, Date = 2, Number = 3, Dropdown = 4 }

    [Flags]
    public enum ObjectRequestProperties { }

    public class DtoAttributDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }

        /// <summary>The value's type name, for example "string", "double", "bool", "DateTime".</summary>
        public string Type { get; set; }
        public object Value { get; set; }
        public bool IsChangeable { get; set; }
        public bool IsInternal { get; set; }
        public Controltype Control { get; set; }

        /// <summary>Drop-down entries: a JSON object (key to text) or a JSON array (texts).</summary>
        public object EnumDefinition { get; set; }
        public string OriginalEnumDefinitionSelectString { get; set; }

        public object Clone() => MemberwiseClone();

        [JsonIgnore]
        public Type DataType
        {
            get
            {
                switch (Type?.ToLowerInvariant())
                {
                    case "bool":
                    case "boolean": return typeof(bool);
                    case "double": return typeof(double);
                    case "int": return typeof(int);
                    case "datetime": return typeof(DateTime);
                    default: return typeof(string);
                }
            }
        }
    }

    /// <summary>A free attribute template (property set) for a type of element.</summary>
    public class DtoAttributeTemplate
    {
        public string TypeKey { get; set; }
        public string Name { get; set; }
        public List<Data.DtoFreeAttribute> FreeAttributes { get; set; } = new List<Data.DtoFreeAttribute>();
    }

    public class DtoElementType
    {
        public Guid Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Discipline { get; set; }
    }

    public class DtoTopology
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public List<DtoTopology> Children { get; set; }
    }

    /// <summary>Maps the element type names of the server to DtObject subclasses.</summary>
    public static class DbObjectList
    {
        private static readonly Dictionary<string, Type> Types = typeof(DtObject).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(DtObject))).ToDictionary(t => t.Name);

        /// <summary>The class for a type name, or null when no element type has that name.</summary>
        public static Type GetType(string typeName) => typeName != null && Types.TryGetValue(typeName, out var type) ? type : null;

        public static string GetKey(Type type) => type?.Name;

        public static string Discpline(Guid elementTypeId) => DataStore.Current.Data.ElementTypes.FirstOrDefault(e => e.Id == elementTypeId)?.Discipline;

        internal static Guid GetElementTypeId(Type type) => DataStore.Current.Data.ElementTypes.FirstOrDefault(e => e.Type == type.Name)?.Id ?? Guid.Empty;
    }
}

namespace BimPlus.Sdk.Data
{
    public class DtoFreeAttribute
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FreeAttribTypeStr { get; set; }
        public int Changeable { get; set; }
        public string ControlType { get; set; }
        public string EnumDefinition { get; set; }
    }
}

namespace BimPlus.Sdk.Data.IfcData
{
    public class Wall : DbCore.DtObject { }

    public class Door : DbCore.DtObject { }
}

namespace BimPlus.Sdk.Data.Structure
{
    public class Slab : DbCore.DtObject { }

    public class Beam : DbCore.DtObject { }
}

namespace BimPlus.Sdk.IfcData
{
    public enum DbLayer { AllLayers = 0, Memo = 1, Architecture = 2, Structure = 3, Installation = 4 }

    public static class DbLayerHandler
    {
        /// <summary>The layer of a discipline name; Memo when there is none or it is unknown.</summary>
        public static DbLayer GetLayer(string discipline) =>
            Enum.TryParse(discipline, true, out DbLayer layer) && layer != DbLayer.AllLayers ? layer : DbLayer.Memo;
    }
}

namespace BimPlus.Sdk.Data.ProjectManagement
{
    public class DtoProjectRights
    {
        public bool ProjectEdit { get; set; }
    }
}

namespace BimPlus.Sdk.Data.Authentication
{
    public class DtoMediumUser
    {
        public Guid Id { get; set; }
        public string Email { get; set; }
    }
}

namespace BimPlus.Sdk.Data.UserAdministration
{
    public class DtoUser
    {
        public Guid Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public override string ToString() => Email;
    }

    public class DtoProjectMember
    {
        public DtoUser User { get; set; }
        public bool CanEdit { get; set; }
    }

    public class DtoIssueRights
    {
        public List<DtoIssueProperty> Properties { get; set; } = new List<DtoIssueProperty>();
    }

    /// <summary>A property of an issue that may be edited, with its allowed values (null: free input).</summary>
    public class DtoIssueProperty
    {
        public string Name { get; set; }
        public List<string> EnumValues { get; set; }
    }
}

namespace BimPlus.Sdk.Data.Analysis
{
    public class DtoSubscription
    {
        public string Value { get; set; }
        public string Status { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }

    /// <summary>
    /// The team subscriptions that the stand-in answers. None is valid: the add-in's licence stays
    /// unpaid unless a test grants one through its own call. No data file, setting or start sets it.
    /// </summary>
    public static class Subscriptions
    {
        private static readonly Dictionary<Guid, List<DtoSubscription>> Granted = new Dictionary<Guid, List<DtoSubscription>>();

        public static void Grant(Guid teamId, DtoSubscription subscription)
        {
            if (!Granted.TryGetValue(teamId, out var list)) Granted[teamId] = list = new List<DtoSubscription>();
            list.Add(subscription);
        }

        public static void Revoke(Guid teamId) => Granted.Remove(teamId);

        internal static List<DtoSubscription> Of(Guid teamId) =>
            Granted.TryGetValue(teamId, out var list) ? list.ToList() : new List<DtoSubscription>();
    }
}

namespace BimPlus.Sdk.Data.TenantDto
{
    public class DtoClientTeam
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
    }

    public class DtoShortProject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string TeamSlug { get; set; }
        public DtoProjectRights Rights { get; set; } = new DtoProjectRights();
    }

    public class DtoDivision
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid ProjectId { get; set; }
        public Guid? TopologyDivisionId { get; set; }

        public override string ToString() => Name;
    }

    public class DtoIssue
    {
        public Guid Id { get; set; }
        public int ShortId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        public DtoUser Responsible { get; set; }
        public DtoMediumUser Creator { get; set; }
        public DateTimeOffset? DueDate { get; set; }
        public DtoIssueRights Rights { get; set; }
        public string Scene { get; set; }
        public Guid ProjectId { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset ModifiedAt { get; set; }
    }

    public class DtoPin
    {
        public Guid Id { get; set; }
        public Guid IssueId { get; set; }
    }

    public class DtoScene
    {
        public DtoSceneObjects Objects { get; set; }
    }

    public class DtoSceneObjects
    {
        public List<Guid> Selected { get; set; }
        public List<Guid> HighlightedSelected { get; set; }
    }
}

namespace BimPlus.Sdk.Message
{
    /// <summary>An error that a call reported, as IntegrationBase.ExceptionList holds it.</summary>
    public class ExceptionMessage
    {
        public ExceptionMessage(Exception exception, string source)
        {
            Exception = exception;
            Source = source;
        }

        public Exception Exception { get; }
        public string Source { get; }
        public string Message => Exception.Message;
    }
}
