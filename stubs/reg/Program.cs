// Stand-in for Windows' reg.exe and regedit.exe, which RegistryTools runs; built under both names.
// Works on Mono's own registry (Microsoft.Win32.Registry), which every process shares.
//   reg.exe DELETE "KEY" /f        deletes KEY with all its subkeys
//   regedit.exe /e "FILE" "KEY"    exports KEY and all its subkeys to FILE as .reg text
// A key that does not exist: exit code 1, nothing deleted or written.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
namespace reg
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0].ToUpper() == "DELETE") return Delete(args[1]);
            if (args.Length == 3 && args[0].ToLower() == "/e") return Export(args[1], args[2]);
            return 1;
        }
        static RegistryKey Root(string key, out string path)
        {
            int i = key.IndexOf('\\');
            path = i < 0 ? "" : key.Substring(i + 1);
            switch (i < 0 ? key : key.Substring(0, i))
            {
                case "HKEY_CLASSES_ROOT": case "HKCR": return Registry.ClassesRoot;
                case "HKEY_CURRENT_USER": case "HKCU": return Registry.CurrentUser;
                case "HKEY_LOCAL_MACHINE": case "HKLM": return Registry.LocalMachine;
                case "HKEY_USERS": case "HKU": return Registry.Users;
                case "HKEY_CURRENT_CONFIG": case "HKCC": return Registry.CurrentConfig;
                case "HKEY_PERFORMANCE_DATA": case "HKPD": return Registry.PerformanceData;
            }
            return null;
        }
        static RegistryKey Open(string key)
        {
            string path;
            RegistryKey root = Root(key, out path);
            return root == null ? null : root.OpenSubKey(path);
        }
        static int Delete(string key)
        {
            string path;
            RegistryKey root = Root(key, out path);
            if (path.Length == 0 || Open(key) == null) return 1;
            root.DeleteSubKeyTree(path);
            return 0;
        }
        static int Export(string file, string key)
        {
            RegistryKey k = Open(key);
            if (k == null) return 1;
            // File.CreateText writes UTF-8 with no byte order mark, whereas regedit /e writes this
            // version-5.00 format as UTF-16 with a byte order mark.
            using (StreamWriter w = File.CreateText(file))
            {
                w.WriteLine("Windows Registry Editor Version 5.00");
                Write(w, k, key);
            }
            return 0;
        }
        static void Write(StreamWriter w, RegistryKey k, string name)
        {
            w.WriteLine();
            w.WriteLine("[" + name + "]");
            foreach (string v in k.GetValueNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                w.WriteLine((v.Length == 0 ? "@" : "\"" + v + "\"") + "=" + Data(k, v));
            foreach (string s in k.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                using (RegistryKey sk = k.OpenSubKey(s))
                    Write(w, sk, name + "\\" + s);
        }
        static string Data(RegistryKey k, string v)
        {
            object o = k.GetValue(v, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            switch (k.GetValueKind(v))
            {
                // String data goes out as it is, unlike regedit, which escapes each backslash and
                // quote inside it; hex data also stays on one line here, where regedit wraps long
                // lines.
                case RegistryValueKind.String: return "\"" + o + "\"";
                case RegistryValueKind.DWord: return "dword:" + ((int)o).ToString("x8");
                case RegistryValueKind.ExpandString: return "hex(2):" + Hex(Encoding.Unicode.GetBytes(o + "\0"));
                case RegistryValueKind.MultiString: return "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Concat(((string[])o).Select(s => s + "\0")) + "\0"));
                case RegistryValueKind.QWord: return "hex(b):" + Hex(BitConverter.GetBytes((long)o));
                default: return "hex:" + Hex((byte[])o);
            }
        }
        static string Hex(byte[] b)
        {
            return string.Join(",", b.Select(x => x.ToString("x2")));
        }
    }
}
