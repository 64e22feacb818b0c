/*
 * Records the volume serial numbers of the drives attached at startup, then polls WMI's
 * win32_logicaldisk in an endless loop to spot volumes whose serials were not seen before. For
 * each new volume it finds the drive letter and writes a five-line config.dingo file into that
 * drive's .license\Windows folder, naming the program the user picked from the menu. The
 * originalScan list is shared state: it grows as drives are handled, so each serial is handled
 * only once per run.
 */
using System;
using System.Management;
using System.Timers;
using System.IO;
using System.Collections;


namespace Locker
{
    class Program
    {
        static void Main(string[] args)
        {
            ArrayList originalScan = new ArrayList();
            ArrayList newSerials = new ArrayList();
            ArrayList endings = new ArrayList();
            // Relative paths written into the config file as text; they are never opened here.
            string license = "..\\.license\\";
            string PEFZ = "..\\.PEFZ\\";
            string xml = "thumbcurity.xml";
            string choice = "";
            string progName = "";
            string option = "";

            Console.WriteLine("Please select the program you wish to lock");
            Console.WriteLine("1) Target the Question (Q#_DRIVE)");
            Console.WriteLine("2) Same Information, Different Question (SIDQ#_DRIVE)");
            option = Console.ReadLine();

            // Any input other than exactly "1" or "2" ends the program before any scanning.
            switch (option)
            {
                case "1":
                    choice = "Q.exe";
                    progName = "Target the Question";
                    break;
                case "2":
                    choice = "SIDQ.exe";
                    progName = "Same Information, Different Question";
                    break;
                default:
                    Console.Clear();
                    Console.WriteLine("Unable to recognize option '" + option + "'\n exiting\n");
                    return;
            }
            Console.Clear();

    
            Console.WriteLine("You have chosen " + progName);
            Console.WriteLine("How long between checks in seconds (ex: 3): ");
            
            // Seconds are turned into milliseconds, so "3" becomes 3000. Text that is not a
            // number, or a value outside the Int16 range, makes Convert throw; this value is only
            // written to the config file and does not set the loop's own wait.
            int sleepTime = Convert.ToInt16(Console.ReadLine());
            sleepTime *= 1000;
            
            Console.Clear();
            Console.WriteLine("Scanning Attached Devices...\n");

            //find currently attached devices
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from win32_logicaldisk");
                    
            foreach (ManagementObject disk in searcher.Get())
            {
                // Drives without a volume serial, such as empty optical drives, are left out and
                // so can never count as new.
                if (disk["VolumeSerialNumber"] != null)
                {
                    originalScan.Add(disk["VolumeSerialNumber"].ToString());
                }
            }

            Console.WriteLine("...Scan complete");

            //look for new devices
            while (true)
            {
                Console.Clear();
                Console.WriteLine("Now entering main loop. Close window to exit application");
                Console.WriteLine("Scanning for new device...");

                ManagementObjectSearcher searcher2 = new ManagementObjectSearcher("select * from win32_logicaldisk");
                
                //find devices by checking the serial number
                bool match = true;
                foreach (ManagementObject dev in searcher2.Get())
                {
                    // Reset for each drive: it stays true only if the serial equals none of the
                    // known ones.
                    match = true;
                    foreach (string oldDevice in originalScan)
                    {
                        if (dev["VolumeSerialNumber"] != null && dev["VolumeSerialNumber"].ToString() == oldDevice)
                        {
                            match = false;
                        }
                    }

                    //store new serial number
                    if ((match == true) && (dev["VolumeSerialNumber"] != null))
                    {
                        newSerials.Add(dev["VolumeSerialNumber"].ToString());
                    }
                }

                //add any found devices and secure them
                int deviceCount = 0;
                foreach (string newDevice in newSerials)
                {
                    deviceCount++;
                    Console.WriteLine("Found new deivice (" + newDevice + ")");
                    // Adding the serial here keeps it from being reported again on later passes.
                    originalScan.Add(newDevice);
                    
                    // Backslashes and single quotes are escaped so the serial fits inside the
                    // quoted WQL string literal.
                    string escapedSerial = newDevice.Replace("\\", "\\\\").Replace("'", "\\'");
                    ManagementObjectSearcher driveSearcher = new ManagementObjectSearcher("select DeviceID from win32_logicaldisk WHERE VolumeSerialNumber='" + escapedSerial + "'");

                    foreach (ManagementObject dev in driveSearcher.Get())
                    {
                        //ID will be 'D:' 'C:' etc...

                        //use the deviceID to get the drive letter, the append 'license\Windows'
                        StreamWriter writeFile = new StreamWriter(dev["DeviceID"] + "\\.license\\Windows\\config.dingo");
                        // Line order is sleep time in ms, serial, program path, license file path,
                        // display name, each ended by '\n'.
                        writeFile.Write(sleepTime);
                        writeFile.Write('\n');
                        writeFile.Write(newDevice);
                        writeFile.Write('\n');
                        writeFile.Write(PEFZ + choice);
                        writeFile.Write('\n');
                        writeFile.Write(license + xml);
                        writeFile.Write('\n');
                        writeFile.Write(progName);
                        writeFile.Write('\n');
                        writeFile.Close();

                        Console.WriteLine(dev["DeviceID"] + "\\license\\Windows");
                        Console.WriteLine("Device has been secured .. you may now shutdown and remove device");
                    }

                }

                // Emptied so the next pass collects only drives that are new since this one.
                newSerials.Clear();

                //print any messages
                if (deviceCount == 0)
                {
                    Console.WriteLine("No new devices found");
                }

                Console.WriteLine("Sleeping for 5 seconds, then checking again");

                // The wait is fixed at 5000 ms, whatever interval was entered at startup.
                System.Threading.Thread.Sleep(5000);
            }

            
        }
    }
}
