/*
 * Starts DAS.exe as a separate mono process, first with its window and then as a service. It runs
 * from a temporary folder that holds copies of the test output's assemblies and a config naming a
 * free port, and each test talks to it over the same control channel the window uses. waitFor
 * polls Loader.ServerAnswers on that port until the server comes up or goes down, so the port
 * written in the constructor is the only link between a test and the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Galsanor.Core;
using Xunit;

namespace Galsanor.Tests {
	/// <summary>
	/// DAS.exe as it is started: with its window, and as a service under mono-service, from a folder
	/// of its own with its own port.
	/// </summary>
	public sealed class DasProcessTests : IDisposable {
		/// <summary>
		/// Each test instance gets its own folder and port, so the server, config and lock file of
		/// one run are kept apart from another's.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "das-run-" + Guid.NewGuid().ToString("N"));
		readonly int port = RadiusTests.FreePort();

		public DasProcessTests() {
			Directory.CreateDirectory(dir);
			string bin = Path.GetDirectoryName(typeof(DasProcessTests).Assembly.Location);
			// Only the .dll files and DAS.exe are copied. The config is written afterwards so that
			// the copied program finds DataServerPort next to it.
			foreach (var f in Directory.GetFiles(bin).Where(f => f.EndsWith(".dll") || f.EndsWith("DAS.exe"))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
			File.WriteAllText(Path.Combine(dir, "DAS.exe.config"),
				"<?xml version=\"1.0\"?><configuration><appSettings><add key=\"DataServerPort\" value=\"" + port + "\" /></appSettings></configuration>");
		}

		public void Dispose() {
			try { Directory.Delete(dir, true); } catch { }
		}

		void waitFor(bool up) {
			// Polls every 100 ms for at most 300 tries, about 30 seconds. It then asserts once
			// more, so a timeout fails showing the state that was expected.
			for (int i = 0; i < 300 && Loader.ServerAnswers(port) != up; i++) Thread.Sleep(100);
			Assert.Equal(up, Loader.ServerAnswers(port));
		}

		IServerControl client() {
			return new ChannelFactory<IServerControl>(Loader.netTcpBinding, new EndpointAddress(Loader.GetServerUri(port.ToString(), "control"))).CreateChannel();
		}

		Process start(string program, string args) {
			// Runs inside the copied folder, so relative names such as DAS.exe, OpcHost.exe and
			// the lock file resolve there.
			return Process.Start(new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false });
		}

		/// <summary>
		/// Started by hand, and as the plug-in starts it (into the tray).
		/// </summary>
		[Theory]
		[InlineData("DAS.exe")]
		[InlineData("DAS.exe /activator:Bindings")]
		public void WindowStartsTheServerAndEndsWithItsShutdown(string args) {
			using (var das = start("mono", args)) {
				waitFor(true);
				client().UI_GetServerState(out OpcServerState state, out _, out _);
				Assert.Equal(OpcServerState.НетКонфигурации, state);
				client().Shutdown("тест");
				// After a Shutdown through the control channel, the process must end on its own
				// within 20 seconds.
				Assert.True(das.WaitForExit(20000));
			}
		}

		/// <summary>
		/// A stopped service tells its DA clients, and a shutdown from a window stops it as a service
		/// stops, so that it starts again.
		/// </summary>
		[Fact]
		public void ServiceRunsTheServerAloneTellsItsClientsWhenStoppedAndStopsOnShutdown() {
			// The same mono-service arguments are used for both starts. -l names the lock file
			// whose contents the kill below reads, and -d is the folder the service runs from.
			string lockFile = Path.Combine(dir, "das.lock"), service = "-l:" + lockFile + " -d:" + dir + " DAS.exe";
			start("mono-service", service).WaitForExit(10000);
			waitFor(true);
			Assert.Equal(0, client().DaClientCount);
			string bin = Path.GetDirectoryName(typeof(DasProcessTests).Assembly.Location);
			// The OPC host is configured on the same port and acts as a DA client of the service.
			// Its first output line shows it has created its items, so it is connected before the
			// service is stopped.
			File.Copy(Path.Combine(bin, "../../../../../stubs/OpcToolkit/Host/bin/Debug/net48/OpcHost.exe"), Path.Combine(dir, "OpcHost.exe"));
			File.WriteAllText(Path.Combine(dir, "OpcHost.exe.config"), "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"DataServerPort\" value=\""
				+ port + "\" /></appSettings></configuration>");
			using (var host = Process.Start(new ProcessStartInfo("mono", "OpcHost.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })) {
				Assert.Equal("CreateServerItems: 0", host.StandardOutput.ReadLine());
				// kill with no signal option sends SIGTERM to the process id read from the lock
				// file. The host must then report the shutdown request with its reason and exit
				// within 20 seconds.
				start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit(5000);
				Assert.Equal("shutdown requested: завершение работы", host.StandardOutput.ReadLine());
				Assert.True(host.WaitForExit(20000));
			}
			waitFor(false);

			// The service is started again to check that a Shutdown from the control channel ends
			// it like a stop: the port closes and the lock file is gone within about 5 seconds.
			start("mono-service", service).WaitForExit(10000);
			waitFor(true);
			client().Shutdown("тест");
			waitFor(false);
			for (int i = 0; i < 50 && File.Exists(lockFile); i++) Thread.Sleep(100);
			Assert.False(File.Exists(lockFile));
		}
	}
}
