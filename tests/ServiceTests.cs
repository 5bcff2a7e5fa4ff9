/*
 * Tests the TCP commands against one NC_Net instance running the shipped startup.cfg, shared by
 * every test here through the ShippedService fixture. Each request is "password&COMMAND&arguments"
 * with the default password None. The tests check the exact reply text, the files in the commands
 * folder and the event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	// NC_Net with the shipped startup.cfg
	public class ShippedService : Service { }

	public class ServiceTests : IClassFixture<ShippedService>
	{
		readonly Service nc;
		readonly string commands;

		public ServiceTests(ShippedService service)
		{
			nc = service;
			commands = Path.Combine(nc.Dir, "commands");
		}

		[Fact]
		public void CopyPrintEnumerateAndDeleteCommandFiles()
		{
			// The file's content is itself a request, so its printed copy can be compared exactly.
			File.WriteAllText(Path.Combine(commands, "a.cmd"), "None&COMMAND_ENUM\n");
			Assert.Equal("a.cmd copied to b.cmd", nc.Send("None&COPYCOMMANDFILE&a.cmd&b.cmd"));
			Assert.Equal("None&COMMAND_ENUM\n", nc.Send("None&PRINTCOMMANDFILE&b.cmd"));
			// Appending ", " lets "b.cmd, " match even when b.cmd is the last name listed.
			Assert.Contains("b.cmd, ", nc.Send("None&COMMAND_ENUM") + ", ");
			// Copying onto an existing name is refused.
			Assert.Equal("ERROR b.cmd already exists", nc.Send("None&COPYCOMMANDFILE&a.cmd&b.cmd"));
			Assert.Equal("b.cmd Deleted", nc.Send("None&DELCOMMANDFILE&b.cmd"));
			Assert.False(File.Exists(Path.Combine(commands, "b.cmd")));
		}

		[Fact]
		public void RunCommandAnswersEachCommandOfTheFileAndSkipsCommentsAndErrors()
		{
			File.WriteAllText(Path.Combine(commands, "x.txt"), "X1 ");
			// Each line of run.cmd runs as a request: the comment and blank line are skipped, the
			// unknown command's error is left out, and the answers are joined with no separator.
			// So "X1 " and "x.txt copied to y.txt" make up the expected reply.
			File.WriteAllText(Path.Combine(commands, "run.cmd"),
				"# a comment\nNone&PRINTCOMMANDFILE&x.txt\n\nNone&NOSUCHCOMMAND\nNone&COPYCOMMANDFILE&x.txt&y.txt\n");
			Assert.Equal("X1 x.txt copied to y.txt", nc.Send("None&RUNCOMMAND&run.cmd"));
		}

		[Fact]
		public void ErrorsStartWithError()
		{
			// Names containing ".." are rejected for every file command, RUNCOMMAND included.
			Assert.Equal("ERROR file names cannot contain ..", nc.Send("None&COPYCOMMANDFILE&../startup.cfg&c.cfg"));
			Assert.Equal("ERROR file names cannot contain ..", nc.Send("None&DELCOMMANDFILE&../startup.cfg"));
			Assert.Equal("ERROR file names cannot contain ..", nc.Send("None&PRINTCOMMANDFILE&../startup.cfg"));
			Assert.Equal("ERROR file names cannot contain ..", nc.Send("None&RUNCOMMAND&../commands/missing.cmd"));
			Assert.Equal("ERROR: wrong password", nc.Send("other&COMMAND_ENUM"));
			Assert.Equal("ERROR missing.cmd does not exist", nc.Send("None&PRINTCOMMANDFILE&missing.cmd"));
			Assert.Equal("ERROR missing.cmd does not exist", nc.Send("None&DELCOMMANDFILE&missing.cmd"));
			Assert.Equal("ERROR missing.cmd does not exist", nc.Send("None&COPYCOMMANDFILE&missing.cmd&n.cmd"));
			// RUNCOMMAND reports a missing file in its own wording, with a colon, unlike the other
			// file commands.
			Assert.Equal("ERROR: file not found.", nc.Send("None&RUNCOMMAND&missing.cmd"));
			Assert.StartsWith("ERROR", nc.Send("None&NOSUCHCOMMAND"));
			// DELCOMMANDFILE without a name fails on the missing field and is answered through
			// myconnect's catch.
			Assert.StartsWith("ERROR", nc.Send("None&DELCOMMANDFILE"));
			// An incomplete EVENTLOG filter also gets an ERROR reply.
			Assert.StartsWith("ERROR", nc.Send("None&EVENTLOG&Application^^0"));
		}

		[Fact]
		public void EventLogCountsTheEntriesInsideTheFilter()
		{
			// The test writes to the same local event store the service reads, so the entries
			// below are visible to it.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(nc.Dir, "log"));
			EventLog log = new EventLog("Application", ".", "nctest");
			log.WriteEntry("disk full on /var", EventLogEntryType.Warning, 4321);
			log.WriteEntry("disk full on /home", EventLogEntryType.Warning, 5321);
			log.WriteEntry("all fine", EventLogEntryType.Warning, 4322);
			// The filter gives log, type, 10, source, ID range and text. Only the /var entry
			// matches: 5321 lies outside 4000-4999 and "all fine" lacks the text. The reply is the
			// count twice, then the matching IDs.
			Assert.Equal("1&1 Events found, EventID: 4321", nc.Send("None&EVENTLOG&Application^warning^10^nctest^4000-4999^disk full"));
			// With type error nothing matches, giving counts of 0 and an empty ID list.
			Assert.Equal("0&0 Events found, EventID: ", nc.Send("None&EVENTLOG&Application^error^10^nctest^4000-4999^disk full"));
		}

		[Fact]
		public void WmicatNamesEachObjectWithItsLabelledProperties()
		{
			// WMICAT takes a label, a class, then pairs of output name and property; each object
			// prints as label: name="value".
			Assert.Equal("cs: host=\"" + Environment.MachineName + "\"", nc.Send("None&WMICAT&cs,Win32_ComputerSystem,host,Name"));
			Assert.Contains("pid=\"" + Process.GetCurrentProcess().Id + "\"", nc.Send("None&WMICAT&proc,Win32_Process,name,Name,pid,ProcessId"));
			string all = nc.Send("None&WMICAT&proc,Win32_Process");
			// Without pairs, properties are printed under their own names, and every process
			// appears, so more than one match is expected.
			Assert.True(Regex.Matches(all, "proc: Name=\"[^\"]*\" ProcessId=\"\\d+\"").Count > 1, all);
			// Array properties come out comma-joined, here an adapter's address list starting with
			// 127.0.0.1.
			Assert.Contains("IPAddress=\"127.0.0.1,", nc.Send("None&WMICAT&net,Win32_NetworkAdapterConfiguration"));
		}

		[Fact]
		public void WmicatErrors()
		{
			// A property list with an unpaired entry is refused.
			Assert.Equal("ERROR: expecting a paired list of Attributes", nc.Send("None&WMICAT&cs,Win32_ComputerSystem,host"));
			Assert.StartsWith("ERROR", nc.Send("None&WMICAT&x,Win32_NoSuchClass,a,Name"));
			// A query on an unknown class is also logged with the class name.
			Assert.True(Service.WaitFor(() => nc.Log.Contains("Win32_NoSuchClass"), 10));
		}

		[Fact]
		public void CpuLoadIsAPercentOnceSampled()
		{
			string load = null;
			// "-1" means no CPU sample yet; samples come every 5 seconds, so up to 20 seconds are
			// allowed.
			Assert.True(Service.WaitFor(() => (load = nc.Send("None&2&1")) != "-1", 20));
			// Once sampled, the one-minute average is a whole percentage.
			Assert.InRange(int.Parse(load), 0, 100);
		}
	}
}
