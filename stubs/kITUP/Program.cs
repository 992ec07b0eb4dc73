// Stand-in for kITUP.exe, the kIT Universal Presets program (MelmeVan) that kITUPTester tests; the product itself is not rebuilt.
// kITUP.exe /A "PATH" reads the preset with the tester's own RegistryTools.ParsePreset and writes each value to the registry.
// It leaves INI files and the preset file as they are.
using Microsoft.Win32;
namespace kITUPTester
{
    class kITUP
    {
        static void Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "/A") return;
            foreach (RegistryTools.PresetSection s in RegistryTools.ParsePreset(args[1]))
                foreach (RegistryTools.PresetValue v in s.ValueList)
                    Registry.SetValue(s.IsKeyDefined ? s.Key : v.Key, v.DefParam ? "" : v.Param, v.Value, v.ParamKind);
        }
    }
}
