// Runs NC_Net.exe from this test's bin folder as its users do: under mono-service, in a folder of its own with
// the five check scripts in its command folder, its event log in log/, and the given startup.cfg lines last.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
	public class Service : IDisposable
	{
		/// <summary>
		/// The build output folder, holding NC_Net.exe, its dependencies, send_nsca, the scripts
		/// and the shipped startup.cfg.
		/// </summary>
		public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string[] Scripts = { "testOK.exe", "testwarning.exe", "test_critical.exe", "test_timeout.exe", "test-timeout.exe" };
		/// <summary>
		/// A fresh folder per instance lets services run side by side without sharing files or
		/// logs.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "ncnet-" + Guid.NewGuid().ToString("N"));
		public readonly int Port = FreePort();

		public Service(params string[] settings)
		{
			Directory.CreateDirectory(Path.Combine(Dir, "commands"));
			Directory.CreateDirectory(Path.Combine(Dir, "send_nsca"));
			// The layout matches the defaults: scripts go into commands/ and send_nsca into
			// send_nsca/, the folders that commandpath and hostcheck_appX name.
			foreach (string f in new[] { "NC_Net.exe", "Wmi.dll", "send_nsca/send_nsca.exe", "send_nsca/send_nsca.cfg" })
				File.Copy(Path.Combine(Bin, f), Path.Combine(Dir, f));
			foreach (string f in Scripts)
				File.Copy(Path.Combine(Bin, f), Path.Combine(Dir, "commands", f));
			// Shipped lines come first, then the port, then the test's settings; read_settings
			// applies them in order, so the last value of a key wins.
			File.WriteAllLines(Path.Combine(Dir, "startup.cfg"),
				File.ReadAllLines(Path.Combine(Bin, "startup.cfg")).Concat(new[] { "port=" + Port }).Concat(settings));
			// The lock file is what Stop reads to find and kill the service; -d sets its working
			// folder.
			Run("mono-service", "-l:" + Path.Combine(Dir, "lock") + " -d:" + Dir + " NC_Net.exe");
			// A successful connect shows OnStart has started the listener; up to 30 seconds are
			// allowed.
			if (!WaitFor(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch { return false; } }, 30))
				throw new Exception("NC_Net did not start listening");
		}

		public string Send(string request)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", Port))
			{
				byte[] b = Encoding.ASCII.GetBytes(request);
				client.GetStream().Write(b, 0, b.Length);
				// ReadToEnd returns when the service closes the connection after answering.
				return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
			}
		}

		public string Log
		{
			get
			{
				string dir = Path.Combine(Dir, "log", "Application");
				// Mono's local event store keeps entries as files in the Application folder; their
				// text is concatenated so tests can search it.
				return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText)) : "";
			}
		}

		public void Dispose()
		{
			Stop();
			try { Directory.Delete(Dir, true); } catch { }
		}

		public void Stop()
		{
			string lockfile = Path.Combine(Dir, "lock");
			// The wait below expects the lock file to disappear once the service process has
			// exited.
			if (File.Exists(lockfile)) Run("kill", File.ReadAllText(lockfile).Trim());
			WaitFor(() => !File.Exists(lockfile), 10);
		}

		public void Run(string file, string args)
		{
			ProcessStartInfo si = new ProcessStartInfo(file, args) { UseShellExecute = false };
			// Points Mono's event log at this instance's log folder, so the service writes there
			// and Log reads it back.
			si.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Dir, "log");
			Process.Start(si).WaitForExit();
		}

		public static bool WaitFor(Func<bool> done, int seconds)
		{
			// Polls every 200 ms; returns true as soon as done holds, and false once the deadline
			// has passed.
			for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
				if (DateTime.Now > end) return false;
			return true;
		}

		public static int FreePort()
		{
			// Port 0 lets the system choose a free port, which is released before returning so the
			// service can bind it.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}
	}
}
