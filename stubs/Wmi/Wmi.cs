// Stand-in for WMI (System.Management), whose Mono version throws NotImplementedException: only the members
// that NC_Net calls. It answers "SELECT * FROM <class>" in root\cimv2 from this machine, live, for
// Win32_ComputerSystem, Win32_Process and Win32_NetworkAdapterConfiguration; any other namespace, class or
// property throws ManagementException, as WMI does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementException : Exception
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementPath
	{
		public string Path;
		public ManagementPath(string path) { Path = path; }
	}

	public class ManagementScope
	{
		public ManagementPath Path;
		public ManagementScope(ManagementPath path) { Path = path; }
	}

	public class ObjectQuery
	{
		public string QueryString;
		public ObjectQuery(string query) { QueryString = query; }
	}

	public class WqlObjectQuery : ObjectQuery
	{
		public WqlObjectQuery(string query) : base(query) { }
	}

	public class PropertyData
	{
		public string Name;
		public object Value;
		public bool IsArray { get { return Value is Array; } }
		public PropertyData(string name, object value) { Name = name; Value = value; }
	}

	public class ManagementObject
	{
		public List<PropertyData> Properties = new List<PropertyData>();

		public ManagementObject(params object[] namesAndValues)
		{
			for (int i = 0; i < namesAndValues.Length; i += 2)
				Properties.Add(new PropertyData((string)namesAndValues[i], namesAndValues[i + 1]));
		}

		public object GetPropertyValue(string name)
		{
			PropertyData p = Properties.Find(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (p == null) throw new ManagementException("Not found");
			return p.Value;
		}
	}

	public class ManagementObjectSearcher
	{
		ManagementScope scope;
		ObjectQuery query;

		/// <summary>
		/// The options argument is ignored, whereas WMI applies the EnumerationOptions passed to
		/// it.
		/// </summary>
		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, object options)
		{
			this.scope = scope;
			this.query = query;
		}

		/// <summary>
		/// Returns a List, whereas WMI's Get returns a ManagementObjectCollection.
		/// </summary>
		public List<ManagementObject> Get()
		{
			if (!scope.Path.Path.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase))
				throw new ManagementException("Invalid namespace");
			// Only a bare SELECT * FROM query matches, so a property list or WHERE clause, both
			// valid WQL, throws "Invalid query" here.
			Match m = Regex.Match(query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
			switch (m.Success ? m.Groups[1].Value.ToLowerInvariant() : "")
			{
				case "win32_computersystem":
					return new List<ManagementObject> {
						new ManagementObject("Name", Environment.MachineName, "NumberOfProcessors", (uint)Environment.ProcessorCount) };
				case "win32_process":
					return Process.GetProcesses().Select(p => new ManagementObject("Name", p.ProcessName, "ProcessId", (uint)p.Id)).ToList();
				case "win32_networkadapterconfiguration":
					return NetworkInterface.GetAllNetworkInterfaces().Select(n => new ManagementObject("Description", n.Description,
						"IPAddress", n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToArray())).ToList();
			}
			throw new ManagementException(m.Success ? "Invalid class" : "Invalid query");
		}
	}
}
