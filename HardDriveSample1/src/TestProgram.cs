/*
 * Reads settings from a config file, then starts two threads: one launches a program and waits for
 * it to exit, the other repeatedly writes an XML status file saying whether any logical disk's
 * volume serial number matches the configured signature. Static fields carry state from Main to
 * both threads. The launcher sets running to 0 after the program exits, which ends the check loop
 * at its next test.
 */
namespace HardDriveSample1
{
	using System;
	using System.Management;
	using System.IO;
	using System.Diagnostics;
	using System.Threading;
    using System.Runtime.InteropServices;

	class TestProgram
	{
        private static int running = 0;
        /// <summary>
        /// Set by Main before either thread starts and only read by the threads afterward, except
        /// inserted, which the check loop rewrites on each pass.
        /// </summary>
        private static Boolean inserted = false; private static string ProgStart = ""; private static int sleepTime = 2000; private static string SID = ""; private static string signature ="";  private static string XMLfile = ""; private static string ProgName = "";

		[STAThread]
		static void Main(string[] args)
		{
            running = 1;
            try
            {
                // The config file holds one value per line, in order: sleep interval in
                // milliseconds, expected volume serial number, program to launch, status file
                // path, program name.
                TextReader config = new StreamReader(@"../.license/Windows/config.dingo");
                sleepTime = Convert.ToInt32(config.ReadLine());
                signature = config.ReadLine();
                ProgStart = config.ReadLine();
                XMLfile = config.ReadLine();
                File.Delete(XMLfile);
                ProgName = config.ReadLine();
                if (ProgName == "")
                {
                    ProgName = "Target the Question";
                }

                config.Close();
            }
            catch (IOException)
            {
                // The message stays on screen for ten seconds, then Main returns without starting
                // either thread.
                Console.WriteLine("An error occured while accessing the config file.\n\n");
                Thread.Sleep(10000);
                return;
            }
            
            // A fresh GUID tags every status file written during this run.
            SID = Guid.NewGuid().ToString();

            // Main returns right after starting both threads; they run concurrently.
            ThreadStart execution = new ThreadStart(ExecuteProgram);
            Thread thrdexc = new Thread(execution);
            thrdexc.Start();
			ThreadStart tstart = new ThreadStart(VerifyDrive);
			Thread thrd = new Thread(tstart);
			thrd.Start();

            
		}

		public static void VerifyDrive()
		{
            string status = "INVALID";
            DateTime t;
            TextWriter tw = null;
			// Each pass rewrites the whole status file and then sleeps; with sleepTime 2000 the
			// file is refreshed about every two seconds.
			while (running == 1)
			{
                Boolean goodio = true;
                try
                {
                    // If the file cannot be opened, the pass skips the drive check and only
                    // sleeps.
                    tw = new StreamWriter(XMLfile);
                }
                catch (IOException)
                {
                    Console.WriteLine("An error has occured. Please ensure the USB device is plugged in");
                    goodio = false;

                }
                if (goodio)
                {
                    // WMI lists every logical disk; inserted becomes true if any disk's
                    // VolumeSerialNumber string equals signature exactly.
                    ManagementObjectSearcher driveList = new ManagementObjectSearcher("SELECT * FROM win32_logicaldisk");
                    inserted = false;
                    foreach (ManagementObject drive in driveList.Get())
                    {
                        if (drive["VolumeSerialNumber"] != null && drive["VolumeSerialNumber"].ToString() == signature)
                            inserted = true;
                    }
                    if (inserted)
                        status = "VALID";
                    else
                        status = "INVALID";

                    try
                    {
                        t = DateTime.Now;
                        tw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                        tw.WriteLine("\t<response>");
                        tw.WriteLine("\t\t<session>" + SID + "</session>");
                        tw.WriteLine("\t\t<program>" + ProgName + "</program>");
                        tw.WriteLine("\t\t<type>USB Storage</type>");
                        tw.WriteLine("\t\t<status>" + status + "</status>");
                        tw.WriteLine("\t\t<time>" + t + "</time>");
                        tw.WriteLine("\t</response>");
                    }
                    catch (IOException)
                    {
                        Console.WriteLine("An error has occured. Please ensure the USB device is plugged in");
                        goodio = false;
                    }
                    finally
                    {
                        // Closing in finally releases the file even when a write fails.
                        tw.Close();
                    }

                }
                Thread.Sleep(sleepTime);
                // After a failed pass the console is cleared once the sleep ends, so the error
                // shows for one interval.
                if (!goodio)
                    Console.Clear();
			}
		}

        public static void ExecuteProgram()
        {
            ProcessStartInfo ps = new ProcessStartInfo(ProgStart);
            // Shell execution lets ProgStart name a document opened by its associated application,
            // not only an executable.
            ps.UseShellExecute = true;
            Process proc;
            proc = Process.Start(ps);
            // Blocks this thread until the launched process exits.
            proc.WaitForExit();
            proc.Close();
            // Deletes the status file once the program exits; the loop then stops at its next
            // check of running.
            File.Delete(XMLfile);
            running = 0;
        }
    }
}
