/*
 * Finds the drive letters of USB storage disks under a USB hub whose device ID matches the first
 * command-line argument. Each letter is printed as the raw argument, a bar and the drive name, and
 * the same line is appended to a named file beside the executable. Main splits the ID into a
 * VID/PID part and an optional serial and builds a WMI hub query. FindPath runs that query and
 * fills the shared static lists with USBSTOR device IDs. GetDriveLetter runs only when FindPath
 * gathered at least one ID, and maps each ID through disk drives and partitions to logical disks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.IO;
namespace GetDriveLetter
{
    class Program
    {
        public static string Entity;
        public static string SelectString;
        public static string args0;
        public static string owndir;
        public static string VidPid;
        public static string FileName;
        public static string Serial;
        /// <summary>
        /// Holds the device IDs of everything associated with each matched hub's controllers, in
        /// the order WMI returns them, so the same ID can appear more than once.
        /// </summary>
        static List<string> USBobjects = new List<string>();
        /// <summary>
        /// Holds the USBSTOR device IDs taken from the hub's entry onward, each kept once.
        /// </summary>
        static List<string> Secondentity = new List<string>();
        static void Main(string[] args)
        {
            if (args.Length < 2) { return; }
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            owndir = "";
            int slash = assemblyPath.LastIndexOf(Path.DirectorySeparatorChar);
            if (slash > -1) { owndir = assemblyPath.Substring(0, slash); }

            FileName = args[1];
            VidPid = args[0];
            args0 = args[0];
            Serial = "";
            // Text before "vid_" is dropped only when "vid_" is found past the start. For example,
            // "USB\VID_1234&PID_5678\ABC123" becomes "VID_1234&PID_5678\ABC123", and the backslash
            // split below then gives Serial "ABC123" and VidPid "VID_1234&PID_5678".
            int lidpid = VidPid.ToLower().IndexOf("vid_");
            if (lidpid > 0) { VidPid = VidPid.Substring(lidpid); }
            int posslash = VidPid.ToLower().IndexOf("\\");
            if (posslash > 0)
            {
                Serial = VidPid.Substring(posslash + 1);
                VidPid = VidPid.Substring(0, posslash);
            }
            // Backslashes and single quotes are escaped so the ID can sit inside the quoted WQL
            // LIKE pattern.
            string escapedVidPid = VidPid.Replace("\\", "\\\\").Replace("'", "\\'");
            SelectString = "select * from Win32_USBHub Where DeviceID Like '%" + escapedVidPid + "%'";
            
            FindPath();
            if (USBobjects.Count > 0) { GetDriveLetter(); }

        }

        public static void FindPath()
        {
            try
            {
                ManagementObjectSearcher searcher1 = new ManagementObjectSearcher(SelectString);

                foreach (ManagementObject queryObj in searcher1.Get())
                {

                    // When several hubs match, Entity ends up holding the last hub's ID.
                    Entity = queryObj["DeviceID"].ToString();
                    foreach (ManagementObject queryObj2 in queryObj.GetRelated("Win32_USBController"))
                    {

                        foreach (ManagementObject theObj in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_USBController.DeviceID='" + queryObj2["PNPDeviceID"].ToString() + "'}").Get())
                        {

                            // ManagementObject.ToString gives the object's path, so only
                            // associated objects whose path is keyed by DeviceID are kept.
                            if (theObj.ToString().Contains("DeviceID"))
                            {
                                USBobjects.Add(theObj["DeviceID"].ToString());
                            }
                        }
                    }
                }
                if (USBobjects.Count == 0) { return; }
                // Scanning starts at the hub's own entry, so only USBSTOR IDs listed after it are
                // kept for the drive lookup.
                int position = USBobjects.IndexOf(Entity);
                for (int i = position; i < USBobjects.Count; i++)
                {

                    if (USBobjects[i].Contains("USBSTOR") && !(Secondentity.Contains(USBobjects[i])))
                    { Secondentity.Add(USBobjects[i]); } 
                
                }
            }

            catch (Exception e)
            {
                // A failure while collecting devices is reported, not taken for a missing device.
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }


        }


        public static void GetDriveLetter()
        {
            string line = "";
            for (int i =0; i < Secondentity.Count ; i++) { 
                    // Every disk drive is queried again for each USBSTOR ID and matched by its
                    // exact PNP device ID.
                    ManagementObjectSearcher moSearch = new ManagementObjectSearcher("select * from Win32_DiskDrive");

                foreach (ManagementObject oReturn in moSearch.Get())
                {
                    if (oReturn["PNPDeviceID"].ToString() == Secondentity[i])
                    {

                        foreach (ManagementObject mo in oReturn.GetRelated("Win32_DiskPartition"))
                        {

                            foreach (ManagementObject mo1 in mo.GetRelated("Win32_LogicalDisk"))
                            {
                                // With a serial given, only disks whose PNP device ID contains it,
                                // case-insensitively, print and append a line.
                                if (Serial.Length > 0)
                                {
                                    if (Secondentity[i].ToLower().Contains(Serial.ToLower()))
                                    {
                                        // The line keeps the whole first argument, not the trimmed
                                        // VID/PID, before the logical disk name.
                                        line = args0 + "|"+ mo1["Name"].ToString();
                                    }
                                    else { continue; }
                                }
                                else { line = args0 + "|" + mo1["Name"].ToString(); }

                                Console.WriteLine(line);
                                // Each line is appended to the file in the executable's directory,
                                // which is opened and closed for every line.
                                StreamWriter txt = new StreamWriter(owndir + Path.DirectorySeparatorChar + FileName, true);
                                txt.WriteLine(line);
                                txt.Close();
                                
                            }
                        }
                    }

                }

            }
        }


    }
}
