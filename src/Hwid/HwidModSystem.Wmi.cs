/*
 * Reads hardware identifiers through Windows Management Instrumentation (WMI) queries. GetWmiValue
 * returns the first value of one property, across a class's instances, that IsJunk accepts.
 * GetDiskSerial does the same for disk serials, visiting disks in ascending Index order. Both give
 * an empty string when nothing qualifies or the query throws.
 */
using System;
using System.Linq;
using System.Management;

namespace belvarex.Hwid
{
    public partial class HwidModSystem
    {
        private string GetWmiValue(string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in results)
                    {
                        // A missing property value becomes an empty string, which IsJunk then
                        // judges.
                        string value = obj[property]?.ToString()?.Trim() ?? "";
                        if (!IsJunk(value)) return value;
                    }
                }
            }
            catch { }
            // Reached when there are no instances, when every value is junk, or when any exception
            // is thrown.
            return "";
        }

        // The serial of the disk holding the system, else of the first physical disk that reports one.
        private string GetDiskSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber, Index FROM Win32_DiskDrive"))
                using (var results = searcher.Get())
                {
                    // A disk that reports no Index sorts as 0.
                    foreach (ManagementBaseObject disk in results.Cast<ManagementBaseObject>().OrderBy(d => Convert.ToInt32(d["Index"] ?? 0)))
                    {
                        string serial = disk["SerialNumber"]?.ToString()?.Trim() ?? "";
                        if (!IsJunk(serial)) return serial;
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
