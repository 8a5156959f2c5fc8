/*
 * Stand-in for the part of WMI (System.Management) that Controller.ProbeSession uses; Mono does not
 * implement WMI. Built into TellaVik.exe off Windows instead of the framework's assembly, it
 * answers "SELECT <properties> FROM Win32_Process [WHERE Name='<name>']" from this machine's
 * process table (/proc): Name is the process name as the system gives it, CommandLine the
 * arguments joined by spaces (null where there are none), SessionId what
 * System.Diagnostics.Process gives. A query it cannot answer throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    sealed class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+Win32_Process(\s+WHERE\s+Name\s*=\s*'(?<name>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);
        private static readonly Regex Known = new Regex("^(Name|CommandLine|SessionId)$", RegexOptions.IgnoreCase);

        private readonly string name;

        public ManagementObjectSearcher(string queryString)
        {
            Match match = Query.Match(queryString);
            if (!match.Success)
            {
                throw new NotSupportedException("Query not answered by this stand-in: " + queryString);
            }
            string properties = match.Groups["properties"].Value.Trim();
            foreach (string property in properties.Split(','))
            {
                if (properties != "*" && !Known.IsMatch(property.Trim()))
                {
                    throw new NotSupportedException("Property not answered by this stand-in: " + property);
                }
            }
            name = match.Groups["name"].Success ? match.Groups["name"].Value : null;
        }

        /// <summary>
        /// Reads the process table once; a process that ends while it is read is skipped.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            List<ManagementBaseObject> results = new List<ManagementBaseObject>();
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(directory), out pid))
                {
                    continue;
                }
                try
                {
                    string comm = File.ReadAllText(Path.Combine(directory, "comm")).TrimEnd('\n');
                    if (name != null && !string.Equals(comm, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string arguments = File.ReadAllText(Path.Combine(directory, "cmdline")).TrimEnd('\0');
                    Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    values["Name"] = comm;
                    values["CommandLine"] = arguments.Length == 0 ? null : arguments.Replace('\0', ' ');
                    values["SessionId"] = Process.GetProcessById(pid).SessionId;
                    results.Add(new ManagementBaseObject(values));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
            return new ManagementObjectCollection(results);
        }

        public void Dispose()
        {
        }
    }

    sealed class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> results;

        public ManagementObjectCollection(List<ManagementBaseObject> found)
        {
            results = found;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> values;

        public ManagementBaseObject(Dictionary<string, object> properties)
        {
            values = properties;
        }

        public object this[string propertyName]
        {
            get { return values[propertyName]; }
        }

        public void Dispose()
        {
        }
    }
}
