using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The monitor's forms as Program runs them, against an Install's service, reached by reflection.
    /// </summary>
    public class MonitorTests : IDisposable
    {
        // One STA thread runs each test's monitor: Mono's WindowsFormsSynchronizationContext posts to
        // the thread of the process's first form, so awaits on another thread never resume.
        private static readonly BlockingCollection<Action> UiThread = new BlockingCollection<Action>();
        /// <summary>
        /// Getting this type runs Load; UiThread is declared above, so it exists when Load's thread
        /// begins consuming it.
        /// </summary>
        private static readonly Type MainForm = Load().GetType("ZalvoTro.MonitorApp.RenveLorMainForm");
        /// <summary>
        /// Application is taken from the assembly of the form's base type, the Windows Forms the
        /// monitor itself loaded.
        /// </summary>
        private static readonly Type Application = MainForm.BaseType.Assembly.GetType("System.Windows.Forms.Application");
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private object main;
        /// <summary>
        /// Set once Application.Run has returned or thrown, that is, once the form's message loop
        /// has ended.
        /// </summary>
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        private static Assembly Load()
        {
            // Any version asked for, as the monitor's .config redirects them.
            Func<string, string> bin = name => Path.Combine(Install.Repo, "bin", name);
            // Any assembly whose simple name has a DLL in bin/ is loaded from there whatever
            // version is asked for; other names get null and fail to resolve.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => File.Exists(bin(new AssemblyName(e.Name).Name + ".dll"))
                ? Assembly.LoadFrom(bin(new AssemblyName(e.Name).Name + ".dll")) : null;
            // Queued actions run one at a time in order; since Run blocks until its form closes, a
            // later Open cannot start its form before the earlier one has ended.
            var thread = new Thread(() => { foreach (var action in UiThread.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return Assembly.LoadFrom(bin("ZalvoTroMonitor.exe"));
        }

        // The most derived member of the name, as Windows Forms hides some with new.
        private static MemberInfo Member(object o, string name) => o.GetType().GetMember(name, All).First(x => x is PropertyInfo || x is FieldInfo);

        /// <summary>
        /// Both lookups find the same member, so a property whose value is null gives null; Member
        /// throws when no property or field has the name.
        /// </summary>
        private static object Get(object o, string name) => (Member(o, name) as PropertyInfo)?.GetValue(o) ?? (Member(o, name) as FieldInfo)?.GetValue(o);

        private static object Set(object o, string name, object value)
        {
            (Member(o, name) as PropertyInfo)?.SetValue(o, value);
            (Member(o, name) as FieldInfo)?.SetValue(o, value);
            // Returning null lets steps be chained with ?? in one Do, each of them running in
            // turn.
            return null;
        }

        /// <summary>
        /// Only an overload with no parameters is found and invoked.
        /// </summary>
        private static object Call(object o, string name) => o.GetType().GetMethod(name, All, null, Type.EmptyTypes, null).Invoke(o, null);

        /// <summary>
        /// String items are taken as they are, any other item by its Text.
        /// </summary>
        private static string[] Texts(object items) => ((IEnumerable)items).Cast<object>().Select(x => x as string ?? (string)Get(x, "Text")).ToArray();

        private IDisposable Open(Install install)
        {
            // The Service Control Manager stand-in reads this at each call.
            Environment.SetEnvironmentVariable("ZALVOTRO_SCM", install.Scm);
            Exception error = null;
            UiThread.Add(() =>
            {
                try
                {
                    Application.GetMethod("EnableVisualStyles").Invoke(null, null);
                    // Created on the UI thread, so that thread owns the form.
                    main = Activator.CreateInstance(MainForm);
                    Application.GetMethod("Run", new[] { MainForm.BaseType }).Invoke(null, new[] { main });
                }
                catch (Exception e) { error = e; }
                // Set whether Run ended or threw, so the waits in Open and Dispose both end.
                ended.Set();
            });
            // Waits at most 150 × 200 ms = 30 seconds for the handle, stopping early if Run has
            // already ended, for example after an exception.
            for (var i = 0; i < 150 && !ended.IsSet && (main == null || !(bool)Get(main, "IsHandleCreated")); i++)
                Thread.Sleep(200);
            // Returns this so that using (Open(...)) disposes the test at the block's end; an
            // exception from the UI thread is rethrown here on the test thread.
            return error == null ? this : throw error;
        }

        /// <summary>
        /// Control.Invoke runs f on the form's thread and returns its result, so the form's handle
        /// must exist first.
        /// </summary>
        private object Do(Func<object> f) => MainForm.GetMethod("Invoke", new[] { typeof(Delegate) }).Invoke(main, new object[] { f });

        private object Field(string name) => Do(() => Get(main, name));

        private void Until(Func<bool> condition, string what)
        {
            // The condition is checked on the form's thread every 200 ms; after 30 seconds the
            // assertion fails naming what was awaited.
            for (var end = DateTime.Now.AddSeconds(30); !(bool)Do(() => condition()); Thread.Sleep(200))
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
        }

        public void Dispose()
        {
            // Also makes xUnit's second Dispose, after the using block's, return at once.
            if (main == null || ended.IsSet) return;
            // The ServiceConnectManager outlives the form: a request left in flight would block the next test's.
            try
            {
                // The timer is disabled first, so no new request starts while the last one is
                // awaited.
                Do(() => Set(Get(main, "RefreshTimer"), "Enabled", false));
                Until(() => !(bool)Get(Get(Get(main, "manager"), "pipe"), "isSending"), "the last request");
            }
            finally
            {
                // Set returns null, so Close follows in the same Invoke, after needExit is set.
                Do(() => Set(main, "needExit", true) ?? Call(main, "Close"));
                // Waits at most 10 seconds for Run to return.
                ended.Wait(10000);
            }
        }

        [Fact]
        public void KeyDialogRefusesShortKeyAndSendsGoodOne()
        {
            using (var install = new Install())
            using (var portal = PortalTests.StartPortal(install))
            {
                // The dialog registers without a server host, so the service takes it from here.
                install.SetRegistry("<value name=\"ServerHost\" type=\"string\">127.0.0.1:" + portal.Port + "</value>");
                install.RegisterService();
                install.Cli("/start");
                using (Open(install))
                {
                    Until(() => Get(main, "keyInputForm") is object f && (bool)Get(f, "Visible"), "the key dialog");
                    // The key dialog shows while the main window stays hidden.
                    Assert.False((bool)Field("Visible"));
                    var dialog = Field("keyInputForm");
                    // Fills in key and name, clicks Register and returns the dialog's message, all
                    // in one Invoke.
                    Func<string, object> register = key => Do(() =>
                        Set(Get(dialog, "KeyTextBox"), "Text", key) ?? Set(Get(dialog, "NameTextBox"), "Text", "monitor test")
                        ?? Call(Get(dialog, "RegisterButton"), "PerformClick") ?? Get(Get(dialog, "MessageLabel"), "Text"));

                    Assert.Equal("Invalid key.", register("abc"));
                    // The short key was refused in the dialog: the service stays unregistered and
                    // no DeviceKey reaches the registry file.
                    Assert.Contains("Server is not registered.", install.Cli());
                    Assert.DoesNotContain("DeviceKey", File.ReadAllText(Path.Combine(install.Registry, "LocalMachine", "software", "zalvotro", "values.xml")));

                    register("KEY-MON-0001");
                    Assert.DoesNotContain("Server is not registered.", install.CliUntil("payment is due", 30));
                    Assert.Equal("monitor test", portal.GetDeviceName("KEY-MON-0001"));

                    // The dialog gives way to the main window.
                    Until(() => Get(main, "keyInputForm") == null && (bool)Get(main, "Visible")
                        && ((string)Get(Get(main, "MainErrorLabel"), "Text")).Contains("payment due"), "the main window");
                }
            }
        }

        [Fact]
        public void StartButtonStartsStoppedService()
        {
            using (var install = new Install())
            {
                install.RegisterService();
                using (Open(install))
                {
                    var start = Field("StartButton");
                    Until(() => (string)Get(Get(main, "MainErrorLabel"), "Text") == "The Service is not running" && (bool)Get(start, "Visible"), "the Start button");
                    Do(() => Call(start, "PerformClick"));
                    // Once clicked, the service runs, so its status moves from not running to not
                    // registered.
                    Assert.DoesNotContain("is not running", install.CliUntil("Server is not registered.", 30));
                }
            }
        }

        [Fact]
        public void ConnectedWindowShowsRulesVerboseAndSavesSettings()
        {
            using (var install = new Install())
            using (var portal = PortalTests.StartPortal(install))
            {
                PortalTests.SetUpFilters(install);
                install.Cli("/start");
                install.Cli("/r", "KEY-MON-0002", "web", "one", "/serverHost=127.0.0.1:" + portal.Port);
                portal.MarkPaid("KEY-MON-0002");
                using (Open(install))
                {
                    Until(() => (string)Get(main, "Text") == "RenveLor (web one)", "the server name in the title");
                    var dropdown = Field("FiltersDropdown");
                    // Both entries must be listed, Shop before Firewall, with the dropdown shown.
                    Until(() => Texts(Get(dropdown, "Items")).SequenceEqual(new[] { "Shop", "Firewall" }) && (bool)Get(dropdown, "Visible"), "the filters");
                    var group = Field("filterGroupBox");
                    // Index 1 selects Firewall, whose rows then fill the group box.
                    Do(() => Set(dropdown, "SelectedIndex", 1));
                    Until(() => (string)Get(group, "Text") == "Firewall"
                        && new[] { "Rule actions:", "Block bad networks" }.All(Texts(Get(group, "Controls")).Contains), "the firewall's rows");

                    var verbose = Field("VerboseModeLabel");
                    Assert.False((bool)Do(() => Get(verbose, "Visible")));
                    // Verbose is switched on through the CLI, outside the monitor, and the label
                    // must follow.
                    install.Cli("/verbose", "on");
                    Until(() => (bool)Get(verbose, "Visible"), "the verbose label");

                    Do(() => Call(Field("SettingsMenuItem"), "PerformClick"));
                    var settings = Field("settingsForm");
                    // The name is changed and saved in one Invoke.
                    Do(() => Set(Get(settings, "NameTextBox"), "Text", "web two") ?? Call(Get(settings, "SaveSettingsButton"), "PerformClick"));
                    Until(() => Get(main, "settingsForm") == null, "the settings form to close");
                    // The service must report the name the settings form saved.
                    Assert.Contains("Server name: web two", install.CliUntil("Server name: web two", 15));
                }
            }
        }
    }
}
