/*
 * Runs the built updater as a child dotnet process against throwaway folders, then checks its
 * console output, the files it unpacks, its dated log and whether it started Fort4. Each test gets
 * a fresh work folder holding a copy of Fort4.exe, and a fake home whose Documents folder is where
 * the package zip goes. Run points HOME at that fake home, so the updater looks for
 * Documents/fort4.zip there. Started then checks for the log that the started Fort4 leaves in the
 * work folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace F4Updater.Tests
{
    // One class: Main waits while any process named Fort4 runs, so these runs must not overlap.
    public class ProgramRunTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own pair of temp
        /// folders.
        /// </summary>
        private readonly string work = ZipTests.TempDir();
        private readonly string home = ZipTests.TempDir();
        private readonly string zip;

        public ProgramRunTests()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Fort4.exe"), Path.Combine(work, "Fort4.exe"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            zip = Path.Combine(home, "Documents", "fort4.zip");
        }

        private string Run()
        {
            // The updater runs with the work folder as its current directory: that is the folder
            // it updates, and where Fort4.exe must sit.
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "F4Updater.dll"))
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The package path that the updater reports lies under this folder, as
            // NoPackage_ReportedAndLogged checks.
            psi.Environment["HOME"] = home;
            psi.Environment["LANG"] = "pl_PL.UTF-8";
            using (Process p = Process.Start(psi))
            {
                // Closing stdin at once gives the child end of input. All of stdout is read before
                // WaitForExit so that a full pipe cannot stall the child.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static string TodayLog()
        {
            // The updater writes its log beside the test binaries, under Logs, in a file named
            // after today's date in dd.MM.yyyy form.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", DateTime.Now.ToString("dd.MM.yyyy") + "_Uploader.log"));
        }

        private bool Started()
        {
            string log = Path.Combine(work, "Fort4.log");
            // Waits up to about 2 seconds (20 polls of 100 ms) for the log to appear; the result
            // is true only if the log exists and names the work folder.
            for (int i = 0; i < 20 && !File.Exists(log); i++) Thread.Sleep(100);
            return File.Exists(log) && File.ReadAllText(log).Contains(work);
        }

        [Fact]
        public void Update_UnpacksPackage_StartsFort_WritesLog()
        {
            File.WriteAllText(Path.Combine(work, "a.txt"), "stary");
            ZipTests.MakeZip(zip, "a.txt", "nowy", "sub/b.txt", "pod");

            string output = Run();

            Assert.Equal("nowy", File.ReadAllText(Path.Combine(work, "a.txt")));
            Assert.Equal("pod", File.ReadAllText(Path.Combine(work, "sub", "b.txt")));
            Assert.True(Started());
            Assert.EndsWith("ZAKOŃCZONO!", output.Trim());
            Assert.Contains("Ustalono bieżący folder: " + work, TodayLog());
            // The package stays in place after a successful update.
            Assert.True(File.Exists(zip));
        }

        [Fact]
        public void FortMissing_ErrorShown_NotFinished()
        {
            File.Delete(Path.Combine(work, "Fort4.exe"));
            ZipTests.MakeZip(zip, "a.txt", "nowy");

            string output = Run();

            Assert.Contains("Fort4.exe", output);
            Assert.DoesNotContain("ZAKOŃCZONO!", output);
            // Without Fort4.exe, the run ends at the key prompt instead of the finished message.
            Assert.EndsWith("Aby zakończyć, wciśnij dowolny klawisz...", output.Trim());
        }

        [Fact]
        public void Refuses_WhileFortRuns()
        {
            // A copy of sleep named Fort4, started with 60, gives a process of that name for a
            // minute.
            string fort = Path.Combine(ZipTests.TempDir(), "Fort4");
            File.Copy("/bin/sleep", fort);
            ZipTests.MakeZip(zip, "a.txt", "nowy");
            Process running = Process.Start(fort, "60");
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                string output = Run();

                Assert.Contains("Nie można uruchomić updatera, ponieważ aplikacja Fort4 jest uruchomiona.", output);
                // The updater waits at least 9 seconds before it refuses, and nothing is unpacked
                // or started.
                Assert.True(sw.Elapsed.TotalSeconds >= 9);
                Assert.False(File.Exists(Path.Combine(work, "a.txt")));
                Assert.False(Started());
            }
            finally
            {
                // Killing the fake Fort4 stops it from blocking later runs.
                running.Kill();
            }
        }

        [Fact]
        public void NoPackage_ReportedAndLogged()
        {
            string line = "Nie znaleziono folderu z plikami (" + zip + ").";

            Assert.Contains(line, Run());
            Assert.Contains(line, TodayLog());
            Assert.False(Started());
        }

        [Fact]
        public void DamagedPackage_MessageShownAndLogged()
        {
            File.WriteAllText(zip, "to nie jest zip");

            // The last non-empty output line is taken as the error text, whatever its wording, and
            // it must also appear in the log.
            string message = Run().Trim().Split('\n').Last().Trim();

            Assert.NotEmpty(message);
            Assert.Contains(message, TodayLog());
            Assert.False(Started());
        }
    }
}
