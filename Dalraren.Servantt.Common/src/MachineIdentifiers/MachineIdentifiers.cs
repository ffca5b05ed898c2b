/*
 * Reads machine identifiers from six sources, each in a class derived from MachineIdentifierBase.
 * The sources are processor IDs and the first baseboard serial through WMI, network adapter
 * physical addresses, disk serial numbers, the Windows MachineGuid registry value and the machine
 * name. The base class calls GetIdentifierHash on the first read of IdentifierHashs and keeps that
 * list for later reads on the same instance. Values are stored as read, without hashing. The WMI
 * readers catch failures per entry or around the whole query and return what they collected, which
 * may be an empty list.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Dalraren.Servantt.Common.MachineIdentifiers
{
    public class CPUIdentifier : MachineIdentifierBase
    {
        protected override List<string> GetIdentifierHash()
        {
            List<string> result = new List<string>();

            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    try
                    {
                        // An instance whose ProcessorId is null throws on ToString; the catch
                        // skips it and the loop goes on.
                        result.Add(mo.Properties["ProcessorId"].Value.ToString());
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {

            }
            return result;
        }
    }
    public abstract class MachineIdentifierBase
    {
        private List<string> _IdentifierHash;

        public virtual List<string> IdentifierHashs
        {
            get 
            {
                if(_IdentifierHash == null)
                {
                    _IdentifierHash = GetIdentifierHash();
                }
    
                return _IdentifierHash; 
            }
        }
        protected abstract List<string> GetIdentifierHash();
    }
    public class MachineNameIdentifier : MachineIdentifierBase
    {
        protected override List<string> GetIdentifierHash()
        {
            return new List<string>() { Environment.MachineName };
 
        }
    }
    public class MotherBoardIdentifier : MachineIdentifierBase
    {
        protected override List<string> GetIdentifierHash()
        {

            List<string> result = new List<string>();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_BaseBoard");
                var enumerator = mc.GetInstances().GetEnumerator();
                // Only the first baseboard instance is read; any failure reading it, such as a
                // missing serial, leaves the list empty.
                enumerator.MoveNext();
                result.Add(enumerator.Current.Properties["SerialNumber"].Value.ToString());
            }
            catch
            {

            }
            return result;
        }
    }
    public class NetworkAdapterIdentifier : MachineIdentifierBase
    {
        protected override List<string> GetIdentifierHash()
        {
            List<string> result = new List<string>();
            // This call is outside any try block, so its exceptions reach the caller. Every
            // interface is listed, loopback and virtual ones included, each as its address in hex
            // digits without separators.
            var nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var n in nics)
            {
                try
                {
                    var ma = n.GetPhysicalAddress();
                    result.Add(ma.ToString());
                }
                catch
                {
                }
            }

            return result;
        }
    }
    public class VolumeInfoIdentifier : MachineIdentifierBase
    {
        protected override List<string> GetIdentifierHash()
        {
            List<string> result = new List<string>();
            ManagementObjectSearcher searcher;

            var os = Environment.OSVersion;
            // NT versions 6 and later query Win32_DiskDrive; older NT and other platforms query
            // Win32_PhysicalMedia.
            if (os.Platform == PlatformID.Win32NT)
            {
                if (os.Version.Major >= 6)
                {
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                }
                else
                {
                    searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                }
            }
            else
            {
                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
            }

            // Both the searcher and the result collection are disposed after the loop; errors from
            // the query itself are not caught here.
            using (searcher)
            using (ManagementObjectCollection disks = searcher.Get())
            foreach (ManagementObject wmi_HD in disks)
            {
                try
                {
                    if (wmi_HD["SerialNumber"] != null)
                    {
                        // Trimming matters since Match compares exactly: a serial with surrounding
                        // spaces would not equal the same serial without them.
                        result.Add(wmi_HD["SerialNumber"].ToString().Trim());
                    }
                }
                catch
                {

                }
            }

            return result;
        }
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation")]
        private static extern long GetVolumeInformation(string PathName, StringBuilder VolumeNameBuffer, UInt32 VolumeNameSize, ref UInt32 VolumeSerialNumber, ref UInt32 MaximumComponentLength, ref UInt32 FileSystemFlags, StringBuilder FileSystemNameBuffer, UInt32 FileSystemNameSize);
    }
    public class WindowsIdentifier : MachineIdentifierBase
    {
        protected override List<string> GetIdentifierHash()
        {
            // If the key or value is missing, guid keeps Guid.Empty; a value that is not a valid
            // GUID makes the constructor throw, and nothing here catches it.
            Guid guid = Guid.Empty;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (key != null && key.GetValue("MachineGuid") != null)
                    guid = new Guid(key.GetValue("MachineGuid").ToString());
            }
            return new List<string>() { guid.ToString() };
        }
    }

}
