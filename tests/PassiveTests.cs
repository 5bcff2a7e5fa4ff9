/*
 * Tests passive checks end to end. A class fixture starts a local nsca daemon that writes every
 * result it receives to a plain command file. Each test starts NC_Net with settings aimed at that
 * daemon and polls the file for the expected lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
	// Debian's nsca on 127.0.0.1 with a config of its own; its command file is a plain file that the tests read.
	public class Nsca : IDisposable
	{
		/// <summary>
		/// Each fixture gets its own temp folder, so config, pid file and command file are never
		/// shared.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "nsca-" + Guid.NewGuid().ToString("N"));
		public readonly int Port = Service.FreePort();

		public Nsca()
		{
			Directory.CreateDirectory(Dir);
			// The empty command file lets Received be read before anything has arrived.
			File.WriteAllText(Path.Combine(Dir, "cmd"), "");
			File.WriteAllLines(Path.Combine(Dir, "nsca.cfg"), new[] { "pid_file=" + Dir + "/pid", "server_address=127.0.0.1",
				"server_port=" + Port, "command_file=" + Dir + "/cmd", "append_to_file=1", "decryption_method=1" });
			// With --daemon the command returns once the daemon has forked; the pid file appearing
			// marks it ready.
			Process.Start("nsca", "-c " + Dir + "/nsca.cfg --daemon").WaitForExit();
			Service.WaitFor(() => File.Exists(Dir + "/pid"), 10);
		}

		public string Received { get { return File.ReadAllText(Dir + "/cmd"); } }

		public void Dispose()
		{
			// The daemon is killed by its pid before its folder is removed.
			Process.Start("kill", File.ReadAllText(Dir + "/pid").Trim()).WaitForExit();
			Directory.Delete(Dir, true);
		}
	}

	public class PassiveTests : IClassFixture<Nsca>
	{
		readonly Nsca nsca;

		public PassiveTests(Nsca server)
		{
			nsca = server;
		}

		/// <summary>
		/// The caller's settings come after the common ones, and all come after the shipped
		/// startup.cfg. Since later lines win in read_settings, a test can override anything, while
		/// both senders always target the fixture's port.
		/// </summary>
		Service Passive(params string[] settings)
		{
			string[] common = { "hostcheck_alwayson=true", "hostcheck_interval=1", "hostcheck_interval_div=30",
				"hostcheck_port=" + nsca.Port, "hostcheck_portX=" + nsca.Port };
			return new Service(common.Concat(settings).ToArray());
		}

		[Fact]
		public void HostCheckArrivesFromNscaSendAndFromSendNscaExe()
		{
			using (Service nc = Passive("hostcheck=true", "hostcheckX=true", "hostcheck_hostidX=external1"))
			{
				// The main route's host ID is left empty, so the test expects the machine name;
				// the external route uses the hostcheck_hostidX given.
				Assert.True(Service.WaitFor(() => nsca.Received.Contains("PROCESS_HOST_CHECK_RESULT;" + Environment.MachineName + ";0;Host OK")
					&& nsca.Received.Contains("PROCESS_HOST_CHECK_RESULT;external1;0;Host OK"), 30), nsca.Received);
				nc.Stop();
				// After Stop, the log must record that the host check thread ended.
				Assert.True(Service.WaitFor(() => nc.Log.Contains("Passive Host Checks stopped"), 10), nc.Log);
			}
		}

		[Fact]
		public void HostCheckWithoutSendNscaExeSendsNothingAndLogsWhy()
		{
			// nowhere/ resolves to a folder under the install directory that holds no
			// send_nsca.exe.
			using (Service nc = Passive("hostcheckX=true", "hostcheck_hostidX=external2", "hostcheck_appX=nowhere/"))
			{
				Assert.True(Service.WaitFor(() => nc.Log.Contains("send_nsca.exe not found"), 30), nc.Log);
				Assert.DoesNotContain("external2", nsca.Received);
			}
		}

		[Fact]
		public void ServiceChecksArriveWithTheScriptsStates()
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Sleep passes 1, so test_timeout.exe finishes in about a second, inside the 2-second
			// limit. Long runs test-timeout.exe, which takes a minute, so it has to time out.
			using (Service nc = Passive("hostcheck_hostid=services1", "script_timeout=2",
				"passive_check=OK,testOK.exe", "passive_check=Warning,testwarning.exe", "passive_check=Critical,test_critical.exe",
				"passive_check=Sleep,test_timeout.exe,1", "passive_check=Long,test-timeout.exe"))
			{
				// Only the prefix of the Long line is fixed: a timed-out check reports state 3
				// followed by its timeout message.
				string[] expected = {
					"PROCESS_SERVICE_CHECK_RESULT;services1;OK;0;Test scritp OK",
					"PROCESS_SERVICE_CHECK_RESULT;services1;Warning;1;Ran script Warning output",
					"PROCESS_SERVICE_CHECK_RESULT;services1;Critical;2;Script finish with Critical",
					"PROCESS_SERVICE_CHECK_RESULT;services1;Sleep;0;Script Finished after 1 seconds",
					"PROCESS_SERVICE_CHECK_RESULT;services1;Long;3;" };
				Assert.True(Service.WaitFor(() => Array.TrueForAll(expected, nsca.Received.Contains), 40), nsca.Received);
				// Staying under 45 seconds shows the one-minute script was not waited for.
				Assert.True(watch.Elapsed.TotalSeconds < 45);
				// pgrep exits with 1 when no process matches, so the timed-out script must have
				// been killed.
				Process left = Process.Start("pgrep", "-f " + nc.Dir + "/commands/test-timeout.exe");
				left.WaitForExit();
				Assert.Equal(1, left.ExitCode);
			}
		}
	}
}
