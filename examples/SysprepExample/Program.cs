/*
 * Writes an unattend file with a fixed set of lab settings, then reads it back with a new
 * SysprepXML and prints what was read. The printed values show what survived the save and load.
 * The exit code is 2 for a wrong argument count, 1 when the file does not load, and 0 otherwise.
 */
using System;
using System.Linq;
using CALVENIX.Sysprep;

namespace SysprepExample
{
    /// <summary>
    /// Makes an unattend.xml at the path given on the command line, loads it back and prints it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SysprepExample.exe <path of the unattend.xml to write>");
                return 2;
            }

            SysprepXML sysprep = new SysprepXML();
            sysprep.ComputerName = "LAB-PC-01";
            sysprep.RegisteredOwner = "Lab Owner";
            sysprep.JoinWorkgroup = true;
            sysprep.WorkgroupName = "LAB";
            // TimeZone takes the display name, found by the zone's standard name. First throws
            // when no line of the table has that standard name.
            sysprep.TimeZone = SysprepBase.XMLTimeZones.First(zone => zone.Std == "W. Europe Standard Time").Display;
            sysprep.AutoLogon = true;
            sysprep.AutoLogonUserName = "Administrator";
            sysprep.Save(args[0]);

            // A new instance is used, so every value printed below comes from the file and not
            // from the object that wrote it.
            SysprepXML loaded = new SysprepXML();
            if (!loaded.Load(args[0]))
            {
                Console.Error.WriteLine("Not an unattend file: " + args[0]);
                return 1;
            }
            Console.WriteLine("Saved and loaded " + args[0]);
            Console.WriteLine("Computer name:  " + loaded.ComputerName);
            Console.WriteLine("Owner:          " + loaded.RegisteredOwner);
            Console.WriteLine("Workgroup:      " + loaded.WorkgroupName);
            Console.WriteLine("Time zone:      " + loaded.TimeZone);
            Console.WriteLine("Auto logon:     " + loaded.AutoLogon + " (" + loaded.AutoLogonUserName + ")");
            // Architecture is not set above, so this shows what Load read for it.
            Console.WriteLine("Architecture:   " + loaded.Architecture);
            return 0;
        }
    }
}
