/*
 * Runs the INI test cases. Every subdirectory of the tests folder holds a Source.ini, a Check.ini
 * and a preset. A case passes when kITUP, run with that preset, turns a copy of Source.ini into a
 * file equal to Check.ini. The constructor prepares one Process that DoTest reuses for every case,
 * and BeginTest walks the subdirectories in the order Directory.GetDirectories returns them.
 * Results and failures go through the shared UPTest helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
namespace kITUPTester
{
    class INITest : UPTest
    {
        private static string CPRESET_NAME = "CheckPreset.up";
        private static string SPRESET_NAME = "SourcePreset.up";
        private static string PRESET_NAME = "Preset.up";
        private static string SOURCE_INI = "Source.ini";
        private static string TARGET_INI = "Target.ini";
        private static string CHECK_INI = "Check.ini";
        private static string RESULT_INI = "LastResult.ini";
        private string TESTS_DIR;
        /// <summary>
        /// Assigns the static UP_DIR and kITUP_proc, so the values seen by every UPTest instance
        /// are replaced; the working directory is kITUP's own folder, where Target.ini is placed.
        /// </summary>
        public INITest(string UP_PATH, string TESTS_DIR) 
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
            Console.WriteLine("INI-Files section testing:");
            // Any exception, including one thrown inside a DoTest call, is printed and ends this
            // section, so the remaining cases are not run.
            try
            {
                string[] dirList = Directory.GetDirectories(TESTS_DIR);
                if (dirList.Length > 0)
                    foreach (string test in dirList) DoTest(test);
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
            Console.WriteLine("INI-Files section testing completed.");
        }
        private void DoTest(string test)
        {
            string testName = Path.GetFileName(test);
            // Directories whose name starts with '!' are skipped with no output and no failure
            // entry.
            if (testName.Length > 0) if (testName[0] == '!') return;
            Console.Write(testName + ": ");
            bool doCheckPreset = false;
            string TARGET_INI_PATH = Path.Combine(UP_DIR, TARGET_INI);
            string SOURCE_INI_PATH = Path.Combine(test, SOURCE_INI);
            string CHECK_INI_PATH = Path.Combine(test, CHECK_INI);
            string PRESET_PATH = Path.Combine(test, PRESET_NAME);
            string CPRESET_PATH = Path.Combine(test, CPRESET_NAME);
            string SPRESET_PATH = Path.Combine(test, SPRESET_NAME);
            string RESULT_INI_PATH = Path.Combine(test, RESULT_INI);
            // With both preset files present, SourcePreset.up is copied over Preset.up first, so
            // such a case need not ship Preset.up; a failed copy is ignored and is then caught by
            // the existence check below.
            if(File.Exists(CPRESET_PATH) && File.Exists(SPRESET_PATH))
            {
                doCheckPreset = true;
                try
                {
                    File.Copy(SPRESET_PATH, PRESET_PATH, true);
                }
                catch { }
            }
            if (!File.Exists(SOURCE_INI_PATH) || !File.Exists(CHECK_INI_PATH) || !File.Exists(PRESET_PATH))
            {
                WriteLineColored("WRONG TEST!", ConsoleColor.Red);
                AddFailedTest(new FailedTest() { Name = testName, Type = TestType.INI });
                return;
            }
            try
            {
                File.Copy(SOURCE_INI_PATH, TARGET_INI_PATH, true);
            }
            catch
            {
                WriteLineColored("CAN'T COPY SOURCE FILE!", ConsoleColor.Red);
                AddFailedTest(new FailedTest() { Name = testName, Type = TestType.INI });
                return;
            }
            kITUP_proc.StartInfo.Arguments = string.Format("/A \"{0}\"", PRESET_PATH);
            kITUP_proc.Start();
            kITUP_proc.WaitForExit();
            // This File.Copy does not overwrite, so the old LastResult.ini is deleted first; the
            // copy keeps the produced output in the test folder for inspection.
            try
            {
                File.Delete(RESULT_INI_PATH);
                File.Copy(TARGET_INI_PATH, RESULT_INI_PATH);
            }
            catch { }
            bool success = CompareFiles(TARGET_INI_PATH, CHECK_INI_PATH);
            // The preset file left after the run must also match CheckPreset.up line for line.
            if (doCheckPreset)
            {
                bool check_pre = CompareFiles(CPRESET_PATH, PRESET_PATH);
                success = success && check_pre;
            }
            WriteResult(success);
            if (!success) AddFailedTest(new FailedTest() { Name = testName, Type = TestType.INI });
            try
            {
                if (doCheckPreset) File.Delete(PRESET_PATH);
                File.Delete(TARGET_INI_PATH);
            }
            catch { }
        }
    }
}
