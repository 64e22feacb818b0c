using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the built programs as a user does: under mono, with MONO_IOMAP=all and the WMI
    /// stand-in's drives in a fresh temporary folder.
    /// </summary>
    static class Run
    {
        public static string NewDrives()
        {
            // The GUID folder keeps parallel or repeated runs from sharing drives, and the drives
            // subfolder sits one level down inside it.
            string drives = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "drives");
            Directory.CreateDirectory(drives);
            return drives;
        }

        public static Process Start(string exe, string drives, string workingDirectory)
        {
            // The assembly path is quoted so a base directory with spaces stays one mono argument.
            ProcessStartInfo ps = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\"");
            ps.UseShellExecute = false;
            ps.RedirectStandardInput = true;
            ps.RedirectStandardOutput = true;
            ps.WorkingDirectory = workingDirectory;
            // Mono's IOMAP setting lets the programs' backslash and wrong-case paths resolve on a
            // case-sensitive file system.
            ps.EnvironmentVariables["MONO_IOMAP"] = "all";
            ps.EnvironmentVariables["WMI_DRIVES"] = drives;
            return Process.Start(ps);
        }

        /// <summary>
        /// Checks the condition before each 100 ms sleep, so a 15000 ms limit makes up to 151
        /// checks (at 0, 100, …, 15000 ms) before giving up.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            for (int waited = 0; !condition(); waited += 100)
            {
                if (waited >= milliseconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    public class LockerTests
    {
        [Fact]
        public void SecuresOnlyADrivePluggedInAfterTheFirstScan()
        {
            string drives = Run.NewDrives();
            string old = Path.Combine(drives, "OLD-1");
            Directory.CreateDirectory(Path.Combine(old, ".license", "Windows"));
            string config = Path.Combine(drives, "NEW'2", ".license", "Windows", "config.dingo");
            using (Process locker = Run.Start("Locker.exe", drives, drives))
            {
                locker.StandardInput.Write("1\n3\n");
                try
                {
                    string line;
                    // Reads until the Sleeping line, and no earlier line may report a new drive,
                    // because only OLD-1 exists at that point.
                    while ((line = locker.StandardOutput.ReadLine()) != null && !line.StartsWith("Sleeping"))
                        Assert.DoesNotContain("Found new", line);
                    // A null line means the output closed before Locker ever slept.
                    Assert.NotNull(line);
                    // Creating the folder plugs NEW'2 in only after the first scan.
                    Directory.CreateDirectory(Path.GetDirectoryName(config));

                    string text = "";
                    // Waiting for a trailing newline keeps a half-written config from being
                    // compared.
                    Assert.True(Run.WaitFor(() => File.Exists(config) && (text = File.ReadAllText(config)).EndsWith("\n"), 15000));
                    Assert.Equal("3000\nNEW'2\n..\\.PEFZ\\Q.exe\n..\\.license\\thumbcurity.xml\nTarget the Question\n", text);
                    // OLD-1, present at the first scan, must get no config.
                    Assert.False(File.Exists(Path.Combine(old, ".license", "Windows", "config.dingo")));
                }
                finally
                {
                    // Kill runs even when an assertion fails, so no Locker is left running.
                    locker.Kill();
                }
            }
        }

        [Fact]
        public void AnUnknownOptionEndsLocker()
        {
            using (Process locker = Run.Start("Locker.exe", Run.NewDrives(), Path.GetTempPath()))
            {
                locker.StandardInput.Write("7\n");
                // ReadToEnd blocks until Locker closes its output.
                Assert.Contains("Unable to recognize option '7'", locker.StandardOutput.ReadToEnd());
                Assert.True(locker.WaitForExit(5000));
            }
        }
    }

    public class LauncherTests
    {
        // A key drive as Locker leaves it, with stubs/Q.exe in .PEFZ; the launcher starts in app/.
        static string PrepareDrive(string drives, string serial, string configSerial)
        {
            string drive = Path.Combine(drives, serial);
            Directory.CreateDirectory(Path.Combine(drive, ".license", "Windows"));
            Directory.CreateDirectory(Path.Combine(drive, ".PEFZ"));
            // The launcher runs in app, so the config's ..\ paths lead to the drive root.
            Directory.CreateDirectory(Path.Combine(drive, "app"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Q.exe"), Path.Combine(drive, ".PEFZ", "Q.exe"));
            // configSerial differing from serial leaves the named key drive absent.
            File.WriteAllText(Path.Combine(drive, ".license", "Windows", "config.dingo"),
                "300\n" + configSerial + "\n..\\.PEFZ\\Q.exe\n..\\.license\\thumbcurity.xml\n\n");
            return drive;
        }

        static string StatusWhileQRuns(string drive, Process launcher)
        {
            string status = Path.Combine(drive, ".license", "thumbcurity.xml");
            string text = "";
            // The closing tag shows the status file is complete; it must appear within 3 s.
            Assert.True(Run.WaitFor(() => File.Exists(status) && (text = File.ReadAllText(status)).Contains("</response>"), 3000));
            Assert.Equal("Target the Question is running", launcher.StandardOutput.ReadLine());
            Assert.True(launcher.WaitForExit(10000));
            // The status file must be gone once the launcher has exited.
            Assert.False(File.Exists(status));
            return text;
        }

        [Fact]
        public void ReportsValidWhileTheKeyIsAttachedAndEndsWithTheProgram()
        {
            string drive = PrepareDrive(Run.NewDrives(), "KEY-1", "KEY-1");
            using (Process launcher = Run.Start("HardDriveSample1.exe", Path.GetDirectoryName(drive), Path.Combine(drive, "app")))
            {
                string text = StatusWhileQRuns(drive, launcher);
                Assert.Contains("<program>Target the Question</program>", text);
                Assert.Contains("<status>VALID</status>", text);
            }
        }

        [Fact]
        public void ReportsInvalidWhenTheKeyIsNotAttached()
        {
            string drive = PrepareDrive(Run.NewDrives(), "OTHER-2", "KEY-1");
            using (Process launcher = Run.Start("HardDriveSample1.exe", Path.GetDirectoryName(drive), Path.Combine(drive, "app")))
                Assert.Contains("<status>INVALID</status>", StatusWhileQRuns(drive, launcher));
        }

        [Fact]
        public void WithoutAConfigTheLauncherSaysSoAndEnds()
        {
            string drives = Run.NewDrives();
            // An empty drives folder as working directory leaves no config to find.
            using (Process launcher = Run.Start("HardDriveSample1.exe", drives, drives))
            {
                Assert.Contains("An error occured while accessing the config file.", launcher.StandardOutput.ReadLine());
                Assert.True(launcher.WaitForExit(15000));
            }
        }
    }
}
