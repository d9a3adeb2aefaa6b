/*
 * Runs Install.exe under mono as a child process against a registry tree copied into a fresh temp
 * folder, then checks its console output, exit code and stored Path value. The constructor seeds
 * each test's own copy of values.xml and Dispose removes it, so tests never see each other's
 * writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Install.Tests
{
    public class ProgramTests : IDisposable
    {
        const string Seeded = "/usr/local/bin:/usr/bin";
        static readonly string ValuesFile = Path.Combine("registry", "LocalMachine", "system", "currentcontrolset", "control", "session manager", "environment", "values.xml");
        /// <summary>
        /// A random folder name per test instance keeps concurrently running tests apart.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string kit;
        readonly string bin;
        readonly string values;

        public ProgramTests()
        {
            kit = Path.Combine(root, "kit");
            bin = Path.Combine(kit, "bin");
            values = Path.Combine(root, ValuesFile);
            Directory.CreateDirectory(Path.GetDirectoryName(values));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ValuesFile), values);
        }

        public void Dispose() => Directory.Delete(root, true);

        void MakeKit(params string[] folders)
        {
            // bin is always created because Run starts the installer with it as the working
            // directory.
            Directory.CreateDirectory(bin);
            foreach (string folder in folders)
                Directory.CreateDirectory(Path.Combine(kit, folder));
        }

        (string output, int exitCode) Run()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Install.exe"))
            {
                WorkingDirectory = bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all lets mono resolve backslash-separated paths such as the installer's
            // kit\filters.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Points mono's registry at the temp copy, so the installer edits values rather than
            // the real store.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            using (Process process = Process.Start(start))
            {
                // Closing stdin makes any read by the installer see end of input instead of
                // waiting.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit so a full pipe cannot stall the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }

        string PathValue() => XDocument.Load(values).Root.Element("value").Value;

        [Fact]
        public void SavesTheKitFoldersAndPutsTheApplicationFolderFirstOnPath()
        {
            MakeKit("include", "filters", "images/usrp");

            Assert.Equal(
                "Current directory: \nInclude Path     : \nFilter Path      : \nUSRP Image Path  : \n" +
                $"{bin} will be added to path\nPath was added\n",
                Run().output);
            // The bin folder is prepended with a semicolon ahead of the seeded value.
            Assert.Equal(bin + ";" + Seeded, PathValue());
        }

        [Fact]
        public void LeavesPathAsItIsWhenTheFolderIsAlreadyOnIt()
        {
            MakeKit("include", "filters", "images/usrp");
            // The first run adds bin, so the second finds it already on Path.
            Run();

            Assert.EndsWith($"{bin} will be added to path\nPath cannot be added\n", Run().output);
            Assert.Equal(bin + ";" + Seeded, PathValue());
        }

        [Fact]
        public void StopsAtTheFirstMissingFolder()
        {
            MakeKit("include", "images/usrp");

            var (output, exitCode) = Run();

            Assert.Equal($"Current directory: \nInclude Path     : \n{kit}\\filters does not exist\n", output);
            Assert.Equal(1, exitCode);
            // Path keeps its seeded value when the run stops early.
            Assert.Equal(Seeded, PathValue());
        }
    }
}
