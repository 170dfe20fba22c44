/*
 * Drives the OPC toolkit plug-in and the toolkit's host program against the data server shared
 * through `DasFixture`. `PluginTests` calls plug-in methods the way the toolkit would, and reaches
 * private members through reflection helpers to fire the keep-alive and tear the channel down.
 * `OpcHostTests` copies the host build into a fresh temporary folder, writes config files naming a
 * data-server port, runs it under `mono`, and types commands on its standard input while reading
 * its output line by line. Both classes are in the "modem" collection, so xUnit runs them one
 * after another on the shared server and meter lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NSPlugin;
using Xunit;
using static Galsanor.Tests.WinForms;
using HRESULTS = Galsanor.Core.HRESULTS;

namespace Galsanor.Tests {
	/// <summary>
	/// The OPC toolkit plug-in as the toolkit calls it, against the data server of DasFixture.
	/// </summary>
	[Collection("modem")]
	public sealed class PluginTests : IDisposable {
		readonly DasFixture das;
		readonly AppPlugin plugin = new AppPlugin();
		const string ID = "Шина M4.ПЕТ-45.ОБЩ.ИД", HOUR = "Шина M4.ПЕТ-45.ОБЩ.ЧР", DU6 = "Шина СПСеть.ГЕТ-60.т1.ду";

		public PluginTests(DasFixture das) {
			this.das = das;
			MeterLines.SetLines(das.Lines);
			// The config file is set only when the server is on a different one, so a server
			// already using this file is left as it is.
			if (das.Server.CurrentConfigFile != Path.GetFullPath(das.ConfigFile)) das.Server.CurrentConfigFile = das.ConfigFile;
			das.Server.Start("тест");
			// Every test relies on the plug-in having connected and built its items here.
			Assert.Equal(HRESULTS.S_OK, plugin.CreateServerItems(""));
		}

		/// <summary>
		/// Invokes the private timer callback directly, so a test decides when the keep-alive runs
		/// and doesn't depend on the timer period.
		/// </summary>
		void ping() { Call(plugin, "wcfKeepaliveTimerProc", (object) null); }

		/// <summary>
		/// The plug-in ends its process when its channel faults or the server shuts down; this one
		/// leaves quietly instead, so the test run goes on.
		/// </summary>
		public void Dispose() {
			Field<System.Threading.Timer>(plugin, "wcfKeepaliveTimer")?.Dispose();
			var channel = (System.ServiceModel.IClientChannel) Field<object>(plugin, "srv");
			// The fault handler is removed before `Abort`, because aborting faults the channel and
			// that handler would end the process.
			channel.Faulted -= (EventHandler) Delegate.CreateDelegate(typeof(EventHandler), plugin, "srvChannel_Faulted");
			channel.Abort();
		}

		int add(params string[] ids) {
			plugin.ValidateItems(1, ids, (int) ValidateReason.AddItems, out int[] err);
			// Counts ids whose error code is a success; ids the server doesn't know are left out.
			return err.Count(HRESULTS.Succeeded);
		}

		/// <summary>
		/// `Single` throws when the id is not in the cache, so callers must `add` the item first.
		/// </summary>
		CacheItem item(string id) => plugin.Items.Single(i => i.ItemId == id);

		[Fact]
		public void BrowsesBranchesThenItemsWithDottedIds() {
			string cp = "";
			// An empty branch and filter browse the root, which holds the two bus branches.
			Assert.Equal(HRESULTS.S_OK, plugin.Browse("", 0, (int) OPCV3BrowseType.OPC_BROWSE_FILTER_ALL, "", "", ref cp, out int n, out BrowseNodeInfo[] nodes));
			Assert.Equal(new[] { "Шина M4", "Шина СПСеть" }, nodes.Select(x => x.ItemID));
			plugin.Browse("Шина M4.ПЕТ-45.ТР1", 0, (int) OPCV3BrowseType.OPC_BROWSE_FILTER_ALL, "", "", ref cp, out n, out nodes);
			Assert.All(nodes, x => Assert.Equal((int) OPCV3NodeType.OPC_BROWSE_ISITEM, x.Flags));
			Assert.Contains(nodes, x => x.ItemID == "Шина M4.ПЕТ-45.ТР1.Т");
			// Each item's full ID is its branch path plus '.' plus its name.
			Assert.All(nodes, x => Assert.Equal("Шина M4.ПЕТ-45.ТР1." + x.Name, x.ItemID));
			Assert.DoesNotContain(nodes, x => x.Name == "АЧ");
			// The lower-case filter "т*" still matches item "Т", so filtering ignores case.
			plugin.Browse("Шина M4.ПЕТ-45.ТР1", 0, (int) OPCV3BrowseType.OPC_BROWSE_FILTER_ALL, "т*", "", ref cp, out n, out nodes);
			Assert.Equal(new[] { "Шина M4.ПЕТ-45.ТР1.Т" }, nodes.Select(x => x.ItemID));
			// This branch browsed for items only is expected to return S_FALSE.
			Assert.Equal(HRESULTS.S_FALSE, plugin.Browse("Шина M4.ПЕТ-45", 0, (int) OPCV3BrowseType.OPC_BROWSE_FILTER_ITEMS, "", "", ref cp, out n, out nodes));

			plugin.BrowseItemIDs((int) OPCBROWSETYPE.OPC_FLAT, "", typeof(void), 0, "Шина СПСеть", out n, out string[] ids);
			Assert.Contains(DU6, ids);
			string branch = "Шина M4";
			Assert.Equal(HRESULTS.S_OK, plugin.BrowseChangePosition((int) OPCBROWSEDIRECTION.OPC_BROWSE_DOWN, "ПЕТ-45", ref branch));
			Assert.Equal("Шина M4.ПЕТ-45", branch);
			plugin.BrowseChangePosition((int) OPCBROWSEDIRECTION.OPC_BROWSE_UP, "", ref branch);
			Assert.Equal("Шина M4", branch);
			// Moving down into a child that doesn't exist fails with E_FAIL.
			Assert.Equal(HRESULTS.E_FAIL, plugin.BrowseChangePosition((int) OPCBROWSEDIRECTION.OPC_BROWSE_DOWN, "нет", ref branch));
			Assert.Equal(HRESULTS.S_OK, plugin.BrowseGetFullItemID("ИД", "Шина M4.ПЕТ-45.ОБЩ", out string full));
			Assert.Equal(ID, full);
		}

		[Fact]
		public void ValidatesKnownItemsIntoTheCacheAndRejectsUnknownOnes() {
			// One unknown id among the three makes the call return S_FALSE, with each id's outcome
			// in `err`.
			Assert.Equal(HRESULTS.S_FALSE, plugin.ValidateItems(1, new[] { ID, "Шина M4.нет", "Шина M4.ПЕТ-45.ТР1.АЧ" }, (int) ValidateReason.AddItems, out int[] err));
			// "АЧ" is rejected as unknown, matching its absence from browsing.
			Assert.Equal(new[] { HRESULTS.S_OK, HRESULTS.OPC_E_UNKNOWNITEMID, HRESULTS.OPC_E_UNKNOWNITEMID }, err);
			Assert.Equal(3, item(ID).AccessRights);
		}

		[Fact]
		public void RefreshReadsMetersAndTheKeepAlivePushesNewerValues() {
			add(ID, DU6);
			plugin.RefreshItems(new[] { item(ID).Handle });
			Assert.Equal("ПРОБА-4", item(ID).Value);
			Assert.Equal((short) OPCQuality.GOOD, item(ID).Quality);
			// Only `ID` was refreshed, so `DU6` has no value yet.
			Assert.Null(item(DU6).Value);

			// Reading `DU6` on the server side gives it a newer value, which the next keep-alive
			// has to carry into the plug-in cache.
			das.Server.UI_ReadDA(new[] { DU6 }, out _, out _, out _, out _, out _, out _);
			ping();
			Assert.Equal(50f, item(DU6).Value);
		}

		[Fact]
		public void WritesGoToTheMeterAndTheOtherVariantFails() {
			add(HOUR);
			Assert.Equal(HRESULTS.S_OK, plugin.WriteItems(1, new[] { new DeviceItemValue { Handle = item(HOUR).Handle, Value = 3 } }, out int[] err));
			plugin.RefreshItems(new[] { item(HOUR).Handle });
			// The written integer 3 reads back from the meter as the float 3.
			Assert.Equal(3f, item(HOUR).Value);
			// This overload of `WriteItems` always fails with an empty error array, whatever
			// values it is given.
			Assert.Equal(HRESULTS.E_FAIL, plugin.WriteItems(new DeviceItemValue[0], out err));
			Assert.Empty(err);
		}

		[Fact]
		public void ItemProperties() {
			add(DU6);
			plugin.RefreshItems(new[] { item(DU6).Handle });
			Assert.Equal(HRESULTS.S_OK, plugin.QueryProperties(item(DU6).Handle, out int num, out int[] ids, out string[] names, out _, out object[] values));
			// Eight properties; the unit is looked up by property id 100, not by its position in
			// the array.
			Assert.Equal(8, num);
			Assert.Equal("мм", values[Array.IndexOf(ids, 100)]);
			Assert.Equal(HRESULTS.S_OK, plugin.GetPropertyValue(item(DU6).Handle, 2, out object v));
			Assert.Equal(50f, v);
			Assert.NotEqual(HRESULTS.S_OK, plugin.GetPropertyValue(item(DU6).Handle, 7, out v));

			int numProp = 2;
			int[] pids = { 101, 999 };
			// Id 999 fails while 101 succeeds, so the call returns S_FALSE and `err[1]` holds a
			// failure.
			Assert.Equal(HRESULTS.S_FALSE, plugin.GetItemProperties(DU6, true, false, ref numProp, ref pids, out names, out _, out values, out int[] err));
			Assert.Equal("диаметр трубы", values[0]);
			Assert.True(HRESULTS.Failed(err[1]));
		}

		[Fact]
		public void ClientCountParametersAndServerStateReachBothSides() {
			Assert.Equal(OpcServerState.OPC_STATUS_RUNNING, plugin.ServerState);
			int before = das.Server.DaClientCount;
			// The first argument selects the kind of change: 1 adds a client on the server side
			// and 2 removes it again.
			plugin.ServerInstancesChange(1, 7);
			Assert.Equal(before + 1, das.Server.DaClientCount);
			plugin.ServerInstancesChange(2, 7);
			Assert.Equal(before, das.Server.DaClientCount);

			plugin.GetServerParameters(out int period, out int mode, out int validate, out char delimiter);
			Assert.Equal('.', delimiter);
			Assert.Equal((int) BROWSEMODE.VIRTUAL, mode);

			das.Server.Stop("тест");
			// The plug-in hears about the stop asynchronously, so the state is polled for up to 50
			// × 100 ms = 5 s.
			for (int i = 0; i < 50 && plugin.ServerState != OpcServerState.OPC_STATUS_SUSPENDED; i++) Thread.Sleep(100);
			Assert.Equal(OpcServerState.OPC_STATUS_SUSPENDED, plugin.ServerState);
		}
	}

	/// <summary>
	/// The toolkit host example as a program: it ends on quit, and when the data server shuts down.
	/// </summary>
	[Collection("modem")]
	public sealed class OpcHostTests : IDisposable {
		readonly DasFixture das;
		readonly string dir = Path.Combine(Path.GetTempPath(), "opchost-" + Guid.NewGuid().ToString("N"));

		public OpcHostTests(DasFixture das) {
			this.das = das;
			MeterLines.SetLines(das.Lines);
			if (das.Server.CurrentConfigFile != Path.GetFullPath(das.ConfigFile)) das.Server.CurrentConfigFile = das.ConfigFile;
			string bin = Path.GetDirectoryName(typeof(OpcHostTests).Assembly.Location);
			// Walks five levels up from this test build folder to the host's build output.
			string host = Path.GetFullPath(Path.Combine(bin, "../../../../../stubs/OpcToolkit/Host/bin/Debug/net48"));
			Directory.CreateDirectory(dir);
			foreach (var f in Directory.GetFiles(host)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
			// By default the host points at the port of the server this fixture runs.
			port(Loader.Port);
		}

		/// <summary>
		/// The host and the DAS.exe beside it take the data server's port.
		/// </summary>
		void port(string port) {
			foreach (var config in new[] { "OpcHost.exe.config", "DAS.exe.config" })
				File.WriteAllText(Path.Combine(dir, config), "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"DataServerPort\" value=\"" + port + "\" /></appSettings></configuration>");
		}

		/// <summary>
		/// Errors from the delete are ignored, so a folder still held by a running process doesn't
		/// fail the test.
		/// </summary>
		public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

		[Fact]
		public void HostStartsTheDasWhenItIsNotRunning() {
			// A port with no server on it, so the host finds no data server there and has to start
			// its own.
			string free = RadiusTests.FreePort().ToString();
			port(free);
			using (var p = start()) {
				p.StandardInput.WriteLine("state");
				p.StandardInput.WriteLine("quit");
				// The DAS it started keeps the host's output open, so the lines are read one by one.
				Assert.Equal("CreateServerItems: 0", p.StandardOutput.ReadLine());
				Assert.StartsWith("state OPC_STATUS_NOCONFIG", p.StandardOutput.ReadLine());
				// Closing the duplex channel waits out Mono's close time-out (a minute) first.
				Assert.True(p.WaitForExit(120000));
			}
			// Connects to the control endpoint of the data server the host started, to check that
			// the host left and to shut that server down so it doesn't outlive the test.
			var das = new System.ServiceModel.ChannelFactory<Galsanor.Core.IServerControl>(Loader.netTcpBinding,
				new System.ServiceModel.EndpointAddress(Loader.GetServerUri(free, "control"))).CreateChannel();
			Assert.Equal(0, das.DaClientCount);
			das.Shutdown("тест");
		}

		Process start() {
			// Standard input and output are redirected so the test can send commands and read the
			// replies.
			return Process.Start(new ProcessStartInfo("mono", "OpcHost.exe") {
				WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
			});
		}

		[Fact]
		public void HostPlaysClientCallsAndEndsWhenTheServerShutsDown() {
			// With the shared server running, the host connects to it and needs no server of its
			// own.
			das.Server.Start("тест");
			using (var p = start()) {
				p.StandardInput.WriteLine("connect");
				p.StandardInput.WriteLine("add Шина M4.ПЕТ-45.ОБЩ.ИД");
				p.StandardInput.WriteLine("read");
				Assert.Equal("CreateServerItems: 0", p.StandardOutput.ReadLine());
				Assert.Equal("connected: 0", p.StandardOutput.ReadLine());
				Assert.Equal("add 0: 0x00000000", p.StandardOutput.ReadLine());
				Assert.StartsWith("Шина M4.ПЕТ-45.ОБЩ.ИД = ПРОБА-4 (quality 192", p.StandardOutput.ReadLine());
				// Shutting the server down must make the host exit by itself; its last line
				// reports the reason it was given.
				das.Server.Shutdown("тест");
				Assert.True(p.WaitForExit(20000));
				Assert.Equal("shutdown requested: тест", p.StandardOutput.ReadLine());
			}
		}
	}
}
