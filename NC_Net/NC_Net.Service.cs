/*
 * Runs as a service that answers monitoring requests over TCP and sends passive check results to
 * an nsca server. OnStart loads startup.cfg into the public fields by name and resolves folders
 * against the install directory. It then starts a listener thread, a CPU sampling thread and, when
 * hostcheck_alwayson is set, a passive host thread. The listener serves one connection at a time:
 * answer reads one request, checks its password field and passes the fields to myconnect, which
 * dispatches on the command name. run_service_checks runs each passive_check script, keeps one
 * result per service in service_data and sends the stored results with Nsca_send.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NC_Net
{
	public partial class NC_Net
	{
		public static EventLog myLog;
		/// <summary>
		/// Holds the thread answering the current connection; listen replaces it for each new
		/// connection.
		/// </summary>
		public static Thread th;

		public bool error_value_on = false;
		public bool verbose_logging = false;
		public bool testrun = false;
		/// <summary>
		/// Relative to the install folder until OnStart makes it absolute with a trailing
		/// separator; run_service_checks prefixes script names with it.
		/// </summary>
		public string commandpath = "commands/";
		public RegexOptions rxo = RegexOptions.None;
		public string regex_options = "";
		/// <summary>
		/// The defaults here hold unless startup.cfg sets a field of the same name. The password is
		/// compared with the first '&amp;' field of every request, and script_timeout is in
		/// seconds.
		/// </summary>
		public int port = 1248;
		public string password = "None";
		public int script_timeout = 30;

		public bool hostcheck_alwayson = false;
		public int hostcheck_interval = 5;
		public int hostcheck_interval_div = 1;
		public bool hostcheck = false;
		public string hostcheck_ip = "";
		public int hostcheck_port = 5667;
		/// <summary>
		/// Set from startup.cfg as a plain integer through Convert.ChangeType, like every other
		/// field.
		/// </summary>
		public int hostcheck_enc = Nsca_send.ENCRYPT_XOR;
		public int hostcheck_timeout = 10;
		public string hostcheck_hostid = "";
		/// <summary>
		/// The X fields configure a second host-check route; hostcheck_appX names the folder of its
		/// sending program and is resolved against the install folder in OnStart.
		/// </summary>
		public bool hostcheckX = false;
		public string hostcheck_ipX = "";
		public int hostcheck_portX = 5667;
		public int hostcheck_timeoutX = 10;
		public string hostcheck_hostidX = "";
		public string hostcheck_appX = "send_nsca/";

		/// <summary>
		/// Filled only from passive_check lines, one entry per line in file order, with duplicates
		/// kept.
		/// </summary>
		private ArrayList passive_checks = new ArrayList();
		private service_check_data service_data = new service_check_data();
		/// <summary>
		/// Fed every 5 seconds by sample_cpu and read by the "2" command.
		/// </summary>
		private Cpustack cpu = new Cpustack();
		private TcpListener listener;
		private Thread cpu_thread;
		private Thread host_thread;

		static void Main()
		{
			ServiceBase.Run(new NC_Net());
		}

		public NC_Net()
		{
			ServiceName = "NC_Net";
		}

		protected override void OnStart(string[] args)
		{
			myLog = new EventLog("Application", ".", "NC_Net");
			string dir = Path.GetDirectoryName(typeof(NC_Net).Assembly.Location);
			// Settings load first because they may replace port, commandpath, hostcheck_appX and
			// the host IDs used below.
			read_settings(Path.Combine(dir, "startup.cfg"));
			// Path.Combine returns its second argument when that is already absolute, so an
			// absolute commandpath setting is kept.
			commandpath = Path.Combine(dir, commandpath);
			// The separator is needed because run_service_checks joins folder and script name by
			// plain concatenation.
			if (!commandpath.EndsWith("/") && !commandpath.EndsWith("\\")) commandpath += Path.DirectorySeparatorChar;
			hostcheck_appX = Path.Combine(dir, hostcheck_appX);
			Directory.CreateDirectory(commandpath);
			getregexoptions(regex_options);
			// An empty host ID falls back to get_passivename's result.
			if (hostcheck_hostid.Length == 0) hostcheck_hostid = get_passivename();
			if (hostcheck_hostidX.Length == 0) hostcheck_hostidX = get_passivename();

			// Binds all interfaces; Start throws if the port is taken, failing the start before
			// any thread runs.
			listener = new TcpListener(IPAddress.Any, port);
			listener.Start();
			start_thread(listen);
			cpu_thread = start_thread(sample_cpu);
			if (hostcheck_alwayson) host_thread = start_thread(run_passive_host);
			printlog("NC_Net started, listening on port " + port, EventLogEntryType.Information, 10001);
		}

		/// <summary>
		/// Stopping the listener makes the blocked AcceptTcpClient throw, which ends listen through
		/// its catch; the CPU thread ends quietly on its interrupt.
		/// </summary>
		protected override void OnStop()
		{
			hostcheck_alwayson = false;
			if (host_thread != null) host_thread.Interrupt();
			cpu_thread.Interrupt();
			listener.Stop();
			printlog("NC_Net stopped", EventLogEntryType.Information, 10002);
		}

		/// <summary>
		/// Background threads do not keep the process alive once the service ends.
		/// </summary>
		private Thread start_thread(ThreadStart proc)
		{
			Thread t = new Thread(proc);
			t.IsBackground = true;
			t.Start();
			return t;
		}

		/// <summary>
		/// Each "key = value" line sets the public field of that name, converted to the field's
		/// type, so a later line for the same key overrides an earlier one.
		/// </summary>
		private void read_settings(string file)
		{
			foreach (string line in File.ReadAllLines(file))
			{
				int eq = line.IndexOf('=');
				// Lines without '=' and '#' comments are skipped; only the first '=' splits, so a
				// value may itself contain '='.
				if (line.TrimStart().StartsWith("#") || eq < 0) continue;
				string key = line.Substring(0, eq).Trim();
				string val = line.Substring(eq + 1).Trim();
				try
				{
					if (key == "passive_check")
					{
						passive_checks.Add(val);
						continue;
					}
					// These timeouts are given in seconds and stored in milliseconds, e.g.
					// socket_timeout = 10 becomes 10000 for the socket timeouts in answer.
					if (key == "client_timeout" || key == "socket_timeout") val = (Convert.ToInt32(val) * 1000).ToString();
					// An unknown key yields a null FieldInfo and a bad value fails conversion;
					// both throw into the catch, which logs the line and moves on to the next.
					FieldInfo fi = typeof(NC_Net).GetField(key);
					fi.SetValue(this, Convert.ChangeType(val, fi.FieldType));
				}
				catch (Exception e)
				{
					printlog("Setting not understood in startup.cfg: " + line + "\n" + e.Message.Trim(), EventLogEntryType.Warning, 10003);
				}
			}
		}

		/// <summary>
		/// The loop joins each answer thread before accepting again, so requests are served
		/// strictly one after another. Any exception, including the one listener.Stop causes, ends
		/// the loop and is logged.
		/// </summary>
		private void listen()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					socketcount++;
					start_thread(new Timeoutsocket(socketcount).ThreadProc);
					th = start_thread(delegate() { answer(client); });
					th.Join();
					// Closing after the answer gives the client the end of stream it reads to.
					client.Close();
				}
			}
			catch (Exception e)
			{
				printlog("Listener stopped:-" + e.Message.Trim(), EventLogEntryType.Information, 10004);
			}
		}

		/// <summary>
		/// Treats a single read of at most 8192 bytes as the whole request, with send and receive
		/// timeouts in milliseconds from socket_timeout.
		/// </summary>
		private void answer(TcpClient client)
		{
			try
			{
				client.SendTimeout = socket_timeout;
				client.ReceiveTimeout = socket_timeout;
				NetworkStream ns = client.GetStream();
				byte[] buff = new byte[8192];
				int n = ns.Read(buff, 0, buff.Length);
				string[] request = parse_command2(Encoding.ASCII.GetString(buff, 0, n));
				// Field 0 is the password; on a mismatch no command runs. E.g. "None&COMMAND_ENUM"
				// parses to ["None", "COMMAND_ENUM"] and reaches myconnect.
				byte[] reply = Encoding.ASCII.GetBytes(request[0] == password ? myconnect(request) : "ERROR: wrong password");
				ns.Write(reply, 0, reply.Length);
			}
			catch (Exception e)
			{
				printlog("Exception -Error while answering a client:-" + e.Message.Trim(), EventLogEntryType.Error, 10005);
			}
		}

		public string[] parse_command2(string input)
		{
			// Trimming drops the trailing newline before the split; empty fields between '&' are
			// kept.
			return input.Trim().Split('&');
		}

		/// <summary>
		/// Command names match case-insensitively. A request with too few fields throws inside a
		/// case and is caught here, logged with the full request and answered "ERROR: " plus the
		/// message.
		/// </summary>
		public string myconnect(string[] args)
		{
			try
			{
				switch (args[1].ToUpper())
				{
					// With one sample every 5 seconds there are 12 per minute, so field 2 counts
					// minutes: "None&2&1" averages the newest 12 samples.
					case "2": return cpu.ave(Convert.ToInt32(args[2]) * 12).ToString();
					case "WMICAT": return wmicat_new(0, args[2]);
					case "EVENTLOG": return eventlog_new(args[2]);
					case "RUNCOMMAND": return run_cmd_file(args[2]);
					case "COMMAND_ENUM": return command_file_enum();
					case "COPYCOMMANDFILE": return command_file_copy(args[2], args[3]);
					case "DELCOMMANDFILE": return command_file_del(args[2]);
					case "PRINTCOMMANDFILE": return command_file_print(args[2]);
				}
				return "ERROR: unknown command " + args[1];
			}
			catch (Exception e)
			{
				printlog("Exception -Error during request:-" + e.Message.Trim() + "\n" + String.Join("&", args),
					EventLogEntryType.Error, 10006);
				return "ERROR: " + e.Message.Trim();
			}
		}

		/// <summary>
		/// The first NextValue only primes the counter, whose first reading carries no rate. The
		/// interrupt from OnStop ends the loop without logging; any other failure is logged.
		/// </summary>
		private void sample_cpu()
		{
			try
			{
				PerformanceCounter pc = new PerformanceCounter("Processor", "% Processor Time", "_Total");
				pc.NextValue();
				while (true)
				{
					Thread.Sleep(5000);
					cpu.push(pc.NextValue());
				}
			}
			catch (ThreadInterruptedException) {}
			catch (Exception e)
			{
				printlog("Exception -CPU sampling stopped:-" + e.Message.Trim(), EventLogEntryType.Error, 10007);
			}
		}

		public string splitarrayob(Array values)
		{
			string[] items = new string[values.Length];
			for (int i = 0; i < items.Length; i++) items[i] = Convert.ToString(values.GetValue(i));
			return String.Join(",", items);
		}

		/// <summary>
		/// args[2] names the namespace under root, args[4] the class and args[3] the property. The
		/// value comes from the first object returned; no objects gives an error reply.
		/// </summary>
		public string ck_wmi3(string[] args)
		{
			try
			{
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(
					new ManagementScope(new ManagementPath(@"root\" + args[2])),
					new WqlObjectQuery("SELECT * FROM " + args[4]),
					null);
				foreach (ManagementObject obj in searcher.Get())
				{
					return obj.GetPropertyValue(args[3]).ToString();
				}
				return "ERROR: no " + args[4] + " found";
			}
			catch (Exception e)
			{
				printlog("Exception -Error during ck_wmi3. :\n" + e.Message.Trim() + "\n" + String.Join(",", args),
					EventLogEntryType.Error, 29005);
				return "ERROR: " + e.Message.Trim();
			}
		}

		private void run_service_checks()
		{
			foreach (string line in passive_checks)
			{
				// Splits into at most three parts, service description, script name and arguments,
				// so arguments keep their commas, e.g. "Sleep,test_timeout.exe,1".
				string[] split = line.Split(new char[] {','}, 3);
				string output;
				int code;
				try
				{
					Process p = new Process();
					p.StartInfo.FileName = commandpath + split[1].Trim();
					p.StartInfo.Arguments = split.Length > 2 ? split[2] : "";
					p.StartInfo.WorkingDirectory = commandpath;
					p.StartInfo.UseShellExecute = false;
					p.StartInfo.RedirectStandardOutput = true;
					p.Start();
					// Output is read while the script runs, so a script that fills its pipe is not
					// left waiting for a reader while this waits for it to exit.
					Task<string> read = p.StandardOutput.ReadToEndAsync();
					// Waits script_timeout seconds for the exit, then up to 1 second for the
					// output. If either wait fails, the script is killed and reported as state 3,
					// e.g. "test-timeout.exe timed out after 2 seconds".
					if (p.WaitForExit(script_timeout * 1000) && read.Wait(1000))
					{
						output = read.Result.Trim();
						code = p.ExitCode;
					}
					else
					{
						p.Kill();
						output = split[1].Trim() + " timed out after " + script_timeout + " seconds";
						code = 3;
					}
					p.Close();
				}
				catch (Exception e)
				{
					// A start failure, such as a missing script, is also reported as state 3 with
					// the whole config line.
					output = "ERROR: " + line + ": " + e.Message.Trim();
					code = 3;
				}
				// Results are keyed by service description, so a newer result replaces the older
				// one, as RuleTests shows.
				service_data.add_check(new Check_output(hostcheck_hostid, split[0].Trim(), output, code));
			}
			foreach (Check_output co in service_data.get_all_service_checks())
			{
				bool good;
				// Each check goes out on its own Nsca_send connection; good comes back false when
				// the check was not delivered.
				new Nsca_send(hostcheck_ip, hostcheck_port, hostcheck_enc, hostcheck_timeout, new ArrayList(new object[] {co}), out good);
				if (!good) printlog("Passive service check not sent: " + co.svc_description, EventLogEntryType.Warning, 18006);
			}
		}
	}
}
