using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NormeTor.Tests
{
    public class ProgramTests
    {
        private static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NormeTor.exe");

        private static int Run(out string console, params string[] args)
        {
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return AppDomain.CurrentDomain.ExecuteAssembly(ExePath, args);
            }
            finally
            {
                Console.SetOut(original);
                console = writer.ToString();
            }
        }

        private static string NewOutputPath()
        {
            return Path.Combine(Path.GetTempPath(), "NormeTorTest_" + Guid.NewGuid().ToString("N") + ".txt");
        }

        private static string ReadLogOf(string logDir, string outputFile)
        {
            string marker = "Output file path: " + outputFile;
            string text = Directory.GetFiles(logDir, "OblerelConnect_*_AdminCheck.log")
                .Select(File.ReadAllText)
                .Single(log => log.Contains(marker));
            int start = text.LastIndexOf("NormeTor started", text.IndexOf(marker));
            int end = text.IndexOf("NormeTor started", start + 1);
            return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
        }

        [Fact]
        public void WritesOneResultLineWithAllChecksPassingAsAdministrator()
        {
            string outputFile = NewOutputPath();
            string console;

            Assert.Equal(0, Run(out console, outputFile));
            Assert.Equal("0,0,0,0,0", File.ReadAllText(outputFile));
        }

        [Fact]
        public void PrintsUsageAndFailsWithoutArguments()
        {
            string console;

            Assert.Equal(1, Run(out console));
            Assert.Contains("Usage: NormeTor.exe <output_file_path>", console);
        }

        [Fact]
        public void LogsEveryStepOfARun()
        {
            string outputFile = NewOutputPath();
            string console;
            Run(out console, outputFile);

            string log = ReadLogOf(Path.GetTempPath(), outputFile);
            Assert.Contains("NormeTor started, log file: ", log);
            for (int check = 1; check <= 5; check++)
            {
                Assert.Contains(string.Format("Check {0}/5: ", check), log);
            }
            Assert.Equal(5, log.Split('\n').Count(line => line.EndsWith("  Result: PASS")));
            Assert.Contains("Results written to output file: 0,0,0,0,0", log);
            Assert.Contains("Summary: 5/5 checks passed", log);
            Assert.Contains("All administrative privilege checks PASSED - installation can proceed", log);
            Assert.Contains("NormeTor execution completed", log);
        }

        [Fact]
        public void ReportsAndLogsAnOutputFileThatCannotBeWritten()
        {
            string outputFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "result.txt");
            string console;

            Assert.Equal(1, Run(out console, outputFile));
            Assert.StartsWith("Error: ", console);

            string log = ReadLogOf(Path.GetTempPath(), outputFile);
            Assert.Contains("EXCEPTION: ", log);
            Assert.Contains("Exception type: System.IO.DirectoryNotFoundException", log);
            Assert.Contains("Stack trace: ", log);
        }

        [Fact]
        public void MarksTheChecksThatAnOrdinaryUserFailsAndWarns()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            Process.Start("chmod", "777 " + tempDir).WaitForExit();
            string outputFile = Path.Combine(tempDir, "result.txt");

            ProcessStartInfo start = new ProcessStartInfo("runuser",
                string.Format("-u nobody -- mono \"{0}\" \"{1}\"", ExePath, outputFile));
            start.UseShellExecute = false;
            start.WorkingDirectory = tempDir;
            start.EnvironmentVariables["TMPDIR"] = tempDir;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            string[] results = File.ReadAllText(outputFile).Split(',');
            Assert.Equal("1", results[0]);
            Assert.Equal("1", results[1]);
            string log = ReadLogOf(tempDir, outputFile);
            Assert.Contains("WARNING: ", log);
            Assert.Contains(" check(s) FAILED - installation may require elevated privileges", log);
        }
    }
}
