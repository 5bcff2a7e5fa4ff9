/*
 * Runs each check script under mono on its own and checks the first line it prints and its exit
 * code. That exit code is the state NC_Net forwards: 0 OK, 1 warning, 2 critical.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
	public class ScriptTests
	{
		/// <summary>
		/// Without its required argument, test_timeout.exe prints a warning and exits with 1.
		/// </summary>
		[Theory]
		[InlineData("testOK.exe", "", 0, "Test scritp OK")]
		[InlineData("testwarning.exe", "", 1, "Ran script Warning output")]
		[InlineData("test_critical.exe", "", 2, "Script finish with Critical")]
		[InlineData("test_timeout.exe", "2", 0, "Script Finished after 2 seconds")]
		[InlineData("test_timeout.exe", "", 1, "Warning expecting a single integer as argument")]
		[InlineData("test-timeout.exe", "", 0, "test script completed after one minute")]
		public void ScriptPrintsItsLineAndExitsWithItsState(string script, string args, int state, string line)
		{
			ProcessStartInfo si = new ProcessStartInfo("mono", Path.Combine(Service.Bin, script) + " " + args)
				{ UseShellExecute = false, RedirectStandardOutput = true };
			Stopwatch watch = Stopwatch.StartNew();
			Process p = Process.Start(si);
			Assert.Equal(line, p.StandardOutput.ReadLine());
			p.WaitForExit();
			Assert.Equal(state, p.ExitCode);
			// With argument 2 the run must take at least two seconds, showing the script sleeps
			// for the given number of seconds.
			if (args == "2") Assert.True(watch.ElapsedMilliseconds >= 2000);
		}
	}
}
