/*
 * Keeps sites in Urchin's configuration by turning each operation into one or more uconf-driver
 * runs. Each run's arguments are action=, table= and name= followed by directive=value pairs, and
 * Call or UserCall builds them. Uconf runs the lists in order through ProcessRunner, stops at the
 * first non-zero exit, and returns that run's exit code and trimmed output. A site is stored as
 * Logfile, Task and Profile records named after it, plus a User record. A subdomain is stored as
 * Logfile and Task records named W3SVC plus its index.
 */
namespace Minonex.Remoting.Urchin
{
    using System;
    using System.Text.RegularExpressions;
    using Minonex.Lib.ProcessExec;
    using Minonex.Services.Urchin.backend.PE;

    /// <summary>Keeps the sites in Urchin's configuration through Urchin's uconf-driver.</summary>
    public class UrchinBackendServer : UrchinRemoteInterface
    {
        /// <summary>
        /// On success, get_parameter's output is the value itself, for example 9878. Any non-zero
        /// exit gives -1.
        /// </summary>
        public int GetUrchinPort()
        {
            UrchinError er = Uconf(Call("get_parameter", "Global", "Global", "parameter=ct_port"));
            return er.ErrorCode == 0 ? Convert.ToInt32(er.ErrorMessage) : -1;
        }

        public UrchinError AddOrganization(string OrgName, string LogDirectory, string HomeDirectory, string UserName, string password, string FullName, string LogType)
        {
            // The four records are added in order, and a refusal stops the rest while leaving the
            // earlier records in place. Adding the same site twice fails at once with Logfile
            // <name> already exists.
            return Uconf(Call("add", "Logfile", OrgName, "ct_loglocation=" + LogDirectory, "cs_logformat=" + LogType, "cs_plist=" + OrgName),
                Call("add", "Task", OrgName, "ct_loglocation=" + LogDirectory, "cs_profile=" + OrgName),
                Call("add", "Profile", OrgName, "cs_llist=" + OrgName),
                UserCall(OrgName, UserName, password, FullName));
        }

        public UrchinError DeleteOrganization(string OrgName, string UserName, string homeDirectory)
        {
            // Deletion also stops at the first record the driver refuses, so the records after it
            // remain.
            return Uconf(Call("delete", "Logfile", OrgName), Call("delete", "Task", OrgName),
                Call("delete", "Profile", OrgName), Call("delete", "User", UserName));
        }

        /// <summary>Adds a subdomain's log, in a folder beside the site's.</summary>
        public UrchinError AddSubDomainLogs(int sdIndex, string OrgName, string UserName, string PassWord, string FullName, string homeDirectory, string LogType)
        {
            UrchinError er = Uconf(Call("get_parameter", "Logfile", OrgName, "parameter=ct_loglocation"));
            if (er.ErrorCode != 0)
            {
                return er;
            }
            // The subdomain's folder sits beside the site's: C:\logs\W3SVC5 with sdIndex 8 gives
            // C:\logs\W3SVC8. With no backslash, LastIndexOf gives -1, Max makes it 0, and the
            // result is \W3SVC8.
            string logDir = er.ErrorMessage.Substring(0, Math.Max(er.ErrorMessage.LastIndexOf('\\'), 0)) + @"\W3SVC" + sdIndex;
            return Uconf(Call("add", "Logfile", "W3SVC" + sdIndex, "ct_loglocation=" + logDir, "cs_logformat=" + LogType, "cs_plist=" + OrgName),
                Call("add", "Task", "W3SVC" + sdIndex, "ct_loglocation=" + logDir, "cs_profile=" + OrgName));
        }

        public UrchinError DeleteSubDomainLogs(int sdIndex, string OrgName, string homeDirectory)
        {
            return Uconf(Call("delete", "Logfile", "W3SVC" + sdIndex), Call("delete", "Task", "W3SVC" + sdIndex));
        }

        public UrchinError AddUser(string OrgName, string UserName, string password, string FullName)
        {
            return Uconf(UserCall(OrgName, UserName, password, FullName));
        }

        public UrchinError DeleteUser(string OrgName, string UserName)
        {
            return Uconf(Call("delete", "User", UserName));
        }

        public UrchinError SetPassword(string OrgName, string UserName, string newPassword)
        {
            return Uconf(Call("set_parameter", "User", UserName, "ct_password=" + newPassword));
        }

        /// <summary>Sets the log location and type of the site (orgName), or of the subdomain
        /// sdIndex when orgName is null; with updateTask, of its task too.</summary>
        public UrchinError UpdateLogFileName(int sdIndex, string orgName, string logFile, string logType, bool updateTask)
        {
            string name = orgName == null ? "W3SVC" + sdIndex : orgName;
            string[] logfile = Call("set_parameter", "Logfile", name, "ct_loglocation=" + logFile, "cs_logformat=" + logType);
            // With updateTask false, only the Logfile record changes and the Task keeps its old
            // location.
            return updateTask ? Uconf(logfile, Call("set_parameter", "Task", name, "ct_loglocation=" + logFile)) : Uconf(logfile);
        }

        private static string[] UserCall(string OrgName, string UserName, string password, string FullName)
        {
            return Call("add", "User", UserName, "ct_password=" + password, "ct_fullname=" + FullName, "cs_rlist=" + OrgName);
        }

        private static string[] Call(string action, string table, string name, params string[] directives)
        {
            string[] call = new string[] { "action=" + action, "table=" + table, "name=" + name };
            // The three fixed arguments come first and the directives follow. For example,
            // Call("delete", "User", "a") gives action=delete, table=User, name=a.
            Array.Resize(ref call, 3 + directives.Length);
            directives.CopyTo(call, 3);
            return call;
        }

        /// <summary>Runs uconf-driver once for each call, up to the first that fails.</summary>
        private static UrchinError Uconf(params string[][] calls)
        {
            // Stays null when no calls are passed.
            UrchinError er = null;
            foreach (string[] call in calls)
            {
                string output;
                // Each argument is quoted for the Windows command-line parser. A run of
                // backslashes before a quote or the end is doubled, and each quote becomes \". As
                // a result, ct_password=new "secret" arrives intact, and the trailing backslash in
                // C:\logs\ cannot escape the closing quote.
                int code = ProcessRunner.Run(UrchinVirtualServiceComponent.GetUrchinPath() + @"\util\uconf-driver.exe",
                    String.Format("\"{0}\"", String.Join("\" \"", Array.ConvertAll(call, arg => Regex.Replace(arg, @"(\\*)(?=""|\z)", "$1$1").Replace("\"", "\\\"")))), out output);
                // Trim removes surrounding whitespace such as a final newline, so a printed value
                // can be parsed or put into a path directly.
                er = new UrchinError { ErrorCode = code, ErrorMessage = output.Trim() };
                if (code != 0)
                {
                    break;
                }
            }
            return er;
        }
    }

    /// <summary>uconf-driver's exit code (0 is success) and output.</summary>
    public class UrchinError
    {
        public int ErrorCode;
        public string ErrorMessage;
    }

    /// <summary>Urchin could not provision a site on a server.</summary>
    public class UrchinProvisionException : Exception
    {
        /// <summary>
        /// inner must not be null, because its Message goes into the text. The tests look for the
        /// driver's reason there.
        /// </summary>
        public UrchinProvisionException(string orgName, string serverName, Exception inner)
            : base(String.Format("Urchin could not provision {0} on {1}: {2}", orgName, serverName, inner.Message), inner)
        {
        }
    }

    /// <summary>The Urchin service's configuration.</summary>
    public class UrchinSvcConfig
    {
    }
}
