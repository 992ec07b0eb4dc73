/*
 * Feeds preset text to RegistryTools.ParsePreset and GetKeyList through a temporary file and
 * checks the parsed sections, values and keys.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;
namespace kITUPTester.Tests
{
    public class RegistryToolsTests
    {
        /// <summary>
        /// GetTempFileName creates a new empty file on each call; it is not deleted here.
        /// </summary>
        static List<RegistryTools.PresetSection> Parse(string preset)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, preset);
            return RegistryTools.ParsePreset(path);
        }

        [Fact]
        public void ParsePresetReadsEachValueForm()
        {
            // Worked values: dword 2a is 42; hex(2) is UTF-16 with a terminator, giving ab; hex(7)
            // splits at each null into a and b; hex(b) is little-endian, so 02,01 gives 258; dword
            // ffffffff reads as the int -1.
            List<RegistryTools.PresetValue> v = Parse("[rm|HKEY_CURRENT_USER\\Software\\T]\n"
                + "\"S\"=\"text\"\n\"D\"=dword:0000002a\n\"B\"=hex:01,ff\n"
                + "\"E\"=hex(2):61,00,62,00,00,00\n\"M\"=hex(7):61,00,00,00,62,00,00,00,00,00\n"
                + "\"Q\"=hex(b):02,01,00,00,00,00,00,00\n@=dword:ffffffff\n")[0].ValueList;
            Assert.Equal(7, v.Count);
            Assert.Equal(new object[] { "S", RegistryValueKind.String, "text" }, new[] { v[0].Param, v[0].ParamKind, v[0].Value });
            Assert.Equal(new object[] { "D", RegistryValueKind.DWord, 42 }, new[] { v[1].Param, v[1].ParamKind, v[1].Value });
            Assert.Equal(new object[] { RegistryValueKind.Binary, new byte[] { 1, 255 } }, new[] { v[2].ParamKind, v[2].Value });
            Assert.Equal(new object[] { RegistryValueKind.ExpandString, "ab" }, new[] { v[3].ParamKind, v[3].Value });
            Assert.Equal(new object[] { RegistryValueKind.MultiString, new[] { "a", "b" } }, new[] { v[4].ParamKind, v[4].Value });
            Assert.Equal(new object[] { RegistryValueKind.QWord, 258L }, new[] { v[5].ParamKind, v[5].Value });
            Assert.True(v[6].DefParam);
            Assert.Equal(-1, v[6].Value);
        }

        [Fact]
        public void ParsePresetReplacesRemovesAndSkips()
        {
            // Expected: lines before the first section and lines starting with ; are ignored, a
            // repeated A keeps its first place with the later value, B is gone after its hex(6)
            // line, C with bad hex is dropped, and a blank line does not end the section.
            List<RegistryTools.PresetSection> s = Parse("\"Before\"=\"x\"\n; [rm|HKEY_CURRENT_USER\\Comment]\n\n"
                + "[rm|HKEY_CURRENT_USER\\Software\\T]\n\"A\"=\"1\"\n\"B\"=\"1\"\n\"A\"=\"2\"\n"
                + "\"B\"=hex(6):00\n\"C\"=hex:1,zz\n; \"D\"=\"1\"\n\n\"E\"=\"1\"\n");
            Assert.Single(s);
            Assert.Equal(new[] { "A", "E" }, s[0].ValueList.ConvertAll(v => v.Param));
            Assert.Equal("2", s[0].ValueList[0].Value);
        }

        [Fact]
        public void ParsePresetGivesEachValueItsKeyWhereTheSectionHasNone()
        {
            // With an empty key in [rm|] each value line carries its key before the name; NoKey,
            // which has none, is expected to be left out.
            List<RegistryTools.PresetSection> s = Parse("[rm|]\nHKEY_CURRENT_USER\\Software\\A\\\"X\"=\"1\"\n"
                + "HKEY_CURRENT_USER\\Software\\B\\@=\"2\"\n\"NoKey\"=\"3\"\n");
            Assert.False(s[0].IsKeyDefined);
            Assert.Equal(new[] { @"HKEY_CURRENT_USER\Software\A", @"HKEY_CURRENT_USER\Software\B" }, s[0].ValueList.ConvertAll(v => v.Key));
        }

        [Fact]
        public void GetKeyListNamesEachKeyOnce()
        {
            // Expected: a | in the header adds a second key, and each key appears once, in order
            // of first appearance.
            List<string> keys = RegistryTools.GetKeyList(Parse("[rm|HKEY_CURRENT_USER\\Software\\A|B]\n"
                + "[rm|HKEY_CURRENT_USER\\Software\\C|HKCU\\Other]\n[rm|HKEY_CURRENT_USER\\Software\\A]\n"
                + "[rm|]\nHKEY_CURRENT_USER\\Software\\D\\\"X\"=\"1\"\nHKEY_CURRENT_USER\\Software\\D\\\"Y\"=\"1\"\n"));
            Assert.Equal(new[] { @"HKEY_CURRENT_USER\Software\A", @"HKEY_CURRENT_USER\Software\B",
                @"HKEY_CURRENT_USER\Software\C", @"HKCU\Other", @"HKEY_CURRENT_USER\Software\D" }, keys);
        }
    }
}
