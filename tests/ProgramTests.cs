/*
 * Runs BTFix.exe under mono in a fresh temp directory, with a device list file named by
 * SETUPAPI_DEVICES and a stubs folder placed first on PATH, then checks the exit code and the
 * services.log the run leaves there. One test expects a remove, install and start sequence; the
 * other expects no log at all.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BTFix.Tests
{
    public class ProgramTests
    {
        const string Bluetooth = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
        const string Usb = "{36fc9e60-c465-11cf-8056-444553540000}";

        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Climbs four directories up from the build output to the stubs folder.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", "stubs"));

        // Runs BTFix.exe in a fresh working directory over the given device list; returns the
        // exit code and that directory.
        static (int exitCode, string directory) Run(params string[] devices)
        {
            // A random name keeps each run's devices.txt and services.log apart.
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            File.WriteAllLines(Path.Combine(directory, "devices.txt"), devices);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "BTFix.exe") + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = directory,
            };
            start.EnvironmentVariables["SETUPAPI_DEVICES"] = Path.Combine(directory, "devices.txt");
            // Putting stubs first makes commands the program launches resolve there before the
            // real tools.
            start.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(30000), "BTFix.exe did not exit");
                return (process.ExitCode, directory);
            }
        }

        [Theory]
        [InlineData(0)]
        // Enough further ids that the list needs more than 512 bytes.
        [InlineData(10)]
        public void IntelAdapterGetsItsServiceRemovedReinstalledAndStarted(int furtherIds)
        {
            // Each line is a class GUID, a space, then semicolon-separated ids; only the third
            // line pairs the Bluetooth class with a matching id. With furtherIds 10 that id list
            // grows from 52 to 52 + 10 × 34 = 392 characters.
            var (exitCode, directory) = Run(
                Usb + @" USB\VID_8087&PID_0A2A",
                Bluetooth,
                Bluetooth + @" USB\VID_8087&PID_0A2A&REV_0001;USB\VID_8087&PID_0A2A"
                    + string.Concat(Enumerable.Repeat(@";USB\Class_E0&SubClass_01&Prot_01", furtherIds)));

            Assert.Equal(0, exitCode);
            // The program does not wait for sc.exe.
            string log = Path.Combine(directory, "services.log");
            string[] lines = new string[0];
            // Polls every 100 ms for up to 5 seconds until three lines appear, keeping the last
            // read while the file is absent.
            for (var watch = Stopwatch.StartNew(); lines.Length < 3 && watch.Elapsed.TotalSeconds < 5; Thread.Sleep(100))
                lines = File.Exists(log) ? File.ReadAllLines(log) : lines;
            Assert.Equal(new[] { "ibtsiva.exe -remove", "ibtsiva.exe -install", "sc.exe start ibtsiva" }, lines);
        }

        [Fact]
        public void WithoutTheAdapterNothingIsTouched()
        {
            // The Bluetooth line carries PID_0A2B, and the 0A2A id sits under the USB class.
            var (exitCode, directory) = Run(
                Bluetooth + @" USB\VID_8087&PID_0A2B&REV_0001;USB\VID_8087&PID_0A2B",
                Usb + @" USB\VID_8087&PID_0A2A");

            Assert.Equal(0, exitCode);
            Assert.False(File.Exists(Path.Combine(directory, "services.log")));
        }
    }
}
