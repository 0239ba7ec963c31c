// Replacement for the BIM server: its data lives in one JSON file (users, teams, projects with
// members and rights, models with their topology trees, element types, objects with attribute
// groups, free attribute templates, issues with rights, pins). Reads come from that file; writes
// change it and save it back. Its path is the setting BIMPLUS_DATA_FILE (an environment variable);
// without it, the sample data shipped beside this assembly is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BimPlus.Sdk.Data.DbCore;
using BimPlus.Sdk.Data.TenantDto;
using BimPlus.Sdk.Data.UserAdministration;
using BimPlus.Sdk.Utilities.V2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BimPlus.Sdk.Data.Setting
{
    internal static class DataFileSetting
    {
        public const string Variable = "BIMPLUS_DATA_FILE";

        public static string Path => Environment.GetEnvironmentVariable(Variable) is string path && path.Length > 0
            ? path
            : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(DataFileSetting).Assembly.Location), "bimplus-data.json");
    }
}

namespace BimPlus.Sdk.Utilities.V2
{
    internal sealed class ServerData
    {
        public string ServerName { get; set; }
        public List<DataUser> Users { get; set; } = new List<DataUser>();
        public List<DtoClientTeam> Teams { get; set; } = new List<DtoClientTeam>();
        public List<DataProject> Projects { get; set; } = new List<DataProject>();
        public List<DtoDivision> Divisions { get; set; } = new List<DtoDivision>();
        public List<DtoTopology> Topologies { get; set; } = new List<DtoTopology>();
        public List<DtoElementType> ElementTypes { get; set; } = new List<DtoElementType>();
        public List<DataObject> Objects { get; set; } = new List<DataObject>();
        public List<DtoAttributeTemplate> Templates { get; set; } = new List<DtoAttributeTemplate>();
        public List<DtoIssue> Issues { get; set; } = new List<DtoIssue>();
        public List<DtoPin> Pins { get; set; } = new List<DtoPin>();
    }

    internal sealed class DataUser : DtoUser
    {
        public string Password { get; set; }
        public List<Guid> Teams { get; set; } = new List<Guid>();
    }

    internal sealed class DataProject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string TeamSlug { get; set; }
        public List<DataMember> Members { get; set; } = new List<DataMember>();
        public Dictionary<Guid, object> Attributes { get; set; } = new Dictionary<Guid, object>();
    }

    internal sealed class DataMember
    {
        public string Email { get; set; }
        public bool CanEdit { get; set; }
    }

    internal sealed class DataObject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public Guid ProjectId { get; set; }
        public Guid DivisionId { get; set; }
        public Dictionary<string, Dictionary<string, DtoAttributDefinition>> AttributeGroups { get; set; } = new Dictionary<string, Dictionary<string, DtoAttributDefinition>>();
    }
}

namespace BimPlus.Sdk.Utilities
{
    internal sealed class DataStore
    {
        private readonly string _path;
        private ServerData _data;
        private DateTime _readAt;

        private DataStore(string path) => _path = path;

        /// <summary>The store that the latest IntegrationBase opened.</summary>
        public static DataStore Current { get; private set; }

        /// <summary>The server's data, read again whenever the file changed since it was last read or saved.</summary>
        public ServerData Data
        {
            get
            {
                if (_data == null || File.GetLastWriteTimeUtc(_path) != _readAt)
                {
                    _data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(_path));
                    _readAt = File.GetLastWriteTimeUtc(_path);
                }
                return _data;
            }
        }

        public static DataStore Open(string path) => Current = new DataStore(path);

        public void Save()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(Data, Formatting.Indented));
            _readAt = File.GetLastWriteTimeUtc(_path);
        }

        /// <summary>A copy, as a server answers: changing it changes nothing until it is sent back.</summary>
        public static T Copy<T>(T value) => value == null ? default : JToken.FromObject(value).ToObject<T>();

        public DtObject ToDtObject(DataObject data)
        {
            var type = DbObjectList.GetType(data.Type);
            if (type == null) return null;
            var obj = (DtObject)Activator.CreateInstance(type);
            obj.Id = data.Id;
            obj.Name = data.Name;
            foreach (var group in data.AttributeGroups)
            {
                var attributes = new DtoAttributesGroup();
                foreach (var attribute in group.Value)
                    attributes.AddProperty(attribute.Key, Copy(attribute.Value));
                obj.AttributeGroups.Add(group.Key, attributes);
            }
            return obj;
        }
    }
}
