/*
 * Exercises ConfiguratorAPI against simulated meters reached over modem lines. It covers detecting
 * the meter family, attaching, reading tags singly and in batches, writing, device information,
 * and saving and reading parameter files. xUnit passes in the MeterLines fixture, which holds the
 * simulators and the line list; the constructor reinstalls those lines because other tests in the
 * modem collection replace them. A test dials a line by name and attaches to get a ConnectionData
 * with the meter and protocol, then calls the API with them. The simulators count requests, so
 * batching can be checked.
 */
using System;
using System.IO;
using System.Linq;
using Configurator.API;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Meters;
using Xunit;

namespace Galsanor.Tests {
	[Collection("modem")]
	public class ConfiguratorTests {
		readonly MeterLines lines;
		readonly ConfiguratorAPI api = new ConfiguratorAPI();

		public ConfiguratorTests(MeterLines lines) {
			this.lines = lines;
			MeterLines.SetLines(lines.Lines);
		}

		/// <summary>
		/// Dials number 101 on the named line and opens the connection; each caller disposes of it
		/// through using.
		/// </summary>
		TapiModemConnection dial(string line) {
			var c = new TapiModemConnection(3000, line, "101");
			c.Open();
			return c;
		}

		ConnectionData attach(TapiModemConnection c, Meter m) {
			return api.AttachToMeter(m, c, false, null, null);
		}

		[Fact]
		public void DetectsEachFamilyAndNothingWhereNoMeterAnswers() {
			using (var c = dial("Line 4M")) Assert.IsType<TPET_45>(api.DetectMeter(c, ConnectionBusType.AutoDetect, BaudRate.NONE, false, null, null));
			using (var c = dial("Line 6")) Assert.IsType<TGET_60>(api.DetectMeter(c, ConnectionBusType.SPbus, BaudRate.NONE, false, null, null));
			using (var c = dial("Line 4L")) {
				// A bus given as SPBus is not asked in M4.
				Assert.Null(api.DetectMeter(c, ConnectionBusType.SPbus, BaudRate.NONE, false, null, null));
			}
		}

		[Fact]
		public void AttachReadsIdentityAndProtection() {
			using (var c = dial("Line 4M")) {
				var cd = attach(c, new TPET_45());
				// Attaching reads the identity, the serial number and the protection state from
				// the meter, and it picks M4Protocol for this family.
				Assert.Equal("ПРОБА-4", cd.Id);
				Assert.Equal("12345", cd.SerialNumber);
				Assert.False(cd.IsProtected);
				Assert.IsType<M4Protocol>(cd.protocol);
			}
			using (var c = dial("Line 6")) {
				var cd = attach(c, new TGET_60());
				Assert.Equal("ГЕТ-60 версия 1.2", cd.Id);
				Assert.IsType<TGET_60>(cd.meter);
			}
			// A separate simulator with writeProtected set runs on the Pty's far end. The extra
			// line is appended to the fixture's list, and the constructor restores the plain list
			// for the next test.
			using (var pty = new Pty())
			using (new MeterSim.MeterSimulator(new TPET_45(), 1, pty.Far, writeProtected: true)) {
				pty.Device.Close();
				MeterLines.SetLines(lines.Lines + ";Line P=" + pty.Near);
				using (var c = dial("Line P")) Assert.True(attach(c, new TPET_45()).IsProtected);
			}
		}

		[Fact]
		public void TagListsAndRowsFollowTheCatalogue() {
			var m = new TGET_60();
			var groups = api.GetDbTags(m).ToArray();
			Assert.Equal(new[] { "0", "т1", "т2", "п" }, groups.Select(g => g[0].Channel.Name));
			// 026, 054 and 099 are groups; process values and archives are not listed.
			Assert.Equal(3, groups[0].OfType<DataTag6Container>().Count());
			Assert.Equal("054", groups[0].OfType<DataTag6Container>().ElementAt(1).Address);
			// GetDataTagsFromMeter expands the catalogue into 15 tags, with container elements
			// addressed as group[index], such as 054[6]. GetTableRowsArray gives the same number
			// of rows.
			var tags = api.GetDataTagsFromMeter(m);
			Assert.Equal(15, tags.Length);
			Assert.Contains(tags, t => t.Address == "054[6]");
			var rows = api.GetTableRowsArray(m).ToArray();
			Assert.Equal(15, rows.Length);
			// rowValues returns channel, address, an empty field, unit, description, the number
			// passed in, another empty field and a flag.
			Assert.Equal(new object[] { "т1", "030", "", "мм", "диаметр трубы", 12, "", true }, rows[12].rowValues(12));
			Assert.Equal("сведения о базе данных", rows[5].rowValues(5)[4]);
			// A channel named by a digit: only the channel name that starts the address is cut off.
			var digit = new DataTag(new DataTagDef6(new ChannelDef("", 1, 2, "трубопровод", "трубопровод"), 101, "Т", "температура", "°C", TagKind.Current), 1);
			Assert.Equal("101", new DataRow6(m, digit).rowValues(0)[1]);

			var rows4 = api.GetTableRowsArray(new TPET_45()).ToArray();
			// On the M4 family, the first row gives its channel and tag name as a pair.
			Assert.Equal(("ОБЩ", "ИД"), rows4[0].GetChannelAndName());
		}

		[Fact]
		public void RefreshReadsEachFamilyPlainAndIndexed() {
			// TTEP_40 is refreshed without attaching, through an M4Protocol built directly on the
			// open connection.
			using (var c = dial("Line 4L")) {
				var m = new TTEP_40();
				var tags = api.GetDataTagsFromMeter(m);
				api.RefreshTags(new M4Protocol(BaudRate.NONE) { connection = c }, m, tags, false, false, null, null);
				Assert.Equal("ПРОБА-3", tags.Single(t => t.Name == "ИД").Value);
				Assert.Equal("50", tags.First(t => t.Name == "ду").Value);
			}
			using (var c = dial("Line 4M")) {
				var cd = attach(c, new TPET_45());
				var tags = api.GetDataTagsFromMeter(cd.meter);
				api.RefreshTags(cd.protocol, cd.meter, tags, true, false, null, null);
				Assert.Equal("12345", tags.Single(t => t.Name == "serial").Value);
				Assert.Equal(new byte[] { 0xAB, 0xCD }, tags.Single(t => t.Name == "КСБД").Value);
				Assert.Equal(0u, tags.Single(t => t.Name == "ЗАЩ").Value);
			}
			using (var c = dial("Line 6")) {
				var cd = attach(c, new TGET_60());
				var tags = api.GetDataTagsFromMeter(cd.meter);
				api.RefreshTags(cd.protocol, cd.meter, tags, true, false, null, null);
				// On this family, indexed elements such as 054[6] and 099[1] come back as strings.
				Assert.Equal("ABCD", tags.Single(t => t.Address == "054[6]").Value);
				Assert.Equal("12345", tags.Single(t => t.Address == "099[1]").Value);
				// Clearing the value first shows that RefreshTag alone fills it in again, along
				// with its unit.
				var du = tags.Single(t => t.Address == "т2030");
				du.Value = null;
				api.RefreshTag(cd.protocol, cd.meter, du, true, false, null, null);
				Assert.Equal("50", du.Value);
				Assert.Equal("мм", du.EU);
			}
		}

		[Fact]
		public void ReadsGoInBatchesOf32AndRunsOfIndexes() {
			using (var c = dial("Line 6")) {
				var cd = attach(c, new TGET_60());
				var du = cd.meter.Tags.Find("т", "030");
				// Forty copies of one tag cost two requests, which fits batches of up to 32: 32 +
				// 8.
				var many = Enumerable.Range(0, 40).Select(i => new DataTag(du, 2)).ToArray();
				int before = lines.Sim6.Requests;
				api.RefreshTags(cd.protocol, cd.meter, many, true, false, null, null);
				Assert.Equal(2, lines.Sim6.Requests - before);
				Assert.All(many, t => Assert.Equal("50", t.Value));

				// 054[0], 054[1] form one run, 054[6] breaks it; 099[0..1] is another.
				var indexed = api.GetDataTagsFromMeter(cd.meter).Where(t => t.Index != null && t.Ordinal != 26).ToArray();
				before = lines.Sim6.Requests;
				api.RefreshTags(cd.protocol, cd.meter, indexed, true, false, null, null);
				Assert.Equal(3, lines.Sim6.Requests - before);
			}
			using (var c = dial("Line 4M")) {
				var cd = attach(c, new TPET_45());
				// The M4 family batches the same way: 33 tags give 32 + 1, which is two requests.
				var many = Enumerable.Range(0, 33).Select(i => new DataTag(cd.meter.Tags.Find("ОБЩ", "ИД"))).ToArray();
				int before = lines.Sim4M.Requests;
				api.RefreshTags(cd.protocol, cd.meter, many, true, false, null, null);
				Assert.Equal(2, lines.Sim4M.Requests - before);
			}
		}

		[Fact]
		public void WritesAreTakenOrRefusedWithTheirShortMessage() {
			using (var c = dial("Line 4M")) {
				var cd = attach(c, new TPET_45());
				var hour = new DataTag(cd.meter.Tags.Find("ОБЩ", "ЧР"));
				// WriteTag returns an empty string on success. Reading the tag back gives 9 and
				// marks it Oper.
				Assert.Equal("", api.WriteTag(cd.meter, cd.protocol, hour, "9", true, false, null, null));
				api.RefreshTag(cd.protocol, cd.meter, hour, false, false, null, null);
				Assert.Equal("9", hour.Value);
				Assert.True(hour.Oper);
				// An out-of-range value and a write to the protected serial tag are refused with a
				// short message rather than an exception.
				Assert.Equal("недопустимое значение", api.WriteTag(cd.meter, cd.protocol, hour, "25", null, false, null, null));
				Assert.Equal("защита от записи", api.WriteTag(cd.meter, cd.protocol, new DataTag(cd.meter.Tags.Find("ОБЩ", "serial")), "1", null, false, null, null));
			}
			using (var c = dial("Line 6")) {
				var cd = attach(c, new TGET_60());
				var tags = api.GetDataTagsFromMeter(cd.meter);
				var du = tags.Single(t => t.Address == "т1030");
				Assert.Equal("", api.WriteTag(cd.meter, cd.protocol, du, "65", null, false, null, null));
				api.RefreshTag(cd.protocol, cd.meter, du, false, false, null, null);
				Assert.Equal("65", du.Value);
				Assert.Equal("защита от записи", api.WriteTag(cd.meter, cd.protocol, tags.Single(t => t.Address == "008"), "x", null, false, null, null));
				Assert.Equal("недопустимое значение", api.WriteTag(cd.meter, cd.protocol, tags.Single(t => t.Address == "025"), "30", null, false, null, null));
			}
			using (var c = dial("Line 4L")) {
				var m = new TTEP_40();
				var p = new M4Protocol(BaudRate.NONE) { connection = c };
				var id = new DataTag(m.Tags.Find("ОБЩ", "ИД"));
				api.RefreshTag(p, m, id, true, false, null, null);
				Assert.Equal("", api.WriteTag(m, p, id, "НОВЫЙ", null, false, null, null));
				api.RefreshTag(p, m, id, true, false, null, null);
				Assert.Equal("НОВЫЙ", id.Value);
				// On the 4L family an accepted write still returns an empty string, but a refused
				// one throws an ECommException whose message holds the refusal text.
				var ex = Assert.Throws<ECommException>(() => api.WriteTag(m, p, new DataTag(m.Tags.Find("ОБЩ", "model")), "X", null, false, null, null));
				Assert.Contains("защита от записи", ex.Message);
			}
		}

		[Fact]
		public void DeviceInformationVersionModeAndProtection() {
			using (var c = dial("Line 4M")) {
				var cd = attach(c, new TPET_45());
				var info = api.GetDeviceInfo(cd.meter, cd.protocol, cd.Id, false, null, null);
				Assert.Contains("ПЕТ-45 мод. ПЕТ-45", info);
				Assert.Contains("Заводской номер: 12345", info);
				Assert.Contains("Контрольная сумма БД: CDAB", info);
				Assert.Equal(new[] { "версия 1.2", "12345" }, api.GetDeviceVersion(cd.meter, cd.protocol, cd.Id, false, null, null));
			}
			using (var c = dial("Line 6")) {
				var cd = attach(c, new TGET_60());
				Assert.Contains("Контрольная сумма БД: ABCD", api.GetDeviceInfo(cd.meter, cd.protocol, cd.Id, false, null, null));
				Assert.Equal(new[] { "ГЕТ-60", "12345" }, api.GetDeviceVersion(cd.meter, cd.protocol, cd.Id, false, null, null));
				// GetDeviceOperatingMode gives two lines for this meter, and GetDeviceProtection
				// returns the identity string.
				Assert.Equal(2, api.GetDeviceOperatingMode(cd.meter, cd.protocol, cd.Id, false, null, null).Length);
				Assert.Equal(new[] { "ГЕТ-60 версия 1.2" }, api.GetDeviceProtection(cd.meter, cd.protocol, cd.Id, false, null, null));
				// The simulator's clock is expected to read today's local date.
				Assert.Equal(DateTime.Now.Date, cd.protocol.GetDeviceClock(cd.meter, null, null).Date);
			}
		}

		[Fact]
		public void ParameterFileGivesBackWhatWasSaved() {
			var m = new TGET_60();
			var tags = api.GetDataTagsFromMeter(m);
			// Every tag gets a distinct value v0, v1 and so on, so a read-back in the wrong order
			// would fail the comparison.
			var values = tags.Select((t, i) => "v" + i).ToArray();
			var eus = tags.Select(t => t.EU).ToArray();
			string file = Path.GetTempFileName();
			// SaveFile takes the values, oper flags and units in tag order. Note that it takes the
			// serial 777 before the id ID-1, while GetIdAndSerialFromFile returns the id first.
			Assert.True(api.SaveFile(m, values, new bool[tags.Length], eus, tags, file, "test", "777", "ID-1"));
			Assert.IsType<TGET_60>(api.GetMeterFromFile(file));
			Assert.Equal(("ID-1", "777"), api.GetIdAndSerialFromFile(file));
			var (back, opers, backEus) = api.ReadFile(m, tags, file);
			Assert.Equal(values, back);
			Assert.Equal(eus, backEus);
			// Group 054 is written with Ordinal="54", without the leading zero.
			Assert.Contains("<TagGroup Ordinal=\"54\" Name=\"БД\">", File.ReadAllText(file));

			var m4 = new TPET_45();
			var tags4 = api.GetDataTagsFromMeter(m4);
			var opers4 = tags4.Select(t => t.Name == "ЧР").ToArray();
			// Only the ЧР tag is marked oper here, and the flags must survive the round trip.
			api.SaveFile(m4, tags4.Select(t => t.Name).ToArray(), opers4, tags4.Select(t => t.EU).ToArray(), tags4, file, "", "", "");
			Assert.Equal(opers4, api.ReadFile(m4, tags4, file).Item2);

			File.WriteAllText(file, "not a parameter file");
			// A file that doesn't parse ends in a plain Exception with a fixed message.
			Assert.Equal("Ошибка при обработке файла!", Assert.Throws<Exception>(() => api.GetMeterFromFile(file)).Message);
			File.Delete(file);
		}

		[Fact]
		public void OldFormatFileIsRead() {
			// The sample file is expected next to the test assembly.
			string file = Path.Combine(Path.GetDirectoryName(typeof(ConfiguratorTests).Assembly.Location), "sample-old4.txt");
			var m = api.GetMeterFromFileOld4(file);
			Assert.IsType<TTEP_40>(m);
			Assert.Equal("00731", api.GetSerialNumberFromFileOld4(file));
			var tags = api.GetDataTagsFromMeter(m);
			var (values, opers) = api.ReadFileOld4(m, tags, file);
			// Tags are found by channel and name. ТР1 ВП reads 120 and is oper, while ТР2 ВП comes
			// back as #н/д.
			int i = Array.FindIndex(tags, t => t.Channel.Name == "ТР1" && t.Name == "ВП");
			Assert.Equal("120", values[i]);
			Assert.True(opers[i]);
			Assert.Equal("КОТЕЛЬНАЯ-3", values[0]);
			Assert.Equal("#н/д", values[Array.FindIndex(tags, t => t.Channel.Name == "ТР2" && t.Name == "ВП")]);
		}

		[Fact]
		public void RetryRetriesThenThrowsAllFailures() {
			int calls = 0;
			// Retry.Do calls the action until it returns; here it fails twice and returns 3 on the
			// third call.
			Assert.Equal(3, Retry.Do(() => { if (++calls < 3) throw new InvalidOperationException("try " + calls); return calls; }, TimeSpan.Zero));
			calls = 0;
			// The last argument, 4, caps the calls, and when all of them fail, the four exceptions
			// come back together in one AggregateException.
			var all = Assert.Throws<AggregateException>(() => Retry.Do(() => { calls++; throw new InvalidOperationException(); }, TimeSpan.Zero, 4));
			Assert.Equal(4, calls);
			Assert.Equal(4, all.InnerExceptions.Count);
		}

		[Fact]
		public void DeviceErrorsAndSilenceEndInCommErrors() {
			using (var c = dial("Line 4L")) {
				// An older meter answers an extended request with an Error frame.
				var ex = Assert.Throws<ECommException>(() => new M4Protocol(BaudRate.NONE) { connection = c }.readTagsM4(null, 0xFF, new[] { 0 }, new[] { 3 }, out _));
				Assert.Equal("ошибка прибора: функция не поддерживается", ex.Message);
			}
			using (var c = dial("Line 6")) {
				var p = new Galsanor.Comms.Protocols.SPBus.SPBusProtocol(true) { connection = c };
				Assert.Throws<ECommException>(() => p.readTags(null, null, "", new[] { 0 }, new[] { 777 }, out _, out _));
				// Another address: no meter answers, and a refresh gives up after its second try.
				var m = new TGET_60();
				c.ReadTimeout = 300;
				var tag = new DataTag(m.Tags.Find("0", "025"));
				// A direct readTags to address 9 surfaces the Timeout, but RefreshTag turns the
				// repeated silence into a plain Exception with its own message.
				Assert.Equal(CommError.Timeout, Assert.Throws<ECommException>(() => p.readTags(0, 9, "", new[] { 0 }, new[] { 25 }, out _, out _)).Error);
				Assert.Equal("Соединение было разорвано", Assert.Throws<Exception>(() => api.RefreshTag(p, m, tag, true, true, 0, 9)).Message);
			}
		}
	}
}
