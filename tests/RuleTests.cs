/*
 * Exercises Cpustack, service_check_data and Nsca_send directly, without starting the service.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
	public class RuleTests
	{
		[Fact]
		public void CpustackWrapsAndAveragesTheNewestSamples()
		{
			Cpustack cpu = new Cpustack(1);
			// An empty stack averages to -1, the value the "2" command returns before the first
			// sample.
			Assert.Equal(-1, cpu.ave(1));
			for (int i = 1; i <= 20; i++) cpu.push(i);
			Assert.Equal(18, cpu.ave(5));
			// Twenty pushes of 1 to 20 average to 12 rather than 10.5 when more samples are
			// requested than exist, so the oldest samples are no longer kept.
			Assert.Equal(12, cpu.ave(100));
		}

		[Fact]
		public void ServiceCheckDataKeepsOneResultPerService()
		{
			NC_Net.service_check_data data = new NC_Net.service_check_data();
			Assert.Equal("", data.enum_checks());
			data.add_check(new Check_output("h", "disk", "DISK OK", 0));
			data.add_check(new Check_output("h", "load", "LOAD OK", 0));
			// A second "disk" result replaces the first and moves after "load" in enum_checks.
			data.add_check(new Check_output("h", "disk", "DISK CRITICAL", 2));
			Assert.Equal(2, data.getcount());
			Assert.Equal("DISK CRITICAL", data.get_single_check_output("disk"));
			Assert.Equal("load, disk", data.enum_checks());
			data.clear_single_check_output("load");
			Assert.Equal("disk", data.enum_checks());
		}

		[Fact]
		public void NscaSendFailsWhenTheServerSendsNoInitPacket()
		{
			// Port 0 picks a free port; the listener never accepts or writes, so no init packet
			// arrives within the 1-second timeout.
			TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			bool good;
			new Nsca_send("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, Nsca_send.ENCRYPT_XOR, 1,
				new ArrayList { new Check_output("h", "Host OK", 0) }, out good);
			silent.Stop();
			Assert.False(good);
		}
	}
}
