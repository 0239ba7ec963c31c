// Replacement for the BIM server's API as the client library exposes it (BimPlus.Sdk.Api): each call
// reads or writes the server's data file (DataStore) for real, as the logged-in user. Calls that fail
// add an entry to IntegrationBase.ExceptionList, as the client library does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BimPlus.Client.Integration;
using BimPlus.Sdk.Data.Analysis;
using BimPlus.Sdk.Data.DbCore;
using BimPlus.Sdk.Data.TenantDto;
using BimPlus.Sdk.Data.UserAdministration;
using BimPlus.Sdk.Utilities;
using BimPlus.Sdk.Utilities.V2;

namespace BimPlus.Sdk.Api
{
    public class ApiCore
    {
        private readonly IntegrationBase _integrationBase;

        internal ApiCore(IntegrationBase integrationBase)
        {
            _integrationBase = integrationBase;
            Divisions = new DivisionsApi(this);
            Projects = new ProjectsApi(this);
            Objects = new ObjectsApi(this);
            DtObjects = new DtObjectsApi(this);
            Issues = new IssuesApi(this);
        }

        public DivisionsApi Divisions { get; }
        public ProjectsApi Projects { get; }
        public ObjectsApi Objects { get; }
        public DtObjectsApi DtObjects { get; }
        public IssuesApi Issues { get; }

        internal ServerData Data => DataStore.Current.Data;
        internal void Save() => DataStore.Current.Save();

        /// <summary>Throws unless logged in: the server refuses calls without a session.</summary>
        internal string User
        {
            get
            {
                if (!_integrationBase.IsLoggedIn) throw new UnauthorizedAccessException("Not logged in.");
                return _integrationBase.UserName;
            }
        }

        internal bool CanEdit(Guid projectId) =>
            Data.Projects.FirstOrDefault(p => p.Id == projectId)?.Members.Any(m => m.Email == User && m.CanEdit) == true;

        internal T Fail<T>(Exception exception, string call, T result)
        {
            _integrationBase.AddExceptionMessage(exception, call);
            return result;
        }

        /// <summary>The team's subscriptions; the licence service answers without a session.</summary>
        public List<DtoSubscription> GetSubscriptions(Guid teamId) => Subscriptions.Of(teamId);

        public List<DtoClientTeam> GetTeams()
        {
            var user = Data.Users.First(u => u.Email == User);
            return Data.Teams.Where(t => user.Teams.Contains(t.Id)).Select(DataStore.Copy).ToList();
        }

        public DtoClientTeam GetTeam(string id) => GetTeams().FirstOrDefault(t => t.Id.ToString() == id);

        /// <summary>The projects of a team that the user is a member of, with the user's rights.</summary>
        internal List<DtoShortProject> GetProjects(string teamSlug) => Data.Projects
            .Where(p => p.TeamSlug == teamSlug && p.Members.Any(m => m.Email == User))
            .Select(p => new DtoShortProject
            {
                Id = p.Id,
                Name = p.Name,
                TeamSlug = p.TeamSlug,
                Rights = new Data.ProjectManagement.DtoProjectRights { ProjectEdit = CanEdit(p.Id) }
            }).ToList();
    }

    public class DivisionsApi
    {
        private readonly ApiCore _api;

        internal DivisionsApi(ApiCore api) => _api = api;

        public List<DtoDivision> GetProjectDivisions(Guid projectId)
        {
            var _ = _api.User;
            return _api.Data.Divisions.Where(d => d.ProjectId == projectId).Select(DataStore.Copy).ToList();
        }

        public DtoDivision Get(Guid divisionId)
        {
            var _ = _api.User;
            return DataStore.Copy(_api.Data.Divisions.FirstOrDefault(d => d.Id == divisionId));
        }
    }

    public class ProjectsApi
    {
        private readonly ApiCore _api;

        internal ProjectsApi(ApiCore api) => _api = api;

        /// <summary>The element types of the objects that a model (its topology division) holds.</summary>
        public List<DtoElementType> GetProjectElementTypes(Guid topologyDivisionId)
        {
            var _ = _api.User;
            var types = _api.Data.Objects.Where(o => o.DivisionId == topologyDivisionId).Select(o => o.Type).Distinct().ToList();
            return _api.Data.ElementTypes.Where(e => types.Contains(e.Type)).Select(DataStore.Copy).ToList();
        }

        /// <summary>A project that the user is a member of, or null.</summary>
        public DtoShortProject GetShortProject(Guid projectId)
        {
            var project = _api.Data.Projects.FirstOrDefault(p => p.Id == projectId);
            return project == null ? null : _api.GetProjects(project.TeamSlug).FirstOrDefault(p => p.Id == projectId);
        }

        public List<DtoProjectMember> GetMembers(Guid projectId)
        {
            var _ = _api.User;
            var project = _api.Data.Projects.FirstOrDefault(p => p.Id == projectId);
            if (project == null) return _api.Fail<List<DtoProjectMember>>(new KeyNotFoundException("No project " + projectId), "GetMembers", null);
            return project.Members.Select(m => new DtoProjectMember
            {
                User = DataStore.Copy<DtoUser>(_api.Data.Users.First(u => u.Email == m.Email)),
                CanEdit = m.CanEdit
            }).ToList();
        }
    }

    public class ObjectsApi
    {
        private readonly ApiCore _api;

        internal ObjectsApi(ApiCore api) => _api = api;

        /// <summary>The model's topology tree, its root being the topology division.</summary>
        public DtoTopology GetTopology(Guid topologyDivisionId, bool withObjects)
        {
            var _ = _api.User;
            // The stub ignores withObjects and returns the stored tree whatever its value, whereas
            // the client library passes the flag on to the server with the request.
            var topology = _api.Data.Topologies.FirstOrDefault(t => t.Id == topologyDivisionId);
            return topology != null ? DataStore.Copy(topology) : _api.Fail<DtoTopology>(new KeyNotFoundException("No topology " + topologyDivisionId), "GetTopology", null);
        }
    }

    public class DtObjectsApi
    {
        private readonly ApiCore _api;

        internal DtObjectsApi(ApiCore api) => _api = api;

        /// <summary>The objects of a type in a project or in one of its models (topology division).</summary>
        public List<DtObject> GetObjects(Guid projectOrDivisionId, Type type, ObjectRequestProperties properties)
        {
            var _ = _api.User;
            return _api.Data.Objects.Where(o => (o.ProjectId == projectOrDivisionId || o.DivisionId == projectOrDivisionId) && o.Type == type.Name)
                .Select(DataStore.Current.ToDtObject).ToList();
        }

        /// <summary>
        /// The stub drops withAttributes, withInternals and withChildren and answers the same as
        /// the other overload, whereas the client library sends these flags to the server with the
        /// request.
        /// </summary>
        public List<DtObject> GetObjects(Guid projectOrDivisionId, Type type, bool withAttributes, bool withInternals, bool withChildren) =>
            GetObjects(projectOrDivisionId, type, default(ObjectRequestProperties));

        public DtObject GetObject(Guid id, ObjectRequestProperties properties)
        {
            var _ = _api.User;
            var data = _api.Data.Objects.FirstOrDefault(o => o.Id == id);
            return data != null ? DataStore.Current.ToDtObject(data) : _api.Fail<DtObject>(new KeyNotFoundException("No object " + id), "GetObject", null);
        }

        /// <summary>A project attribute's value, or null when the project has no such attribute.</summary>
        public DtoAttributDefinition GetAttribute(Guid projectId, Guid attributeId)
        {
            var _ = _api.User;
            var project = _api.Data.Projects.FirstOrDefault(p => p.Id == projectId);
            return project != null && project.Attributes.TryGetValue(attributeId, out var value)
                ? new DtoAttributDefinition { Id = attributeId, Value = value }
                : null;
        }

        /// <summary>The free attribute templates (property sets) of a type of element.</summary>
        public IEnumerable<DtoAttributeTemplate> GetPropertySets(string typeKey, Guid templateId)
        {
            var _ = _api.User;
            return _api.Data.Templates.Where(t => t.TypeKey == typeKey).Select(DataStore.Copy).ToList();
        }

        /// <summary>Sets one attribute of the given objects (object id to new value) and saves.</summary>
        public HttpStatusCode UpdateAttributeValues(Guid projectId, Guid attributeId, Dictionary<Guid, object> values)
        {
            if (!_api.CanEdit(projectId))
                return _api.Fail(new UnauthorizedAccessException("No write permission for project " + projectId), "UpdateAttributeValues", HttpStatusCode.Forbidden);
            var definitions = values.Keys.Select(id => _api.Data.Objects.FirstOrDefault(o => o.Id == id && o.ProjectId == projectId)?
                .AttributeGroups.Values.SelectMany(g => g.Values).FirstOrDefault(d => d.Id == attributeId)).ToList();
            if (definitions.Contains(null))
                return _api.Fail(new KeyNotFoundException("Attribute " + attributeId + " not found"), "UpdateAttributeValues", HttpStatusCode.NotFound);
            if (definitions.Any(d => !d.IsChangeable))
                return _api.Fail(new InvalidOperationException("Attribute " + attributeId + " is read-only"), "UpdateAttributeValues", HttpStatusCode.Forbidden);
            var i = 0;
            foreach (var value in values.Values)
                definitions[i++].Value = value;
            _api.Save();
            return HttpStatusCode.OK;
        }
    }

    public class IssuesApi
    {
        private readonly ApiCore _api;

        internal IssuesApi(ApiCore api) => _api = api;

        /// <summary>The issues of a project.</summary>
        public List<DtoIssue> GetDtoIssues(Guid projectId)
        {
            var _ = _api.User;
            return _api.Data.Issues.Where(i => i.ProjectId == projectId).Select(DataStore.Copy).ToList();
        }

        public DtoIssue GetDtoIssue(Guid id)
        {
            var _ = _api.User;
            return DataStore.Copy(_api.Data.Issues.FirstOrDefault(i => i.Id == id));
        }

        public List<DtoIssue> GetDtoIssuesById(List<Guid> ids)
        {
            var _ = _api.User;
            return _api.Data.Issues.Where(i => ids.Contains(i.Id)).Select(DataStore.Copy).ToList();
        }

        public List<DtoPin> GetIssuePins(Guid issueId)
        {
            var _ = _api.User;
            return _api.Data.Pins.Where(p => p.IssueId == issueId).Select(DataStore.Copy).ToList();
        }

        /// <summary>
        /// Stores an edited issue. Forbidden when the user may not edit the project or changed a
        /// property that the issue's rights do not list as editable.
        /// </summary>
        public HttpStatusCode PutDtoIssue(DtoIssue issue)
        {
            var stored = _api.Data.Issues.FirstOrDefault(i => i.Id == issue.Id);
            if (stored == null)
                return _api.Fail(new KeyNotFoundException("No issue " + issue.Id), "PutDtoIssue", HttpStatusCode.NotFound);
            var editable = new HashSet<string>((stored.Rights?.Properties ?? new List<DtoIssueProperty>()).Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            var oldValues = Newtonsoft.Json.Linq.JObject.FromObject(stored);
            var newValues = Newtonsoft.Json.Linq.JObject.FromObject(issue);
            // The server stamps ModifiedAt itself: a client's value for it is no change of the user's.
            var changed = newValues.Properties().Where(p => p.Name != nameof(DtoIssue.ModifiedAt) && !Newtonsoft.Json.Linq.JToken.DeepEquals(p.Value, oldValues[p.Name])).Select(p => p.Name).ToList();
            if (!_api.CanEdit(stored.ProjectId) || changed.Any(name => !editable.Contains(name)))
                return HttpStatusCode.Forbidden;
            var index = _api.Data.Issues.IndexOf(stored);
            var updated = DataStore.Copy(issue);
            updated.Rights = stored.Rights;
            updated.ModifiedAt = DateTimeOffset.Now;
            _api.Data.Issues[index] = updated;
            _api.Save();
            return HttpStatusCode.OK;
        }
    }
}
