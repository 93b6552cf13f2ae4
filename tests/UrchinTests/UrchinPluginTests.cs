/*
 * Runs the Urchin plug-in against the uconf-driver.exe found beside the test assembly, copied into
 * a new temporary Urchin folder that the registry's UrchinPath then names. The constructor builds
 * the exports and binds a component, and Dispose removes the folder. Each test drives the plug-in,
 * or raises its imports with Imports.Raise, and checks the result with the driver's get_parameter
 * through Urchin. Parallel runs are off because all tests share that registry value and the static
 * APPLIANCE_MODE.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UrchinTests
{
    using System;
    using System.Collections;
    using System.IO;
    using Microsoft.Win32;
    using Minonex.Lib.ProcessExec;
    using Minonex.Lib.WVH;
    using Minonex.Remoting.Urchin;
    using Minonex.Services.Urchin.backend.PE;
    using Minonex.WVH;
    using Minonex.WVH.ServiceBackendPlugin;
    using Minonex.WVH.ServicePlugin;
    using Xunit;

    public class UrchinPluginTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private string urchin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// logDir and subDomains are read by the export lambdas at call time, so a test can change
        /// them after binding.
        /// </summary>
        private string logDir = @"C:\logs";
        private string subDomains = "7,8";
        private Hashtable exports = new Hashtable();
        private SiteData site = new SiteData { Name = "example.com", AdminUserName = "admin@example.com", ContactName = "Site Admin", OUID = new OUID { ID = 101 } };
        private UrchinVirtualServiceComponent plugin;

        public UrchinPluginTests()
        {
            Directory.CreateDirectory(Path.Combine(urchin, "util"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uconf-driver.exe"), Path.Combine(urchin, "util", "uconf-driver.exe"));
            Registry.LocalMachine.CreateSubKey(@"Software\Urchin\Urchin4").SetValue("UrchinPath", urchin);
            // Reset here because one test sets this static to true, and statics outlive the
            // instance.
            Constants.APPLIANCE_MODE = false;
            exports["homedir"] = new StringProperty(() => @"C:\home\example.com");
            exports["IISLogDir"] = new StringProperty(() => logDir);
            exports["Index"] = new IntProperty(() => 5);
            exports["LogType"] = new StringProperty(() => "W3C");
            exports["SubDomainList"] = new StringProperty(() => subDomains);
            exports["GetMainAdminData"] = new ConfigGetMainAdminData(ouid => new UserData { Password = "secret" });
            plugin = Bind();
        }

        public void Dispose()
        {
            Directory.Delete(urchin, true);
        }

        /// <summary>
        /// Binds a new component to the current exports, so a test can rebuild one after changing
        /// the table.
        /// </summary>
        private UrchinVirtualServiceComponent Bind()
        {
            VirtualServiceComponentData data = new VirtualServiceComponentData { ServerName = "server1", SiteName = site.Name, OUID = site.OUID };
            UrchinVirtualServiceComponent component = new UrchinVirtualServiceComponent(data, null, site);
            Imports.Bind(component, exports);
            return component;
        }

        private string Uconf(string arguments)
        {
            string output;
            // Gives null for any non-zero exit, so Assert.Null means the record or parameter is
            // missing.
            return ProcessRunner.Run(Path.Combine(urchin, "util", "uconf-driver.exe"), arguments, out output) == 0 ? output.Trim() : null;
        }

        private string Urchin(string table, string name, string directive)
        {
            return Uconf(String.Format("action=get_parameter table={0} name={1} parameter={2}", table, name, directive));
        }

        [Fact]
        public void ProvisionAddsTheSiteAndItsSubdomains()
        {
            plugin.Provision();
            // The site's log location is IISLogDir, then \W3SVC, then Index: C:\logs and 5 here.
            // The user record is named admin@101, and subdomain 8's log lies beside the site's.
            Assert.Equal(@"C:\logs\W3SVC5", Urchin("Logfile", "example.com", "ct_loglocation"));
            Assert.Equal("example.com", Urchin("Profile", "example.com", "cs_llist"));
            Assert.Equal("secret", Urchin("User", "admin@101", "ct_password"));
            Assert.Equal(@"C:\logs\W3SVC8", Urchin("Logfile", "W3SVC8", "ct_loglocation"));
        }

        [Fact]
        public void ProvisionFailsWithoutAnImportOrWhenUrchinRefuses()
        {
            exports.Remove("IISLogDir");
            // A missing export shows up only when Provision runs, not at Bind. Provisioning twice
            // fails because the driver refuses the existing Logfile.
            Assert.Contains("not exported", Assert.Throws<Exception>(() => Bind().Provision()).Message);
            plugin.Provision();
            Assert.Contains("Logfile example.com already exists", Assert.Throws<UrchinProvisionException>(() => plugin.Provision()).Message);
        }

        [Fact]
        public void DestroyDeletesTheSiteAndItsSubdomains()
        {
            plugin.Provision();
            plugin.Destroy();
            Assert.Null(Urchin("Logfile", "example.com", "ct_loglocation"));
            Assert.Null(Urchin("Task", "W3SVC7", "ct_loglocation"));
            // A second Destroy finds nothing to delete and throws.
            Assert.Contains("does not exist", Assert.Throws<Exception>(() => plugin.Destroy()).Message);
        }

        [Fact]
        public void StopDeletesTheUserAndStartAddsItBack()
        {
            plugin.Provision();
            plugin.Stop();
            // Stop and Start each throw when repeated, because the user is already gone or already
            // there.
            Assert.Throws<Exception>(() => plugin.Stop());
            plugin.Start();
            Assert.Equal("Site Admin", Urchin("User", "admin@101", "ct_fullname"));
            Assert.Throws<Exception>(() => plugin.Start());
        }

        [Fact]
        public void ChangeMainAdminPasswordSetsTheUrchinUsersPassword()
        {
            // Before Provision there is no User record to change.
            Assert.Throws<Exception>(() => plugin.ChangeMainAdminPassword(site.AdminUserName, "x"));
            plugin.Provision();
            // The space and quotes test the argument quoting in UrchinBackendServer.Uconf.
            plugin.ChangeMainAdminPassword(site.AdminUserName, "new \"secret\"");
            Assert.Equal("new \"secret\"", Urchin("User", "admin@101", "ct_password"));
        }

        [Fact]
        public void ExportAndImportCopyTheReports()
        {
            string reports = Path.Combine(urchin, "data", "reports", "example.com", "2026");
            Directory.CreateDirectory(reports);
            File.WriteAllText(Path.Combine(reports, "jan.rpt"), "hits");
            // Exports into the Urchin folder itself. After the reports are deleted, Import must
            // bring jan.rpt back.
            plugin.Export(urchin);
            Directory.Delete(reports, true);
            plugin.Import(urchin);
            Assert.Equal("hits", File.ReadAllText(Path.Combine(reports, "jan.rpt")));
        }

        [Fact]
        public void SubdomainAddedAndDeleted()
        {
            // An empty list makes 9 the only subdomain.
            subDomains = "";
            plugin.Provision();
            Imports.Raise(plugin, "AddedSubDomain", 9);
            Assert.Equal(@"C:\logs\W3SVC9", Urchin("Logfile", "W3SVC9", "ct_loglocation"));
            Imports.Raise(plugin, "DeletedSubDomain", 9);
            Assert.Null(Urchin("Logfile", "W3SVC9", "ct_loglocation"));
        }

        [Fact]
        public void UpdateLogFileNameMovesTheLogsAndTheTasksOnlyWhenAsked()
        {
            plugin.Provision();
            logDir = @"D:\iislogs";
            // With false, the new IISLogDir reaches the Logfile records of the site and of
            // subdomain 7, but subdomain 7's Task keeps C:\logs. With true, the Task moves too.
            Imports.Raise(plugin, "UpdateLogFileName", 5, false);
            Assert.Equal(@"D:\iislogs\W3SVC5", Urchin("Logfile", "example.com", "ct_loglocation"));
            Assert.Equal(@"D:\iislogs\W3SVC7", Urchin("Logfile", "W3SVC7", "ct_loglocation"));
            Assert.Equal(@"C:\logs\W3SVC7", Urchin("Task", "W3SVC7", "ct_loglocation"));
            Imports.Raise(plugin, "UpdateLogFileName", 5, true);
            Assert.Equal(@"D:\iislogs\W3SVC7", Urchin("Task", "W3SVC7", "ct_loglocation"));
        }

        [Fact]
        public void ServiceMethodsGiveTheUrchinUserPasswordAndUrl()
        {
            // Outside appliance mode the user is admin@101, and in appliance mode it is the site's
            // admin name. The URL uses port 9999 until a Global ct_port record exists.
            Assert.Equal("admin@101", plugin.GetUrchinUser()["user"]);
            Constants.APPLIANCE_MODE = true;
            Assert.Equal("admin@example.com", plugin.GetUrchinUser()["user"]);
            Assert.Equal("secret", plugin.GetUrchinPassword()["user"]);
            Assert.Equal("example.com:9999", plugin.GetUrchinUrl()["url"]);
            Uconf("action=add table=Global name=Global ct_port=9878");
            Assert.Equal("example.com:9878", plugin.GetUrchinUrl()["url"]);
        }
    }
}
