/*
 * Runs the built tester under mono in a fresh temporary folder and judges it by what it prints and
 * the files it leaves. Layout copies the programs into that folder, Write adds test-case files
 * beneath it and Run starts the tester there. Parallel test runs are off for the assembly, since
 * the REG test uses one fixed key in the registry that every process shares.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace kITUPTester.Tests
{
    public class JobTests
    {
        const string KEY = @"HKEY_CURRENT_USER\Software\kITUPTesterTest";
        /// <summary>
        /// One section for KEY with a string, a dword 0x1a (26) and the default value written as @.
        /// </summary>
        const string REG_PRESET = "[rm|" + KEY + "]\n\"Str\"=\"text\"\n\"Num\"=dword:0000001a\n@=\"def\"\n";
        /// <summary>
        /// The reg stub sorts value names ordinally ignoring case, so @ (0x40) comes before Num and
        /// Str.
        /// </summary>
        const string REG_CHECK = "Windows Registry Editor Version 5.00\n\n[" + KEY + "]\n@=\"def\"\n\"Num\"=dword:0000001a\n\"Str\"=\"text\"\n";

        // Lays out a folder as a user does: the tester, kITUP.exe and the registry stand-ins side by side.
        static string Layout(bool withUP)
        {
            // A GUID in N format gives each call its own folder, which is not deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "kITUPTester.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "kITUPTester.exe"), Path.Combine(dir, "kITUPTester.exe"));
            if (withUP) File.Copy(Path.Combine(bin, "kITUP.exe"), Path.Combine(dir, "kITUP.exe"));
            File.Copy(Path.Combine(bin, "reg.exe"), Path.Combine(dir, "reg.exe"));
            // One stub binary serves as both tools, choosing its action from its arguments.
            File.Copy(Path.Combine(bin, "reg.exe"), Path.Combine(dir, "regedit.exe"));
            return dir;
        }

        static void Write(string dir, string file, string text)
        {
            string path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static string Run(string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "kITUPTester.exe");
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process p = Process.Start(info))
            {
                // Input is closed at once, so the tester cannot sit waiting for a key.
                p.StandardInput.Close();
                // Reading all output before waiting keeps a full pipe from stalling the child; a
                // run past 60 seconds fails the test.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }

        [Fact]
        public void StartWithoutKITUPStops()
        {
            string dir = Layout(false);
            Write(dir, "INITests/Same/Source.ini", "[Main]\n");
            string output = Run(dir);
            Assert.Contains("kIT Universal Presets Tester v", output);
            Assert.Contains("kITUP not found!", output);
            Assert.DoesNotContain("section testing", output);
        }

        [Fact]
        public void IniSectionComparesTargetWithCheck()
        {
            string dir = Layout(true);
            // The case whose name starts with ! is expected to be skipped so fully that its name
            // never prints.
            foreach (string test in new[] { "Same", "Diff", "NoCheck", "!Skipped" })
            {
                Write(dir, "INITests/" + test + "/Source.ini", "[Main]\nA=1\n\nB=2\n");
                Write(dir, "INITests/" + test + "/Preset.up", "[iINI|Target.ini]\n");
            }
            // Same's check differs from the source only in where blank lines fall and must pass;
            // Diff changes A; NoCheck has no Check.ini.
            Write(dir, "INITests/Same/Check.ini", "[Main]\nA=1\nB=2\n\n");
            Write(dir, "INITests/Diff/Check.ini", "[Main]\nA=3\nB=2\n");
            Write(dir, "INITests/!Skipped/Check.ini", "[Main]\n");
            string output = Run(dir);
            Assert.Contains("Same: OK!", output);
            Assert.Contains("Diff: FAILED!", output);
            Assert.Contains("NoCheck: WRONG TEST!", output);
            Assert.DoesNotContain("Skipped", output);
            // LastResult.ini keeps the source exactly, blank line included.
            Assert.Equal("[Main]\nA=1\n\nB=2\n", File.ReadAllText(Path.Combine(dir, "INITests/Same/LastResult.ini")));
            Assert.False(File.Exists(Path.Combine(dir, "Target.ini")));
        }

        [Fact]
        public void RegSectionComparesDumpWithCheck()
        {
            string dir = Layout(true);
            Write(dir, "REGTests/Good/Preset.up", REG_PRESET);
            Write(dir, "REGTests/Good/Check.reg", REG_CHECK);
            Write(dir, "REGTests/Bad/Preset.up", REG_PRESET);
            // Bad's check expects Str=other while the preset writes text.
            Write(dir, "REGTests/Bad/Check.reg", REG_CHECK.Replace("text", "other"));
            string output = Run(dir);
            Assert.Contains("Good: OK!", output);
            Assert.Contains("Bad: FAILED!", output);
            Assert.Equal(REG_CHECK, File.ReadAllText(Path.Combine(dir, "REGTests/Good/LastResult.reg")).Replace("\r", ""));
            // The test key must be gone from the registry after the run.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\kITUPTesterTest"));
        }

        [Fact]
        public void SummaryGroupsFailedTests()
        {
            string dir = Layout(true);
            // IniBroken lacks a preset and a check, RegBroken lacks a preset; the summary lists
            // each under its own group.
            Write(dir, "INITests/IniBroken/Source.ini", "[Main]\n");
            Write(dir, "REGTests/RegBroken/Check.reg", REG_CHECK);
            string output = Run(dir);
            Assert.Contains("FAILED TESTS:\n INI-FILES:\n  IniBroken\n REGEDIT:\n  RegBroken\n", output.Replace("\r", ""));
        }

        [Fact]
        public void PresetPairChecksThePresetLeftBehind()
        {
            // Each case has SourcePreset.up and CheckPreset.up; Changed's check adds A=1 and must
            // fail, and Kept must leave no Preset.up behind.
            string dir = Layout(true);
            foreach (string test in new[] { "Kept", "Changed" })
            {
                Write(dir, "INITests/" + test + "/Source.ini", "[Main]\n");
                Write(dir, "INITests/" + test + "/Check.ini", "[Main]\n");
                Write(dir, "INITests/" + test + "/SourcePreset.up", "[iINI|Target.ini]\n");
            }
            Write(dir, "INITests/Kept/CheckPreset.up", "[iINI|Target.ini]\n");
            Write(dir, "INITests/Changed/CheckPreset.up", "[iINI|Target.ini]\nA=1\n");
            string output = Run(dir);
            Assert.Contains("Kept: OK!", output);
            Assert.Contains("Changed: FAILED!", output);
            Assert.False(File.Exists(Path.Combine(dir, "INITests/Kept/Preset.up")));
        }
    }
}
