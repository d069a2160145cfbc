using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MatrixInverse.Tests
{
    // The sample under examples/sample, copied for each test, since the programs move and delete files,
    // and the programs started on it as the README's start commands start them.
    static class Sample
    {
        static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;

        public static string Copy()
        {
            string source = Path.Combine(BuildFolder, "sample");
            string copy = Path.Combine(Path.GetTempPath(), "sample-" + Guid.NewGuid().ToString("N"));
            foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(copy + folder.Substring(source.Length));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, copy + file.Substring(source.Length));
            return copy;
        }

        // Runs "MONO_IOMAP=all mono <part>.exe <folder>", with LC_ALL=<culture> when one is given, and gives what it printed.
        public static string Run(string part, string folder, string culture = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BuildFolder, part + ".exe") + "\" \"" + folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (culture != null)
                start.EnvironmentVariables["LC_ALL"] = culture;
            using (Process process = Process.Start(start))
            {
                string printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return printed;
            }
        }

        // The rows of a CSV file after its header.
        public static string[] Rows(params string[] path)
        {
            return File.ReadAllLines(Path.Combine(path)).Skip(1).ToArray();
        }
    }
}
