/*
 * Stand-in for WMI (System.Management), which this Linux machine lacks. Only what
 * MonitorsController.GetCommandLine calls: it answers
 * "SELECT CommandLine FROM Win32_Process WHERE ProcessId = N" from /proc/N/cmdline, the arguments
 * joined by spaces, and gives no row for a process that is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var rows = new List<ManagementBaseObject>();
            var query = Regex.Match(queryString, @"^SELECT CommandLine FROM Win32_Process WHERE ProcessId = (\d+)$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new NotSupportedException(queryString);
            }

            try
            {
                var arguments = File.ReadAllText($"/proc/{query.Groups[1].Value}/cmdline").TrimEnd('\0').Split('\0');
                rows.Add(new ManagementBaseObject(new Dictionary<string, object> { ["CommandLine"] = string.Join(" ", arguments) }));
            }
            catch (IOException)
            {
                // the process is gone
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows)
        {
            this.rows = rows;
        }

        public IEnumerator GetEnumerator() => rows.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }
}
