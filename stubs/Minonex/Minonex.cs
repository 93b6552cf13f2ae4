// Stand-in for the Minonex hosting control panel that loads the Urchin plug-in: only the members that the
// plug-in and the Urchin back-end call, plus the panel's wiring of a component's [Import] members.
namespace Minonex.WVH
{
    public class SiteData
    {
        public string Name;
        public string AdminUserName;
        public string ContactName;
        public OUID OUID;
    }

    public class OUID
    {
        public int ID;
    }

    public class UserData
    {
        public string Password;
    }

    public class Constants
    {
        /// <summary>Set by the host when the panel runs as an appliance.</summary>
        public static bool APPLIANCE_MODE;
    }
}

namespace Minonex.WVH.ServiceBackendPlugin
{
    using System;
    using Minonex.WVH.ServicePlugin;

    public class VirtualServiceComponentData
    {
        public string ServerName;
        public string SiteName;
        public OUID OUID;
    }

    public abstract class VirtualServiceComponent
    {
        public VirtualServiceComponent(VirtualServiceComponentData data, IVirtualService vs, SiteData site)
        {
            Data = data;
        }

        public VirtualServiceComponentData Data { get; private set; }

        public abstract void Provision();
        public abstract void Destroy();
        public abstract void Start();
        public abstract void Stop();
        public abstract void ChangeMainAdminPassword(string username, string newPassword);
        public abstract void Export(string datafolderpath);
        public abstract void Import(string datafolderpath);
    }

    public class ServiceComponentInstanceData
    {
    }

    public abstract class ServiceComponentInstance
    {
        public ServiceComponentInstance(ServiceComponentInstanceData data)
        {
        }

        public abstract void Start();
        public abstract void Stop();
        public abstract void Refresh();
    }

    public enum ExecutionTimeoutType
    {
        Provision,
        Destroy
    }

    public class ExecutionTimeoutAttribute : Attribute
    {
        public ExecutionTimeoutAttribute(ExecutionTimeoutType type)
        {
        }
    }
}

namespace Minonex.WVH.ServicePlugin
{
    using System;
    using System.Collections;
    using System.Reflection;

    public interface IVirtualService
    {
    }

    public delegate string StringProperty();
    public delegate int IntProperty();

    public enum PluginType
    {
        W3SVC,
        Directory,
        ConfigManager
    }

    public enum UpdateMode
    {
        Read
    }

    public class SvcMethodAttribute : Attribute
    {
        public SvcMethodAttribute(UpdateMode mode)
        {
        }
    }

    public class ImportAttribute : Attribute
    {
        public string Name;

        public ImportAttribute(string name, PluginType type)
        {
            Name = name;
        }

        public ImportAttribute(string name, string plugin)
        {
            Name = name;
        }

        public ImportAttribute(string name, PluginType type, string plugin)
        {
            Name = name;
        }
    }

    /// <summary>The host's wiring of a component's [Import] members.</summary>
    public class Imports
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Sets each [Import] field whose name the exports table holds to that export.</summary>
        public static void Bind(object component, Hashtable exports)
        {
            foreach (FieldInfo field in component.GetType().GetFields(Members))
            {
                string name = ImportName(field);
                if (name != null && exports.ContainsKey(name))
                {
                    field.SetValue(component, exports[name]);
                }
            }
        }

        /// <summary>Calls the component's [Import] handler of the event.</summary>
        public static void Raise(object component, string eventName, params object[] args)
        {
            foreach (MethodInfo method in component.GetType().GetMethods(Members))
            {
                if (ImportName(method) == eventName)
                {
                    try
                    {
                        method.Invoke(component, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        throw e.InnerException;
                    }
                }
            }
        }

        private static string ImportName(MemberInfo member)
        {
            ImportAttribute import = (ImportAttribute)Attribute.GetCustomAttribute(member, typeof(ImportAttribute));
            return import == null ? null : import.Name;
        }
    }
}

namespace Minonex.Lib
{
    using System.Collections;

    public class EDictionary
    {
        private Hashtable table;

        public static explicit operator EDictionary(Hashtable table)
        {
            EDictionary dict = new EDictionary();
            dict.table = table;
            return dict;
        }

        public object this[string key]
        {
            get { return table[key]; }
        }
    }
}

namespace Minonex.Lib.Backend
{
    using System;

    public class ActionLog
    {
        public static void Info(string msgId, string[] args)
        {
            Write("INFO", msgId, args);
        }

        public static void Warn(string msgId, string[] args)
        {
            Write("WARN", msgId, args);
        }

        public static void Err(string msgId, string[] args)
        {
            Write("ERR", msgId, args);
        }

        private static void Write(string level, string msgId, string[] args)
        {
            Console.WriteLine(String.Format("{0} {1}: {2}", level, msgId, String.Join(", ", args)));
        }
    }
}

namespace Minonex.Lib.WVH
{
    using Minonex.WVH;

    public delegate UserData ConfigGetMainAdminData(OUID ouid);
}

namespace Minonex.Lib.ProcessExec
{
    using System.Diagnostics;

    public class ProcessRunner
    {
        /// <summary>Runs a program with arguments and waits for it.</summary>
        /// <returns>Its exit code; its output goes to output.</returns>
        public static int Run(string program, string arguments, out string output)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}

namespace MinonexBackendLib
{
    using System.IO;

    public class MinonexServiceBackend
    {
        /// <summary>Copies a folder tree into target, creating it (the back-end excludes nothing).</summary>
        public void RecursiveDirectoryCopy(string source, string target, string[] exclude)
        {
            Directory.CreateDirectory(target);
            foreach (string entry in Directory.GetFileSystemEntries(source))
            {
                string name = Path.GetFileName(entry);
                if (Directory.Exists(entry))
                {
                    RecursiveDirectoryCopy(entry, Path.Combine(target, name), exclude);
                }
                else
                {
                    File.Copy(entry, Path.Combine(target, name), true);
                }
            }
        }
    }
}
