// Stand-in for Urchin 4's configuration utility <UrchinPath>\util\uconf-driver.exe: keeps Urchin's
// configuration records (table, name, directive=value pairs) in <UrchinPath>\data\uconf.txt, a line each.
namespace Urchin
{
    using System;
    using System.Collections;
    using System.IO;

    public class UconfDriver
    {
        /// <summary>Takes action=add|delete|set_parameter|get_parameter table=... name=...
        /// [parameter=...] [directive=value ...]; exits 0 on success, else 1 with the reason.</summary>
        public static int Main(string[] args)
        {
            Hashtable keys = new Hashtable();
            ArrayList directives = new ArrayList();
            foreach (string arg in args)
            {
                string key = arg.Substring(0, Math.Max(arg.IndexOf('='), 0));
                if (key == "action" || key == "table" || key == "name" || key == "parameter")
                {
                    keys[key] = arg.Substring(key.Length + 1);
                }
                else
                {
                    directives.Add(arg);
                }
            }
            string action = (string)keys["action"];
            string id = String.Format("{0}\t{1}", keys["table"], keys["name"]);
            string file = Path.GetFullPath(typeof(UconfDriver).Assembly.Location.Replace('\\', '/') + "/../../data/uconf.txt");
            ArrayList records = new ArrayList(File.Exists(file) ? File.ReadAllLines(file) : new string[0]);
            int index = records.Count - 1;
            while (index >= 0 && !((string)records[index] + "\t").StartsWith(id + "\t"))
            {
                index--;
            }
            if (action == "add" && index >= 0)
            {
                return Fail(String.Format("{0} {1} already exists", keys["table"], keys["name"]));
            }
            if (action != "add" && index < 0)
            {
                return Fail(String.Format("{0} {1} does not exist", keys["table"], keys["name"]));
            }
            if (action == "get_parameter")
            {
                foreach (string pair in ((string)records[index]).Split('\t'))
                {
                    if (pair.StartsWith(keys["parameter"] + "="))
                    {
                        Console.WriteLine(pair.Substring(pair.IndexOf('=') + 1));
                        return 0;
                    }
                }
                return Fail(String.Format("{0} {1} has no {2}", keys["table"], keys["name"], keys["parameter"]));
            }
            if (action == "delete")
            {
                records.RemoveAt(index);
            }
            else if (action == "add" || action == "set_parameter")
            {
                string record = index < 0 ? id : (string)records[index];
                foreach (string directive in directives)
                {
                    int at = record.IndexOf("\t" + directive.Substring(0, directive.IndexOf('=') + 1));
                    if (at >= 0)
                    {
                        int end = record.IndexOf('\t', at + 1);
                        record = record.Remove(at, (end < 0 ? record.Length : end) - at);
                    }
                    record += "\t" + directive;
                }
                if (index < 0)
                {
                    records.Add(record);
                }
                else
                {
                    records[index] = record;
                }
            }
            else
            {
                return Fail("unknown action: " + action);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, (string[])records.ToArray(typeof(string)));
            return 0;
        }

        private static int Fail(string reason)
        {
            Console.WriteLine(reason);
            return 1;
        }
    }
}
