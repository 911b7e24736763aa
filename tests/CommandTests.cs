/*
 * Drives the built program end to end. Run launches it under mono from the repository root with a
 * fresh temporary HOME, checks that it exits with code zero, and returns the results.txt it left
 * under that HOME, or null when none was written. Each test then checks that text, and the
 * processlpa tests parse it as a table first.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace executeLPA.Tests
{
    // Runs the built executeLPA.exe as a user does, with a HOME of its own.
    public class CommandTests
    {
        /// <summary>
        /// Four levels up from the test binaries is the repository root, which holds example/,
        /// stubs and the built executable.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        static string Run(params string[] args)
        {
            // A new GUID folder per call means one run never sees results a previous run left
            // behind.
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(home);
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                Path.Combine(Root, "src/bin/Debug/net48/executeLPA.exe") + " " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Root;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            string results = Path.Combine(home, "EMDS8_Projects/Server/LPA/results.txt");
            // Null here means the program wrote no results at all, which the empty-table test
            // relies on.
            return File.Exists(results) ? File.ReadAllText(results) : null;
        }

        [Fact]
        public void Processlpa_WritesEachRowsEndOrFail()
        {
            DataTable results = Program.ConvertXmlStringToDataTable(
                Run("processlpa", "example/table.xml", "example/mapping.txt", "example/chart.pl"));
            Assert.Equal(new[] { "High risk", "Medium risk", "Low risk", "FAIL", "Low risk" },
                results.Rows.Cast<DataRow>().Select(r => (string)r["result"]));
        }

        [Fact]
        public void Processlpa_EmptyTableWritesNothing()
        {
            // GetTempFileName creates a zero-length file, so processlpa gets a table with no rows.
            string empty = Path.GetTempFileName();
            Assert.Null(Run("processlpa", empty, "example/mapping.txt", "example/chart.pl"));
        }

        [Fact]
        public void GetQuestions_WritesTheQuestions()
        {
            Assert.Equal("Do you smoke?;;;How old are you?;;;", Run("getQuestions", "example/chart.pl"));
        }
    }
}
