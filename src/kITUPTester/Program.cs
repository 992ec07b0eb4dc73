/*
 * Looks for kITUP.exe next to the tester's own assembly. If it is there, runs BeginTest on an
 * INITest and then a REGTest, using the INITests and REGTests folders beside it. Then prints the
 * collected failures and waits for a key before exiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
namespace kITUPTester
{
    class Program
    {
        private static string APP_PATH;
        private static string kITUP_PATH;
        private static bool CheckUP()
        {
            if (!File.Exists(kITUP_PATH)) return false;
            return true;
        }
        static void Main(string[] args)
        {
            Console.WriteLine("kIT Universal Presets Tester v{0} - MelmeVan 2013", Assembly.GetExecutingAssembly().GetName().Version);
            APP_PATH = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            kITUP_PATH = Path.Combine(APP_PATH, "kITUP.exe");
            // Without kITUP.exe nothing is tested, and the red console color is left set.
            if (!CheckUP())
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("kITUP not found!");
            }
            else
            {
                List<UPTest> t = new List<UPTest>();
                t.Add(new INITest(kITUP_PATH,Path.Combine(APP_PATH, "INITests")));
                t.Add(new REGTest(kITUP_PATH, Path.Combine(APP_PATH, "REGTests")));
                foreach (UPTest test in t)
                    test.BeginTest();
                UPTest.WriteFailedTests();
            }
            Console.ReadKey();
        }
    }
}
