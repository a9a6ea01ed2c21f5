using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;

namespace Dorveren.Cloud.Printing.Utils
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The direct children of the process, as WMI reports them; children that end while they
        /// are looked up are left out.
        /// </summary>
        public static List<Process> GetChildProcesses(this Process process)
        {
            List<Process> children = new List<Process>();
            string query = "SELECT ProcessId FROM Win32_Process WHERE ParentProcessId=" + process.Id;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject child in searcher.Get())
                {
                    try
                    {
                        children.Add(Process.GetProcessById(Convert.ToInt32(child["ProcessId"])));
                    }
                    catch (ArgumentException)
                    {
                        // the child has exited in the meantime
                    }
                }
            }
            return children;
        }
    }
}
