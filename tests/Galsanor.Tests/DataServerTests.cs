/*
 * Hosts the data server inside the test process against two simulated meters and a local remote
 * bus server. Configuration, start and stop, reads, writes, cancel, archives, lost buses and log
 * levels are checked through the WCF control contract. DasFixture builds one configuration file
 * and one hosted server for the "modem" collection, so each test class constructor puts the meter
 * lines and the current config file back before a test runs. ConfigRulesTests work on
 * configuration trees alone, with no server.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Galsanor.Comms;
using Galsanor.Config;
using Galsanor.Core;
using Galsanor.Meters;
using MeterSim;
using Xunit;

namespace Galsanor.Tests {
	/// <summary>
	/// The data server in this process on a port of its own, with an M4 bus over a modem line (a
	/// ПЕТ-45 at address 4 and a silent address 9) and an SPBus bus over the remote bus server (a
	/// ГЕТ-60 at address 6), driven through a WCF client of IServerControl as the window drives it.
	/// </summary>
	public sealed class DasFixture : IDisposable {
		/// <summary>
		/// Each simulator answers on the Far end of its Pty. The Near ends are what the modem line
		/// name and the remote bus server's adapter point at.
		/// </summary>
		public readonly Pty Pty4 = new Pty(), Pty6 = new Pty();
		public readonly MeterSimulator Sim4, Sim6;
		Radius.RadiusServer radius;
		public readonly int RadiusPort;
		public readonly IServerControl Server;
		public readonly string ConfigFile = Path.Combine(Path.GetTempPath(), "das-tests-" + Guid.NewGuid().ToString("N") + ".xml");
		/// <summary>
		/// The line name "DAS M4" matches the ModemName that BuildConfig gives the M4 bus, so that
		/// bus reaches the simulator at address 4.
		/// </summary>
		public string Lines => "DAS M4=" + Pty4.Near;

		readonly string port;

		/// <summary>
		/// A client channel of its own, as the window opens one.
		/// </summary>
		public IServerControl Connect() {
			// A new factory per call gives each caller a channel of its own.
			// CancelAbandonsTheRestOfARead uses one to cancel while the shared Server channel
			// waits on a read.
			var f = new ChannelFactory<IServerControl>(Loader.netTcpBinding, new EndpointAddress(Loader.GetServerUri(port, "control")));
			Loader.SetMaxItemsInObjectGraph(f.Endpoint);
			return f.CreateChannel();
		}

		public DasFixture() {
			Pty4.Device.Close();
			Pty6.Device.Close();
			Sim4 = new MeterSimulator(new TPET_45(), 4, Pty4.Far);
			Sim6 = new MeterSimulator(new TGET_60(), 6, Pty6.Far);
			int port = RadiusTests.FreePort();
			RadiusPort = RadiusTests.FreePort();
			// RadiusPort is set on the line before, because the remote bus server listens on it.
			RemoteBusServer(true);
			// Until a test sets its own handler to capture the reason, a Shutdown from a test
			// reaches only this no-op.
			DataServer.ShutdownHandler = reason => { };
			// The window finds the server at the port of DAS.exe.config.
			var exe = Loader.getExeConfig();
			exe.AppSettings.Settings.Remove("DataServerPort");
			exe.AppSettings.Settings.Add("DataServerPort", port.ToString());
			exe.Save();
			// Hosting is given null only after DataServerPort is saved. The client made below
			// reaches the same number through the port field.
			DataServer.Instance.Host(null);
			this.port = port.ToString();
			Server = Connect();
			BuildConfig(RadiusPort).Save(ConfigFile);
		}

		/// <summary>
		/// The remote bus server goes away, or comes back on its port.
		/// </summary>
		public void RemoteBusServer(bool up) {
			radius?.Dispose();
			radius = up ? new Radius.RadiusServer(RadiusPort, "das:pw", "RS6:1=" + Pty6.Near, TimeSpan.FromHours(1)) : null;
		}

		/// <summary>
		/// Copies the template and its whole subtree under dst, as adding a branch does.
		/// </summary>
		public static CNode AddBranch(CNode template, CNode dst, bool deep = true) {
			// CreateCopy gives null where the template does not fit under dst, as ConfigRulesTests
			// shows. ConstrainNameUniqueness then gives the copy a free name such as "Шина M4_2".
			var copy = template.CreateCopy(dst);
			copy.ConstrainNameUniqueness();
			dst.Leafs.Add(copy);
			// deep only governs the first level, because the recursive calls take the default
			// true. Either just the node is copied or its whole subtree is. Example: AddBranch of
			// M4 under cfg with false adds an empty bus, and BuildConfig then adds the devices to
			// it one by one.
			if (deep && template.Leafs != null) foreach (var l in template.Leafs) AddBranch(l, copy);
			return copy;
		}

		public static CConfig BuildConfig(int radiusPort) {
			var cfg = new CConfig(null);
			var bus4 = (CBus) AddBranch(ReferenceConfig.Items["M4"], cfg, false);
			bus4.ModemName = "DAS M4";
			bus4.PhoneNumber = "200";
			bus4.ReadTimeout = 1000;
			((CDevice) AddBranch(ReferenceConfig.Items["M4/ПЕТ-45"], bus4)).Address = 4;
			// Address 9 has no simulator behind it, so reads of its items fail, as the read and
			// cancel tests expect.
			var silent = (CDevice) AddBranch(ReferenceConfig.Items["M4/ПЕТ-45"], bus4);
			silent.Address = 9;
			silent.Name = "Молчащий";
			var bus6 = (CBus) AddBranch(ReferenceConfig.Items["SPBus"], cfg, false);
			bus6.ConnectionType = BusConnectionType.radius;
			bus6.RadiusPort = radiusPort;
			bus6.RadiusUser = "das";
			bus6.RadiusPassword = "pw";
			bus6.RadiusAdapter = "RS6";
			bus6.ReadTimeout = 1000;
			((CDevice) AddBranch(ReferenceConfig.Items["SPBus/ГЕТ-60"], bus6)).Address = 6;
			return cfg;
		}

		public void Dispose() {
			// The host is closed before the remote bus server, the simulators and the ptys are
			// disposed, and the config file goes last.
			DataServer.Instance.CloseHost();
			radius?.Dispose();
			Sim4.Dispose();
			Sim6.Dispose();
			Pty4.Dispose();
			Pty6.Dispose();
			File.Delete(ConfigFile);
		}
	}

	/// <summary>
	/// Tests in the "modem" collection share one DasFixture and do not run in parallel with each
	/// other. Server state left by one test is therefore what the next one starts from.
	/// </summary>
	[Collection("modem")]
	public class DataServerTests {
		readonly DasFixture das;
		IServerControl srv => das.Server;

		public DataServerTests(DasFixture das) {
			this.das = das;
			MeterLines.SetLines(das.Lines);
			// Another test may have pointed the server at a temporary file. The full path is
			// compared because the server reports the current file in full form.
			if (srv.CurrentConfigFile != Path.GetFullPath(das.ConfigFile)) srv.CurrentConfigFile = das.ConfigFile;
		}

		ServerEvent[] running() {
			srv.Start("тест");
			// Along with the state, UI_GetServerState returns the events gathered since the
			// previous call.
			var events = srv.UI_GetServerState(out OpcServerState state, out _, out _);
			Assert.Equal(OpcServerState.Выполнение, state);
			return events;
		}

		/// <summary>
		/// Item ids are the bus, device, channel and item names joined by dots, as NamePath builds
		/// them.
		/// </summary>
		const string T4 = "Шина M4.ПЕТ-45.ТР1.Т", ID4 = "Шина M4.ПЕТ-45.ОБЩ.ИД", T6 = "Шина СПСеть.ГЕТ-60.т1.Т", DU6 = "Шина СПСеть.ГЕТ-60.т1.ду";

		[Fact]
		public void ConfigurationIsSavedLoadedUnchangedAndCurrent() {
			var loaded = new CConfig(das.ConfigFile, null);
			Assert.False(loaded.Modified);
			string again = Path.GetTempFileName();
			loaded.Save(again);
			// Saving a file that was loaded unchanged must give the same text. Both the server and
			// DAS.exe.config hold the full path of the current file.
			Assert.Equal(File.ReadAllText(das.ConfigFile), File.ReadAllText(again));
			File.Delete(again);
			var bus = loaded.Leafs.OfType<CBus6>().Single();
			Assert.Equal(BusConnectionType.radius, bus.ConnectionType);
			Assert.Equal("RS6", bus.RadiusAdapter);
			Assert.Equal(Path.GetFullPath(das.ConfigFile), srv.CurrentConfigFile);
			Assert.Equal(Path.GetFullPath(das.ConfigFile), Loader.getExeConfig().AppSettings.Settings["CurrentConfigFile"].Value);
		}

		[Fact]
		public void StartStopAndShutdownReportStateAndEvents() {
			srv.Stop("тест");
			// Drains events left by earlier tests, so the events checked below come from this
			// test.
			srv.UI_GetServerState(out _, out _, out _);
			var events = running().ToList();
			srv.Stop("тест");
			events.AddRange(srv.UI_GetServerState(out OpcServerState state, out int da, out int hda));
			Assert.Equal(OpcServerState.ВРежимеОстанова, state);
			Assert.Contains(events, e => e.Message == "сервер запущен тест" && e.Class == CommsLogLevel.Info);
			Assert.Contains(events, e => e.Message == "сервер остановлен тест");
			Assert.Contains(events, e => e.Message == "соединение установлено" && e.Entity == "Шина СПСеть");

			string reason = null;
			// The reason reaches ShutdownHandler, possibly after Shutdown returns. The test
			// therefore polls up to 2 seconds (20 × 100 ms).
			DataServer.ShutdownHandler = r => reason = r;
			running();
			srv.Shutdown("тест");
			srv.UI_GetServerState(out state, out _, out _);
			Assert.Equal(OpcServerState.ВРежимеОстанова, state);
			for (int i = 0; i < 20 && reason == null; i++) System.Threading.Thread.Sleep(100);
			Assert.Equal("тест", reason);
		}

		[Fact]
		public void ReadsValuesFromBothBusesAndBadQualityWhereNoMeterAnswers() {
			running();
			int hr = srv.UI_ReadDA(new[] { T4, ID4, T6, DU6, "Шина M4.Молчащий.ОБЩ.ИД", "нет.такого" },
				out object[] values, out string[] eus, out OPCQuality[] q, out DateTime[] ts, out string[] formats, out int[] errors);
			// S_FALSE because some items failed. Errors and qualities are per item: 0 and GOOD for
			// the four answered items, E_FAIL and BAD_COMM_FAILURE for the silent address, and
			// OPC_E_UNKNOWNITEMID and BAD_CONFIG_ERROR for the unknown id.
			Assert.Equal(HRESULTS.S_FALSE, hr);
			Assert.IsType<float>(values[0]);
			Assert.Equal("°C", eus[0]);
			Assert.Equal("0.###", formats[0]);
			Assert.Equal("ПРОБА-4", values[1]);
			Assert.IsType<float>(values[2]);
			// 50 is the value that WritesAndTheirErrors writes back at its end, so this holds
			// whatever the test order.
			Assert.Equal(50f, values[3]);
			Assert.Equal(new[] { 0, 0, 0, 0, HRESULTS.E_FAIL, HRESULTS.OPC_E_UNKNOWNITEMID }, errors);
			Assert.Equal(new[] { OPCQuality.GOOD, OPCQuality.GOOD, OPCQuality.GOOD, OPCQuality.GOOD, OPCQuality.BAD_COMM_FAILURE, OPCQuality.BAD_CONFIG_ERROR }, q);
			Assert.True((DateTime.UtcNow - ts[0]).TotalMinutes < 1);
		}

		[Fact]
		public void CancelAbandonsTheRestOfARead() {
			running();
			// The silent item comes first in the request, and its bus has a ReadTimeout of 1000
			// ms. The cancel arrives 300 ms in through a second channel. The expected errors are
			// E_FAIL for the silent item and E_ABORT for T6, which is abandoned.
			var read = System.Threading.Tasks.Task.Run(() => {
				srv.UI_ReadDA(new[] { "Шина M4.Молчащий.ОБЩ.ИД", T6 }, out _, out _, out _, out _, out _, out int[] errors);
				return errors;
			});
			System.Threading.Thread.Sleep(300);
			das.Connect().UI_CancelIO();
			Assert.Equal(new[] { HRESULTS.E_FAIL, HRESULTS.E_ABORT }, read.Result);
		}

		[Fact]
		public void WritesAndTheirErrors() {
			running();
			// ЧР takes 5 but refuses 30 as out of range. serial and the ГЕТ-60 Устр item are
			// protected, and T4 is read-only. ду of the ГЕТ-60 accepts 80.
			Assert.Equal(HRESULTS.S_OK, srv.UI_WriteDA("Шина M4.ПЕТ-45.ОБЩ.ЧР", "5", out int e1));
			Assert.Equal(HRESULTS.S_OK, e1);
			srv.UI_ReadDA(new[] { "Шина M4.ПЕТ-45.ОБЩ.ЧР" }, out object[] v, out _, out _, out _, out _, out _);
			Assert.Equal(5f, v[0]);
			srv.UI_WriteDA("Шина M4.ПЕТ-45.ОБЩ.ЧР", "30", out int range);
			srv.UI_WriteDA("Шина M4.ПЕТ-45.ОБЩ.serial", "1", out int prot);
			srv.UI_WriteDA("Шина СПСеть.ГЕТ-60.0.Устр", "x", out int prot6);
			srv.UI_WriteDA("Шина СПСеть.ГЕТ-60.0.ЧР", "99", out int range6);
			srv.UI_WriteDA(T4, "1", out int readOnly);
			srv.UI_WriteDA(DU6, "80", out int ok6);
			Assert.Equal(new[] { HRESULTS.OPC_E_RANGE, HRESULTS.OPC_E_BADRIGHTS, HRESULTS.OPC_E_BADRIGHTS, HRESULTS.OPC_E_RANGE, HRESULTS.OPC_E_BADRIGHTS, HRESULTS.S_OK },
				new[] { range, prot, prot6, range6, readOnly, ok6 });
			// Restores the 50 that the read tests expect from ду.
			srv.UI_WriteDA(DU6, "50", out _);
		}

		[Fact]
		public void ArchiveRecordsForTheInterval() {
			running();
			var now = DateTime.Now;
			// start is the top of the hour five hours back, and end is three hours later. With the
			// bounds included, the hourly archives give four records: at start and at +1, +2 and
			// +3 hours. T4 has no archive and gives OPC_E_UNKNOWNITEMID, so the call returns
			// S_FALSE.
			var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(-5);
			var end = start.AddHours(3);
			string[] tags = { "Шина M4.ПЕТ-45.ТР1.АЧ", "Шина СПСеть.ГЕТ-60.т1.АЧ", T4 };
			Assert.Equal(HRESULTS.S_FALSE, srv.UI_ReadHDA(tags, start, end, 0, true, out HistoricalSeries[] all, out string[] eus, out int[] errors));
			Assert.Equal(new[] { 0, 0, HRESULTS.OPC_E_UNKNOWNITEMID }, errors);
			Assert.Equal(4, all[0].Data.Count);
			Assert.Equal(4, all[1].Data.Count);
			// Record times come back and are converted to local time before they are compared with
			// the local bounds.
			Assert.All(all[1].Data, r => Assert.InRange(r.Timestamp.ToLocalTime(), start, end));
			Assert.Equal("м3", eus[1]);

			// Without the bounds only +1 and +2 hours remain, two records. A limit of 1 keeps just
			// the record at start. An interval wholly in the future gives OPC_S_NODATA for the
			// item.
			srv.UI_ReadHDA(tags.Take(1).ToArray(), start, end, 0, false, out HistoricalSeries[] inner, out _, out _);
			Assert.Equal(2, inner[0].Data.Count);
			srv.UI_ReadHDA(tags.Take(1).ToArray(), start, end, 1, true, out HistoricalSeries[] one, out _, out _);
			Assert.Equal(start, one[0].Data.Single().Timestamp.ToLocalTime());
			srv.UI_ReadHDA(tags.Take(1).ToArray(), now.AddHours(1), now.AddHours(2), 0, true, out _, out _, out int[] none);
			Assert.Equal(HRESULTS.OPC_S_NODATA, none[0]);
		}

		[Fact]
		public void ABusWhoseLineCannotBeMadeIsLoggedAndTheOthersRun() {
			// An empty modem name leaves the M4 bus without a line. The start logs an error event
			// for that bus, and the SPBus bus still reads with GOOD quality.
			var cfg = DasFixture.BuildConfig(das.RadiusPort);
			((CBus) cfg.Leafs[0]).ModemName = "";
			string file = Path.GetTempFileName();
			cfg.Save(file);
			// The next test's constructor points the server back at the fixture file.
			srv.CurrentConfigFile = file;
			var events = running();
			Assert.Contains(events, e => e.Entity == "Шина M4" && e.Message.StartsWith("соединение не установлено") && e.Class == CommsLogLevel.Error);
			srv.UI_ReadDA(new[] { T4, T6 }, out _, out _, out OPCQuality[] q, out _, out _, out _);
			Assert.Equal(new[] { OPCQuality.BAD_COMM_FAILURE, OPCQuality.GOOD }, q);
			srv.Stop("тест");
			File.Delete(file);
		}

		[Fact]
		public void ALostRemoteBusGivesBadQualityAtOnceAndIsOpenedAgainLater() {
			running();
			try {
				// With the remote bus server gone, a read must report BAD_COMM_FAILURE within 5
				// seconds and again on the next read. The finally block brings the server back
				// even when an assertion fails. The read after it shows the bus is opened again.
				das.RemoteBusServer(false);
				var watch = System.Diagnostics.Stopwatch.StartNew();
				srv.UI_ReadDA(new[] { T6 }, out _, out _, out OPCQuality[] q, out _, out _, out _);
				Assert.Equal(OPCQuality.BAD_COMM_FAILURE, q[0]);
				Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
				srv.UI_ReadDA(new[] { T6 }, out _, out _, out q, out _, out _, out _);
				Assert.Equal(OPCQuality.BAD_COMM_FAILURE, q[0]);
			} finally {
				das.RemoteBusServer(true);
			}
			srv.UI_ReadDA(new[] { T6 }, out _, out _, out OPCQuality[] again, out _, out _, out _);
			Assert.Equal(OPCQuality.GOOD, again[0]);
		}

		/// <summary>
		/// The level saved by the window is the one a server takes when it starts.
		/// </summary>
		[Fact]
		public void TraceLevelDecidesWhetherPollingEventsArrive() {
			// The shared server is stopped. A second DataServer, hosted on its own free port, is
			// started after Trace is saved.
			srv.Stop("тест");
			var exe = Loader.getExeConfig();
			exe.AppSettings.Settings.Remove("MinLogLevel");
			exe.AppSettings.Settings.Add("MinLogLevel", "Trace");
			exe.Save();
			var server = new DataServer();
			try {
				server.Host(RadiusTests.FreePort().ToString());
				server.Start("тест");
				server.UI_GetServerState(out _, out _, out _);
				// At Trace, each poll logs a Trace event with the tag count. After
				// SetMinLogLevel(Debug), a poll logs no Trace event.
				server.Read(new[] { T6 });
				Assert.Contains(server.UI_GetServerState(out _, out _, out _), e => e.Class == CommsLogLevel.Trace && e.Message == "опрос 1 тегов");
				server.SetMinLogLevel(CommsLogLevel.Debug);
				server.Read(new[] { T6 });
				Assert.DoesNotContain(server.UI_GetServerState(out _, out _, out _), e => e.Class == CommsLogLevel.Trace);
			} finally {
				server.CloseHost();
				// Puts the saved level back to Debug, which the other tests run with.
				exe.AppSettings.Settings["MinLogLevel"].Value = "Debug";
				exe.Save();
			}
		}
	}

	public class ConfigRulesTests {
		[Fact]
		public void CopiesTakeFreeNamesAndNumbersAndGoOnlyWhereTheyFit() {
			var cfg = new CConfig(null);
			var bus = DasFixture.AddBranch(ReferenceConfig.Items["M4"], cfg, false);
			var second = DasFixture.AddBranch(ReferenceConfig.Items["M4"], cfg, false);
			// A second copy of the same bus takes the suffix _2 and marks the configuration
			// modified. A device of another bus type, or a bus under a bus, does not fit, so
			// CreateCopy gives null.
			Assert.Equal("Шина M4_2", second.Name);
			Assert.True(cfg.Modified);
			Assert.Null(ReferenceConfig.Items["SPBus/ГЕТ-60"].CreateCopy(bus));
			Assert.Null(ReferenceConfig.Items["M4"].CreateCopy(bus));

			var dev = DasFixture.AddBranch(ReferenceConfig.Items["M4/ПЕТ-45"], bus);
			var pipe1 = dev.Leafs.OfType<CChannel>().Single(c => c.Key == "ТР");
			// Channel ТР takes a second copy named ТР2, and one more is refused. ОБЩ is unique. An
			// item does not fit again under its own channel. KeyPath joins keys with slashes.
			var pipe2 = pipe1.CreateCopy(dev);
			Assert.Equal("ТР2", pipe2.Name);
			dev.Leafs.Add(pipe2);
			Assert.Null(pipe1.CreateCopy(dev));
			Assert.True(dev.Leafs.Single(c => c.Key == "ОБЩ").Unique);
			Assert.Null(pipe1.Leafs[0].CreateCopy(pipe1));
			Assert.Equal("M4/ПЕТ-45/ТР/Т", pipe1.Leafs.Single(i => i.Key == "Т").KeyPath);
		}

		[Fact]
		public void ItemIdsFollowNamesPrefixesAndTransliteration() {
			var cfg = DasFixture.BuildConfig(1);
			var dev = cfg.Leafs[0].Leafs.OfType<CDevice>().First();
			var t = dev.Leafs.Single(c => c.Name == "ТР1").Leafs.Single(i => i.Key == "Т");
			Assert.Equal("Шина M4.ПЕТ-45.ТР1.Т", t.NamePath);
			Assert.IsType<CItem4M>(t);
			Assert.Equal(OPCAccess.ReadOnly, ((CItem) t).accessRights);
			// GeneratePrefix puts the channel name and an underscore before the item name.
			// TranslateNames then turns the name into Latin letters, giving TR1_T. The indexed
			// item with key 054[6] is named БД[6].
			dev.GeneratePrefix = true;
			Assert.Equal("Шина M4.ПЕТ-45.ТР1.ТР1_Т", t.NamePath);
			dev.TranslateNames = true;
			Assert.Equal("TR1_T", t.Name);
			var idx = cfg.Leafs[1].Leafs[0].Leafs.Single(c => c.Name == "0").Leafs.Single(i => i.Key == "054[6]");
			Assert.Equal("Шина СПСеть.ГЕТ-60.0.БД[6]", idx.NamePath);
		}

		[Fact]
		public void UnknownElementsAreReportedAndLeftOut() {
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<CConfig Name=\"К\"><CBus4 Name=\"Ш\" ConnectionType=\"modem\" ReadTimeout=\"1\" ModemName=\"\" PhoneNumber=\"\" RadiusHost=\"\" RadiusPort=\"1\" RadiusUser=\"\" RadiusPassword=\"\" RadiusAdapter=\"\" RadiusLine=\"1\">"
				+ "<CDevice Name=\"X\" Model=\"НЕТ-1\" Address=\"1\" TranslateNames=\"false\" GeneratePrefix=\"false\" /></CBus4></CConfig>");
			var warnings = new System.Collections.Generic.List<string>();
			// An unknown model is reported through the callback as entity and message and is left
			// out of the tree, and loading does not mark the configuration modified. A file whose
			// root is not a configuration throws.
			var cfg = new CConfig(file, (entity, message, extra) => warnings.Add(entity + ": " + message));
			Assert.Equal("X: элемент не поддерживается и пропущен", warnings.Single());
			Assert.Empty(cfg.Leafs[0].Leafs);
			Assert.False(cfg.Modified);
			File.WriteAllText(file, "<other/>");
			Assert.Throws<Exception>(() => new CConfig(file, null));
			File.Delete(file);
		}
	}
}
