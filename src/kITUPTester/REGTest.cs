/*
 * Runs registry regression tests, treating each subdirectory of the tests folder as one test. For
 * each test it deletes the registry keys its preset names, runs the external program on that
 * preset with /A, and exports those keys into one .reg dump. The dump is compared with the
 * folder's Check.reg and is also saved there as LastResult.reg. When CheckPreset.up and
 * SourcePreset.up both exist, SourcePreset.up is first copied over Preset.up, and after the run
 * the resulting Preset.up must also match CheckPreset.up. Failed or malformed tests are recorded
 * through AddFailedTest.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

namespace kITUPTester
{
    class REGTest : UPTest
    {
        // Constants
        static string CPRESET_NAME = "CheckPreset.up";
        static string SPRESET_NAME = "SourcePreset.up";
        static string PRESET_NAME = "Preset.up";
        static string CHECK_REG = "Check.reg";
        static string RESULT_REG = "LastResult.reg";

        private string TESTS_DIR;

        /// <summary>
        /// The process object is created once and reused for every test; DoTest only changes its
        /// Arguments before each start.
        /// </summary>
        public REGTest(string UP_PATH, string TESTS_DIR)
        {
            UP_DIR = Path.GetDirectoryName(UP_PATH);
            this.TESTS_DIR = TESTS_DIR;
            kITUP_proc = new Process();
            kITUP_proc.StartInfo.FileName = UP_PATH;
            kITUP_proc.StartInfo.WorkingDirectory = UP_DIR;
        }

        public override void BeginTest()
        {
            Console.WriteLine();
            Console.WriteLine("Regedit section testing:");

            try
            {
                // Only directories count as tests, so loose files in TESTS_DIR are ignored. The
                // catch wraps the whole loop, so an exception thrown by one test stops all the
                // tests after it.
                string[] Folders = Directory.GetDirectories(TESTS_DIR);
                if (Folders.Length > 0)
                    foreach (string test in Folders)
                        DoTest(test);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }

            Console.WriteLine("Regedit section testing completed.");
        }

        private void DoTest(string test)
        {
            string testName = Path.GetFileName(test);
            if (testName.Length > 0)
                if (testName[0] == '!') // test ignored via special char
                    return;
            Console.Write(testName + ": ");

            bool IsComplexPreset = false;
            string check = Path.Combine(test, CHECK_REG);
            string preset = Path.Combine(test, PRESET_NAME);
            string Cpreset = Path.Combine(test, CPRESET_NAME);
            string Spreset = Path.Combine(test, SPRESET_NAME);
            string result = Path.Combine(test, RESULT_REG);

            //Complex Preset Mechanism
            if (File.Exists(Cpreset) && File.Exists(Spreset))
            {
                IsComplexPreset = true;
                // A failed copy is ignored here; if Preset.up still does not exist, the check
                // below reports the test as WRONG TEST.
                try { File.Copy(Spreset, preset, true); }
                catch { }
            }
            //End Complex Preset Mechanism

            if (!File.Exists(preset))
            {
                WriteLineColored("WRONG TEST!", ConsoleColor.Red);
                AddFailedTest(new FailedTest() {
                    Type = TestType.Regedit,
                    Name = testName
                });
                return;
            }

            // Parsing init
            List<RegistryTools.PresetSection> presetData = RegistryTools.ParsePreset(preset);
            List<string> Keys = RegistryTools.GetKeyList(presetData);


            // DELETE ALL KEYS - Stage 1
            RegistryTools.DeleteKeys(Keys);


            // Run App
            kITUP_proc.StartInfo.Arguments = String.Format("/A \"{0}\"", preset);
            kITUP_proc.Start();
            // The registry is read only after the program has exited, so all of its writes are
            // included in the dump.
            kITUP_proc.WaitForExit();


            // Now check registry

            string regTest = GetDump(Keys);
            try
            {
                // Keeps a copy of the dump beside the test for inspection; any failure to delete
                // or copy it is ignored and does not affect the result.
                File.Delete(result);
                File.Copy(regTest, result);
            }
            catch { }


            // DELETE ALL KEYS - Stage 2
            RegistryTools.DeleteKeys(Keys);


            // Check
            bool TestResult = CompareFiles(check, regTest);
            // Complex Preset Mechanism
            if (IsComplexPreset)
            {
                // Compare preset possibly changed during running of kITUP
                bool resultC = CompareFiles(Cpreset, preset);
                // In complex mode the test passes only if both the registry dump and the modified
                // preset match.
                TestResult = TestResult && resultC;
            }
            // End Complex Preset Mechanism
            WriteResult(TestResult);
            if (!TestResult)
                AddFailedTest(new FailedTest()
                {
                    Type = TestType.Regedit,
                    Name = testName
                });
        }

        /// <summary>
        /// Builds one .reg file in the temp folder: a single header line, then each key exported on
        /// its own with that key's header line dropped. Returns the path of this shared file, which
        /// is overwritten on every call.
        /// </summary>
        protected string GetDump(List<string> Keys)
        {
            string REG_HEADER = "Windows Registry Editor Version 5.00";

            string output = Path.Combine(Path.GetTempPath(), "kITUPTester_full.reg");
            string tempReg = Path.Combine(Path.GetTempPath(), "kITUPTester_export.reg");

            try { File.Delete(output); }
            catch { }

            // Process keys
            using (StreamWriter tWriter = File.CreateText(output))
            {
                tWriter.WriteLine(REG_HEADER);

                string tLine;

                foreach (string key in Keys)
                {
                    // The previous export file is deleted first, so a key whose export fails is
                    // skipped instead of appending the previous key's contents again.
                    try { File.Delete(tempReg); }
                    catch { }

                    RegistryTools.ExportKey(tempReg, key);

                    if (File.Exists(tempReg))
                    {
                        using (StreamReader tReader = File.OpenText(tempReg))
                        {
                            while (!tReader.EndOfStream)
                            {
                                tLine = tReader.ReadLine();
                                if (tLine != REG_HEADER)
                                    tWriter.WriteLine(tLine);
                            }
                        }
                    }
                }
            }

            return output;
        }
    }
}
