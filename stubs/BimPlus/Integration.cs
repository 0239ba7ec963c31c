// Replacement for the BIM server client's integration layer (BimPlus.Client.*, BimPlus.LightCaseClient),
// written from the add-in's calls: the login state, current team and project with their change
// events, the reported errors, the login dialog (a plain stand-in checked against the data's users),
// the project selection, the 3D viewer (a renderer: a plain stand-in that remembers what it was asked
// to show) and a REST GET helper.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using BimPlus.Sdk.Api;
using BimPlus.Sdk.Data.Analysis;
using BimPlus.Sdk.Data.Setting;
using BimPlus.Sdk.Data.TenantDto;
using BimPlus.Sdk.Message;
using BimPlus.Sdk.Utilities;
using Newtonsoft.Json;

namespace BimPlus.Client.Integration
{
    public class BimPlusEventArgs : EventArgs
    {
        public Guid Id { get; set; }
        public string Value { get; set; }
    }

    public class IntegrationBase
    {
        private DtoClientTeam _currentTeam;
        private DtoShortProject _currentProject;

        public IntegrationBase(Guid applicationId, TextWriter log, bool useProxy, string applicationName)
        {
            DataStore.Open(DataFileSetting.Path);
            ApiCore = new ApiCore(this);
            ClientConnection = new HttpClient();
        }

        public CultureInfo TranslationCultureInfo { get; set; }
        public ApiCore ApiCore { get; }
        public HttpClient ClientConnection { get; }
        public string ServerName => DataStore.Current.Data.ServerName;
        public bool IsLoggedIn => UserName != null;
        public string UserName { get; private set; }
        public string TeamSlug => _currentTeam?.Slug;
        public List<ExceptionMessage> ExceptionList { get; } = new List<ExceptionMessage>();

        public event EventHandler<BimPlusEventArgs> TeamChanged;
        public event EventHandler<BimPlusEventArgs> ProjectChanged;
        public event EventHandler<BimPlusEventArgs> ApplicationException;

        /// <summary>Setting another team raises TeamChanged.</summary>
        public DtoClientTeam CurrentTeam
        {
            get => _currentTeam;
            set
            {
                var changed = _currentTeam?.Id != value?.Id;
                _currentTeam = value;
                if (changed) TeamChanged?.Invoke(this, new BimPlusEventArgs { Id = value?.Id ?? Guid.Empty, Value = value?.Name });
            }
        }

        /// <summary>Setting another project raises ProjectChanged.</summary>
        public DtoShortProject CurrentProject
        {
            get => _currentProject;
            set
            {
                var changed = _currentProject?.Id != value?.Id;
                _currentProject = value;
                if (changed) ProjectChanged?.Invoke(this, new BimPlusEventArgs { Id = value?.Id ?? Guid.Empty, Value = value?.Name });
            }
        }

        public void AddExceptionMessage(Exception exception, string source = null)
        {
            ExceptionList.Add(new ExceptionMessage(exception, source));
            ApplicationException?.Invoke(this, new BimPlusEventArgs { Value = exception.Message });
        }

        internal bool SignIn(string email, string password)
        {
            var user = DataStore.Current.Data.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) && u.Password == password);
            if (user == null) return false;
            UserName = user.Email;
            CurrentTeam = ApiCore.GetTeams().FirstOrDefault();
            return true;
        }

        /// <summary>Ends the session; the last team stays known, as the client library keeps it.</summary>
        public void Logout()
        {
            CurrentProject = null;
            UserName = null;
        }
    }

    /// <summary>The stored login settings of an application: its server and data file.</summary>
    public class LoginSettings
    {
        public LoginSettings() { }

        public LoginSettings(TextWriter log, Guid applicationId) { }

        public string ServerName { get; private set; }
        public string DataFile { get; private set; }

        public void LoadSettings(Guid applicationId)
        {
            DataFile = DataFileSetting.Path;
            ServerName = JsonConvert.DeserializeAnonymousType(File.ReadAllText(DataFile), new { ServerName = "" }).ServerName;
        }
    }

    /// <summary>Lists the current team's projects and makes the chosen one current.</summary>
    public class ProjectSelection
    {
        private readonly IntegrationBase _integrationBase;

        public ProjectSelection(IntegrationBase integrationBase) => _integrationBase = integrationBase;

        /// <summary>The chosen project's id, or Guid.Empty when the user cancels.</summary>
        public Guid SelectBimPlusProject()
        {
            var projects = _integrationBase.ApiCore.GetProjects(_integrationBase.TeamSlug);
            using (var form = new Form { Text = "Select project", Width = 360, Height = 320, StartPosition = FormStartPosition.CenterScreen })
            {
                var list = new ListBox { Dock = DockStyle.Fill, DisplayMember = nameof(DtoShortProject.Name), DataSource = projects };
                var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                form.Controls.Add(list);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                if (form.ShowDialog() != DialogResult.OK || !(list.SelectedItem is DtoShortProject project))
                    return Guid.Empty;
                _integrationBase.CurrentProject = project;
                return project.Id;
            }
        }
    }
}

namespace BimPlus.Client.Integration.Login
{
    /// <summary>The sign-in dialog: a plain stand-in, checked against the users of the server's data.</summary>
    public static class LoginForm
    {
        public static Task<bool> Login(IntegrationBase integrationBase, string subscription)
        {
            using (var form = new Form { Text = "Login", Width = 320, Height = 170, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                var user = new TextBox { Name = "User", Left = 90, Top = 12, Width = 200 };
                var password = new TextBox { Name = "Password", Left = 90, Top = 44, Width = 200, UseSystemPasswordChar = true };
                var message = new Label { Left = 10, Top = 76, Width = 290 };
                var ok = new Button { Text = "Login", Left = 210, Top = 100, Width = 80 };
                form.Controls.AddRange(new Control[]
                {
                    new Label { Text = "E-mail", Left = 10, Top = 15, Width = 80 }, user,
                    new Label { Text = "Password", Left = 10, Top = 47, Width = 80 }, password, message, ok
                });
                form.AcceptButton = ok;
                ok.Click += (sender, args) =>
                {
                    if (integrationBase.SignIn(user.Text, password.Text)) form.DialogResult = DialogResult.OK;
                    else message.Text = "Wrong e-mail or password.";
                };
                if (form.ShowDialog() != DialogResult.OK)
                    return Task.FromResult(false);
            }
            // The sign-in service admits a product only with a valid subscription of the team.
            var valid = Subscriptions.Of(integrationBase.CurrentTeam.Id).Any(s => s.Status == "valid" || s.ExpirationDate >= DateTime.Now);
            if (!valid)
            {
                integrationBase.Logout();
                MessageBox.Show("There is no valid licence (" + subscription + ") for the team " + integrationBase.CurrentTeam.Name + ".",
                    "Licence", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return Task.FromResult(valid);
        }

        public static bool Logout(IntegrationBase integrationBase)
        {
            if (!integrationBase.IsLoggedIn) return false;
            integrationBase.Logout();
            return true;
        }
    }
}

namespace BimPlus.Client.WebControls.WPF
{
    /// <summary>
    /// The 3D viewer, a renderer: a plain stand-in that remembers what it was asked to show. It
    /// derives from no WPF type and converts to one only where it is placed in a host.
    /// </summary>
    public class WebViewer : IDisposable
    {
        public WebViewer(Integration.IntegrationBase integrationBase) { }

        public Guid ProjectId { get; private set; }
        public List<Guid> SelectedPins { get; } = new List<Guid>();
        public List<Guid> HighlightedObjects { get; } = new List<Guid>();
        public List<Guid> ZoomedObjects { get; } = new List<Guid>();
        public bool IsDisposed { get; private set; }

        public void NavigateToControl(Guid projectId) => ProjectId = projectId;

        public void SelectPin(Guid pinId, bool clear)
        {
            if (clear) SelectedPins.Clear();
            SelectedPins.Add(pinId);
        }

        public void HighlightObjectsByID(List<Guid> ids, bool clear, bool select, bool zoom)
        {
            if (clear) HighlightedObjects.Clear();
            HighlightedObjects.AddRange(ids);
        }

        public void ObjectZoomToFit(Guid id, bool animate) => ObjectsZoomToFit(new List<Guid> { id }, animate);

        public void ObjectsZoomToFit(List<Guid> ids, bool animate)
        {
            ZoomedObjects.Clear();
            ZoomedObjects.AddRange(ids);
        }

        public void Dispose() => IsDisposed = true;

        public static implicit operator System.Windows.UIElement(WebViewer viewer) =>
            new System.Windows.Controls.TextBlock { Text = "BimExplorer " + viewer.ProjectId };
    }
}

namespace BimPlus.LightCaseClient
{
    public static class GenericProxies
    {
        /// <summary>GETs the URL and parses the JSON answer; a failed request throws.</summary>
        public static T RestGet<T>(HttpClient client, string url)
        {
            var response = client.GetAsync(url).Result;
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
        }
    }
}

namespace BimPlus.Client
{
    /// <summary>Where the client library keeps its files: the server's data file setting.</summary>
    public static class ClientSettings
    {
        public static string DataFileVariable => DataFileSetting.Variable;
    }
}
