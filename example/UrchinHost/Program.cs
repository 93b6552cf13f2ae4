// The control panel's part: loads the Urchin plug-in for a site, binds its imports and runs its jobs.
namespace UrchinHost
{
    using System;
    using System.Collections;
    using Microsoft.Win32;
    using Minonex.Lib.WVH;
    using Minonex.Services.Urchin.backend.PE;
    using Minonex.WVH;
    using Minonex.WVH.ServiceBackendPlugin;
    using Minonex.WVH.ServicePlugin;

    public class Program
    {
        /// <summary>
        /// Settings come first: the defaults below, then each leading argument that contains '='.
        /// The first argument without '=' starts the commands, which run in order. For site=a.org
        /// provision url, first ends at 1 and the commands are provision and url. Returns 1 if any
        /// command failed, else 0.
        /// </summary>
        public static int Main(string[] args)
        {
            ArrayList settings = new ArrayList(new string[] { "urchin=stubs/Urchin/bin/Urchin4", "site=example.com",
                "admin=admin@example.com", "adminpass=secret", "contact=Site Admin", "ouid=101", @"home=C:\home\example.com",
                @"logdir=C:\logs", "index=5", "logtype=W3C", "subdomains=", "appliance=false" });
            int first = 0;
            for (; first < args.Length && args[first].Contains("="); first++)
            {
                settings.Add(args[first]);
            }
            Hashtable set = new Hashtable();
            foreach (string setting in settings)
            {
                // The key is the text before the first '=' and the value is all after it, so a
                // value may itself hold '='. Arguments come after the defaults in the list, so a
                // repeated key such as site=a.org overwrites the default.
                set[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1);
            }
            // A relative urchin path is resolved against the current directory. The tests set the
            // same registry value to the Urchin folder they prepare.
            Registry.LocalMachine.CreateSubKey(@"Software\Urchin\Urchin4").SetValue("UrchinPath", System.IO.Path.GetFullPath((string)set["urchin"]));
            // This Boolean.Parse and the Int32.Parse below run outside the command loop's try. A
            // bad appliance or ouid setting therefore ends the host with an exception instead of
            // counting as a failed command.
            Constants.APPLIANCE_MODE = Boolean.Parse((string)set["appliance"]);
            SiteData site = new SiteData { Name = (string)set["site"], AdminUserName = (string)set["admin"], ContactName = (string)set["contact"] };
            site.OUID = new OUID { ID = Int32.Parse((string)set["ouid"]) };
            VirtualServiceComponentData data = new VirtualServiceComponentData { ServerName = Environment.MachineName, SiteName = site.Name, OUID = site.OUID };
            // The GetMainAdminData export returns this one object for any OUID, so a password set
            // by change-password is what later calls read.
            UserData admin = new UserData { Password = (string)set["adminpass"] };
            UrchinVirtualServiceComponent urchin = new UrchinVirtualServiceComponent(data, null, site);
            Hashtable exports = new Hashtable();
            // Each export reads set when the plug-in calls it, not now. Commands that later
            // rewrite subdomains or logdir therefore reach the plug-in without binding again, and
            // index is parsed on every read.
            exports["homedir"] = new StringProperty(() => (string)set["home"]);
            exports["IISLogDir"] = new StringProperty(() => (string)set["logdir"]);
            exports["Index"] = new IntProperty(() => Int32.Parse((string)set["index"]));
            exports["LogType"] = new StringProperty(() => (string)set["logtype"]);
            exports["SubDomainList"] = new StringProperty(() => (string)set["subdomains"]);
            exports["GetMainAdminData"] = new ConfigGetMainAdminData(ouid => admin);
            Imports.Bind(urchin, exports);

            int failed = 0;
            for (int i = first; i < args.Length; i++)
            {
                string command = args[i];
                string result = "done";
                try
                {
                    switch (command)
                    {
                        case "provision": urchin.Provision(); break;
                        case "destroy": urchin.Destroy(); break;
                        case "start": urchin.Start(); break;
                        case "stop": urchin.Stop(); break;
                        // Commands with an argument take the next one with ++i, so that argument
                        // is never run as a command. When no argument is left, the indexing throws
                        // and the command counts as failed.
                        case "export": urchin.Export(args[++i]); break;
                        case "import": urchin.Import(args[++i]); break;
                        case "user": result = (string)urchin.GetUrchinUser()["user"]; break;
                        // The password is read from the table's user entry, which is also the
                        // entry the tests read.
                        case "password": result = (string)urchin.GetUrchinPassword()["user"]; break;
                        case "url": result = (string)urchin.GetUrchinUrl()["url"]; break;
                        case "change-password":
                            // The shared admin object is updated before the plug-in is called, so
                            // it holds the new password even if the call fails.
                            admin.Password = args[++i];
                            urchin.ChangeMainAdminPassword(site.AdminUserName, admin.Password);
                            break;
                        case "subdomain-added":
                        case "subdomain-deleted":
                            // As the w3svc plug-in does: its list changes, then it raises the event.
                            string index = args[++i];
                            // Removing the index before any add keeps it from being listed twice.
                            // With subdomains 7,8, adding 9 gives 7,8,9, adding 7 gives 8,7, and
                            // deleting 8 gives 7. Empty entries from an empty setting are dropped.
                            ArrayList list = new ArrayList(((string)set["subdomains"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                            list.Remove(index);
                            if (command == "subdomain-added")
                            {
                                list.Add(index);
                            }
                            set["subdomains"] = String.Join(",", (string[])list.ToArray(typeof(string)));
                            // The new list is stored before the event is raised, so a handler that
                            // reads SubDomainList sees the change.
                            Imports.Raise(urchin, command == "subdomain-added" ? "AddedSubDomain" : "DeletedSubDomain", Int32.Parse(index));
                            break;
                        case "update-log":
                        case "update-log-task":
                            set["logdir"] = args[++i];
                            // The event is raised with the site's index and a flag that is true
                            // only for update-log-task. The tests show that with false, Urchin's
                            // tasks keep the old log location.
                            Imports.Raise(urchin, "UpdateLogFileName", Int32.Parse((string)set["index"]), command == "update-log-task");
                            break;
                        default:
                            throw new ArgumentException("unknown command");
                    }
                    Console.WriteLine(String.Format("{0}: {1}", command, result));
                }
                catch (Exception e)
                {
                    Console.WriteLine(String.Format("{0}: failed: {1}", command, e.Message));
                    failed++;
                }
            }
            return failed == 0 ? 0 : 1;
        }
    }
}
