/*
 * Reads a registry preset file into sections of expected values and supplies the registry work a
 * test needs: listing the keys a preset touches, deleting or exporting keys through reg.exe and
 * regedit.exe, and checking that the live registry holds the expected values. ParsePreset must run
 * first, because it fills the static SectionList that p_DefinedParam and p_DefaultParam read to
 * find the current section. Its result then feeds GetKeyList, DeleteKeys and CompareValues. A
 * section header is '[r', an operation character, '|' and a key; the lines after it are .reg-style
 * value lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace kITUPTester
{
    class RegistryTools
    {
        /// <summary>
        /// One bracketed header and the values that follow it; IsKeyDefined false means each value
        /// line must carry its own key prefix.
        /// </summary>
        public class PresetSection
        {
            public char Operation;
            public string Key;
            public string SecondKey;
            public bool IsKeyDefined;
            public bool IsSecondKeyDefined;
            public List<PresetValue> ValueList;
        }
        /// <summary>
        /// One value line. DefParam marks the unnamed default value (@=), in which case Param stays
        /// null. Key is filled only when the section has no key.
        /// </summary>
        public class PresetValue
        {
            // General
            public char Operation;
            public string Key;
            public bool DefParam;
            public string Param;

            // Operations switching
            public RegistryValueKind ParamKind;
            public object Value; // Value to set or value to compare
            public bool ForceDelete; // Remove this param (cleanup)
        }
        private static List<PresetSection> SectionList;
        #region Roots
        /// <summary>
        /// Root names, full and short, that mark a second key as absolute in GetKeyList; matching
        /// is by prefix only.
        /// </summary>
        private static string[] ROOTS = { "HKEY_CLASSES_ROOT",
                                            "HKCR", 
                                            "HKEY_CURRENT_USER",
                                            "HKCU", 
                                            "HKEY_LOCAL_MACHINE",
                                            "HKLM", 
                                            "HKEY_USERS",
                                            "HKU", 
                                            "HKEY_CURRENT_CONFIG",
                                            "HKCC", 
                                            "HKEY_PERFORMANCE_DATA",
                                            "HKPD" };
        #endregion
        #region RegExp
        /// <summary>
        /// Example: [rm|HKCU\Software\App] gives operation 'm' and key HKCU\Software\App, while
        /// [rm|] gives an empty, undefined key.
        /// </summary>
        private static Regex S_NAME = new Regex(@"^(\[r)(.)(\|)(.*?)(\])$");
        private static Regex S_NAME_DOUBLE = new Regex(@"^(\[r)(.)(\|)(.*?)(\|)(.*?)(\])$");
        private static Regex P_VAL = new Regex(@"^(.*?)("")(.*?)""=(.*?)$");
        private static Regex P_VAL_DEF = new Regex(@"^(.*?)@=(.*?)$");

        /// <summary>
        /// Group 1 is any key prefix before the quoted name and group 2 the value name; in the
        /// hex(...) form group 3 is the type code and group 4 the data.
        /// </summary>
        private static Regex V_STRING = new Regex(@"^(.*?)""(.*?)""=""(.*?)""$");
        private static Regex V_DWORD = new Regex(@"^(.*?)""(.*?)""=dword:([0-9A-Fa-f]+)$");
        private static Regex V_HEX = new Regex(@"^(.*?)""(.*?)""=hex:(.*?)$");
        private static Regex V_HEX_EXT = new Regex(@"^(.*?)""(.*?)""=hex\((.*?)\):(.*?)$");

        /// <summary>
        /// Default-value forms, where group 1 is the key prefix in front of @=.
        /// </summary>
        private static Regex V_STRING_DEF = new Regex(@"^(.*?)@=""(.*?)""$");
        private static Regex V_DWORD_DEF = new Regex(@"^(.*?)@=dword:([0-9A-Fa-f]+)$");
        private static Regex V_HEX_DEF = new Regex(@"^(.*?)@=hex:(.*?)$");
        private static Regex V_HEX_EXT_DEF = new Regex(@"^(.*?)@=hex\((.*?)\):(.*?)$");
        #endregion
        public static List<PresetSection> ParsePreset(string f_path)
        {
            // Returns null for a missing file; otherwise SectionList is replaced with a new list,
            // not appended to.
            if (!File.Exists(f_path)) return null;
            string[] f_load = File.ReadAllLines(f_path);
            SectionList = new List<PresetSection>();
            // Every parsed value gets this operation, which is the only one CompareValues handles.
            Char defOp = 'm';
            foreach (string l in f_load)
            {
                if (l.Length == 0) continue;
                if (l[0] == ';') continue;
                bool HasParam = false;
                PresetValue p = null;
                // The two-key form is tried first because S_NAME's lazy key group would also match
                // [rm|A|B], giving the single key A|B.
                if (S_NAME_DOUBLE.IsMatch(l))
                {
                    Match s = S_NAME_DOUBLE.Match(l);
                    PresetSection Section = new PresetSection();
                    Section.ValueList = new List<PresetValue>();
                    Section.Operation = s.Groups[2].Value[0];
                    Section.Key = s.Groups[4].Value;
                    Section.SecondKey = s.Groups[6].Value;
                    Section.IsKeyDefined = !(Section.Key.Length == 0);
                    Section.IsSecondKeyDefined = !(Section.SecondKey.Length == 0);
                    SectionList.Add(Section);
                }
                else if (S_NAME.IsMatch(l))
                {
                    Match s = S_NAME.Match(l);
                    PresetSection Section = new PresetSection();
                    Section.ValueList = new List<PresetValue>();
                    Section.Operation = s.Groups[2].Value[0];
                    Section.Key = s.Groups[4].Value;
                    Section.IsKeyDefined = !(Section.Key.Length == 0);
                    SectionList.Add(Section);
                }
                else if (SectionList.Count == 0) continue;
                if(!HasParam)
                {
                    p = p_DefinedParam(l);
                    if (p != null)
                    {
                        HasParam = true;
                        p.Operation = defOp;
                    }

                }
                if (!HasParam)
                {
                    p = p_DefaultParam(l);
                    if (p != null)
                    {
                        HasParam = true;
                        p.Operation = defOp;
                    }
                }
                // A later line for the same key and name, or the same key's default value,
                // replaces the earlier entry; a ForceDelete entry only removes it. Example:
                // "x"="1" followed by "x"="2" keeps only 2.
                if(HasParam && p!=null)
                {
                    int ind = -1;
                    if (p.DefParam) 
                        ind = SectionList[SectionList.Count - 1].ValueList.FindIndex(i => i.DefParam && i.Key == p.Key);
                    else ind = SectionList[SectionList.Count - 1].ValueList.FindIndex(i => i.Param == p.Param && i.Key == p.Key);
                    if (ind != -1) SectionList[SectionList.Count - 1].ValueList.RemoveAt(ind);
                    if (!p.ForceDelete)
                        SectionList[SectionList.Count - 1].ValueList.Add(p);
                }
            }
            return SectionList;
        }
        private static PresetValue p_DefinedParam(string line)
        {
            PresetValue p = new PresetValue();
            Match ps = null;
            if (V_STRING.IsMatch(line))
            {
                ps = V_STRING.Match(line);
                p.ParamKind = RegistryValueKind.String;
                p.Param = ps.Groups[2].Value;
                p.Value = ps.Groups[3].Value;
            }
            else if (V_DWORD.IsMatch(line))
            {
                ps = V_DWORD.Match(line);
                p.ParamKind = RegistryValueKind.DWord;
                p.Param = ps.Groups[2].Value;
                // Parsed as a 32-bit hex number, so dword:ffffffff gives -1; a value that does not
                // fit in 32 bits throws OverflowException, which leaves ParsePreset.
                p.Value = Convert.ToInt32(ps.Groups[3].Value, 16);
            }
            else if (V_HEX.IsMatch(line))
            {
                ps = V_HEX.Match(line);
                p.ParamKind = RegistryValueKind.Binary;
                p.Param = ps.Groups[2].Value;
                // A malformed byte list rejects the line here; it is then tried as a default value
                // and otherwise skipped.
                if (!CheckHexSeq(ps.Groups[3].Value)) return null;
                p.Value = ps.Groups[3].Value.Split(',').Select(b => Convert.ToByte(b, 16)).ToArray();
            }
            else if (V_HEX_EXT.IsMatch(line))
            {
                ps = V_HEX_EXT.Match(line);
                p.Param = ps.Groups[2].Value;
                if (!CheckHexSeq(ps.Groups[4].Value)) return null;
                HexSwitch(ref p, ps.Groups[3].Value, ps.Groups[4].Value);
            }
            else return null;
            // Without a section key, the key is the prefix minus its last character, the
            // backslash: HKCU\Soft\App\"x"=dword:1 gives key HKCU\Soft\App. A line with no prefix
            // is rejected.
            if (!SectionList[SectionList.Count - 1].IsKeyDefined)
            {
                if (ps.Groups[1].Value.Length == 0) return null;
                p.Key = ps.Groups[1].Value.Substring(0, ps.Groups[1].Value.Length - 1);
            }
            return p;
        }
        /// <summary>
        /// Same scheme as p_DefinedParam for @= lines: Param stays null and DefParam marks the
        /// entry.
        /// </summary>
        private static PresetValue p_DefaultParam(string line)
        {
            PresetValue p = new PresetValue();
            Match ps = null;
            if (V_STRING_DEF.IsMatch(line))
            {
                ps = V_STRING_DEF.Match(line);
                p.ParamKind = RegistryValueKind.String;
                p.DefParam = true;
                p.Value = ps.Groups[2].Value;
            }
            else if (V_DWORD_DEF.IsMatch(line))
            {
                ps = V_DWORD_DEF.Match(line);
                p.ParamKind = RegistryValueKind.DWord;
                p.DefParam = true;
                p.Value = Convert.ToInt32(ps.Groups[2].Value, 16);
            }
            else if (V_HEX_DEF.IsMatch(line))
            {
                ps = V_HEX_DEF.Match(line);
                p.ParamKind = RegistryValueKind.Binary;
                p.DefParam = true;
                if (!CheckHexSeq(ps.Groups[2].Value)) return null;
                p.Value = ps.Groups[2].Value.Split(',').Select(b => Convert.ToByte(b, 16)).ToArray();
            }
            else if (V_HEX_EXT_DEF.IsMatch(line))
            {
                ps = V_HEX_EXT_DEF.Match(line);
                p.DefParam = true;
                HexSwitch(ref p, ps.Groups[2].Value, ps.Groups[3].Value);
            }
            else return null;
            if (!SectionList[SectionList.Count - 1].IsKeyDefined)
            {
                if (ps.Groups[1].Value.Length == 0) return null;
                p.Key = ps.Groups[1].Value.Substring(0, ps.Groups[1].Value.Length - 1);
            }
            return p;
        }
        /// <summary>
        /// Turns the hex(n) type code into a kind and a value in the form Registry.GetValue
        /// returns, so cmp_m can compare them directly; codes not listed leave ParamKind and Value
        /// unset.
        /// </summary>
        private static void HexSwitch(ref PresetValue p, string type, string data)
        {
            switch (type)
            {
                case "0": // NONE
                case "5":
                    p.ParamKind = RegistryValueKind.None;
                    p.Value = data.Split(',').Select(b => Convert.ToByte(b, 16)).ToArray();
                    break;
                // The bytes are UTF-16LE. A trailing NUL is dropped and variables are expanded,
                // because Registry.GetValue returns expandable strings already expanded. Example:
                // 41,00,00,00 gives A.
                case "2": // String -> Expanded String
                    p.ParamKind = RegistryValueKind.ExpandString;
                    byte[] searr = data.Split(',').Select(b => Convert.ToByte(b, 16)).ToArray();
                    string se = Encoding.Unicode.GetString(searr);
                    if (se[se.Length - 1] == (Char)0) se = se.Substring(0, se.Length - 1);
                    p.Value = Environment.ExpandEnvironmentVariables(se);
                    break;
                case "7": // String -> Multiline String
                    p.ParamKind = RegistryValueKind.MultiString;
                    searr = data.Split(',').Select(b => Convert.ToByte(b, 16)).ToArray();
                    // Removes the double NUL terminator and splits on NUL, so a\0b\0\0 gives the
                    // array [a, b].
                    se = Encoding.Unicode.GetString(searr).Replace("\0\0", String.Empty);
                    p.Value = se.Split(new Char[] { (Char)0 });
                    break;
                case "b": // Binary -> QWORD
                    p.ParamKind = RegistryValueKind.QWord;
                    // Eight bytes read in the machine's byte order, little-endian on Windows:
                    // 01,00,00,00,00,00,00,00 gives 1, and fewer than eight bytes throw
                    // ArgumentException.
                    p.Value = BitConverter.ToInt64(data.Split(',').Select(b => Convert.ToByte(b, 16)).ToArray(), 0);
                    break;
                case "6":
                case "8":
                case "9":
                case "a":
                    // These types are not compared; ParsePreset drops the entry together with any
                    // earlier one of the same key and name.
                    p.ForceDelete = true;
                    break;
            }
        }
        private static bool CheckHexSeq(string hex)
        {
            // A comma is appended so every byte, the last one included, must be two hex digits, a
            // comma and an optional space: 0a,1b passes, while a,1b and an empty string fail.
            Regex h = new Regex(@"^([A-Fa-f0-9]{2}[,]\s?)+$");
            return h.IsMatch(hex + ",");
        }
        /// <summary>
        /// Collects the keys a preset touches; section keys and value keys are added once each, but
        /// a second key is added every time it occurs.
        /// </summary>
        public static List<string> GetKeyList(List<PresetSection> SectionList)
        {
            List<string> KeyList = new List<string>();
            foreach (PresetSection s in SectionList)
            {
                if(s.IsKeyDefined)
                {
                    if (KeyList.FindIndex(i => i == s.Key) == -1) KeyList.Add(s.Key);
                    if(s.IsSecondKeyDefined)
                    {
                        bool rslt = false;
                        // A second key starting with a root name is absolute; otherwise it
                        // replaces the last segment of the first key, so key HKCU\Software\A with
                        // second key B gives HKCU\Software\B.
                        foreach (string r in ROOTS) rslt = rslt || s.SecondKey.IndexOf(r) == 0;
                        if (rslt) KeyList.Add(s.SecondKey);
                        else KeyList.Add(s.Key.Substring(0, s.Key.LastIndexOf('\\') + 1) + s.SecondKey);
                    }
                }
                else
                {
                    // Keyless sections contribute each value's own key.
                    foreach(PresetValue v in s.ValueList)
                    {
                        if (KeyList.FindIndex(i => i == v.Key) == -1) KeyList.Add(v.Key);
                    }
                }
            }
            return KeyList;
        }
        public static void DeleteKeys(List<string> Keys)
        {
            foreach (string k in Keys) DeleteKey(k);
        }
        /// <summary>
        /// Quotes are stripped and trailing backslashes trimmed, since a backslash before the
        /// closing quote would escape it under Windows argument parsing; null becomes an empty
        /// quoted argument.
        /// </summary>
        private static string QuoteArg(string value)
        {
            return "\"" + (value ?? String.Empty).Replace("\"", String.Empty).TrimEnd('\\') + "\"";
        }
        /// <summary>
        /// Runs reg.exe DELETE with /f so it does not prompt, waits for it to exit, and keeps its
        /// output off the console; a failure to start is swallowed.
        /// </summary>
        public static void DeleteKey(string registryPath)
        {
            Process r_regedit = new Process();
            try
            {
                r_regedit.StartInfo.FileName = "reg.exe";
                r_regedit.StartInfo.UseShellExecute = false;
                r_regedit.StartInfo.Arguments = String.Format("DELETE {0} /f", QuoteArg(registryPath));
                r_regedit.StartInfo.RedirectStandardOutput = true;
                r_regedit.StartInfo.RedirectStandardError = true;
                r_regedit.Start();
                r_regedit.WaitForExit();
            }
            catch (Exception) { r_regedit.Dispose(); }
        }
        /// <summary>
        /// Runs regedit /e to write the key to exportPath as a .reg file and waits for it; a
        /// failure to start is swallowed.
        /// </summary>
        public static void ExportKey(string exportPath, string registryPath)
        {
            Process r_regedit = new Process();
            try
            {
                r_regedit.StartInfo.FileName = "regedit.exe";
                r_regedit.StartInfo.UseShellExecute = false;
                r_regedit.StartInfo.Arguments = String.Format("/e {0} {1}", QuoteArg(exportPath), QuoteArg(registryPath));
                r_regedit.Start();
                r_regedit.WaitForExit();
            }
            catch (Exception) { r_regedit.Dispose(); }
        }
        /// <summary>
        /// True when every value matches, stopping at the first mismatch; an empty list gives true,
        /// and any operation other than 'm' throws NotSupportedException.
        /// </summary>
        public static bool CompareValues(List<PresetValue> ValueList)
        {
            foreach(PresetValue v in ValueList)
            {
                
                switch (v.Operation)
                {
                    case 'm':
                        if (!cmp_m(v)) return false;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            return true;
        }
        protected static bool cmp_m(PresetValue Value)
        {
            // A null value name reads the key's default value; null comes back when the key or the
            // value is missing, and that counts as a mismatch.
            object i = Registry.GetValue(Value.Key, Value.DefParam ? null : Value.Param,null);
            if (i == null) return false;
            switch (Value.ParamKind)
            {
                case RegistryValueKind.DWord:
                    if ((Int32)i != (Int32)Value.Value) return false;
                    break;
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    if ((string)i != (string)Value.Value) return false;
                    break;
                case RegistryValueKind.MultiString:
                    if (!((string[])Value.Value).SequenceEqual((string[])i)) return false;
                    break;
                case RegistryValueKind.QWord:
                    if ((Int64)i != (Int64)Value.Value) return false;
                    break;
                // Binary and None values are compared byte by byte.
                default:
                    if (!((byte[])Value.Value).SequenceEqual((byte[])i)) return false;
                    break;
            }
            return true;
        }
    }
}
