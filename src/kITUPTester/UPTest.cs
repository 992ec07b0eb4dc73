/*
 * Base class for the test runners, holding state shared through static fields: the kITUP process,
 * its directory, and one failure list that every runner fills in the order failures occur. Runners
 * override BeginTest, print per-case results with the colored console helpers, and compare output
 * files with CompareFiles. Program prints the failure list once, at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
namespace kITUPTester
{
    class UPTest
    {
        protected static Process kITUP_proc = null;
        protected static string UP_DIR;
        private static List<FailedTest> FailedTests = new List<FailedTest>();
        protected enum TestType
        {
            Null,
            INI,
            Regedit
        }
        protected struct FailedTest
        {
            public TestType Type;
            public string Name;
        }
        public virtual void BeginTest()
        {
        }
        public static void WriteFailedTests()
        {
            if (FailedTests.Count == 0) return;
            Console.WriteLine();
            Console.WriteLine("FAILED TESTS:");
            TestType t = TestType.Null;
            // A heading is printed whenever the type differs from the previous entry, starting
            // from Null so the first entry gets one; failures of interleaved types would repeat
            // headings.
            foreach (FailedTest ft in FailedTests)
            {
                if (t != ft.Type)
                {
                    t = ft.Type;
                    switch (t)
                    {
                        case TestType.INI:
                            Console.WriteLine(" INI-FILES:");
                            break;
                        case TestType.Regedit:
                            Console.WriteLine(" REGEDIT:");
                            break;
                    }
                }
                Console.WriteLine("  " + ft.Name);
            }
        }
        protected void AddFailedTest(FailedTest ftest)
        {
            FailedTests.Add(ftest);
        }
        protected static void WriteLineColored(string text, ConsoleColor color)
        {
            WriteColored(text, color);
            Console.WriteLine();
        }
        protected static void WriteColored(string text, ConsoleColor color)
        {
            // The previous foreground color is restored, so callers need no cleanup.
            ConsoleColor c = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(text);
            Console.ForegroundColor = c;
        }
        protected static void WriteResult(bool success)
        {
            if (!success)
                WriteLineColored("FAILED!",ConsoleColor.Red);
            else
                WriteLineColored("OK!", ConsoleColor.Green);
        }
        protected static bool CompareFiles(string one_file, string two_file)
        {
            if (!File.Exists(one_file) || !File.Exists(two_file)) return false;
            // Only exactly empty lines are dropped; the remaining lines must then match ordinally
            // and in order. So lines 'a', '', 'b' equal 'a', 'b', but a line holding only spaces
            // still counts.
            List<string> one = File.ReadAllLines(one_file).Where(s => s != String.Empty).ToList();
            List<string> two = File.ReadAllLines(two_file).Where(s => s != String.Empty).ToList();
            if (one.Count != two.Count) return false;
            for (int i = 0; i < one.Count; i++) if (one[i] != two[i]) return false;
            return true;
        }
    }
}
