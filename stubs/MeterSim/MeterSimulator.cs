// Stand-in for a meter (a device): plays one meter of a model of the catalogue at an address on a
// serial line, answering the M4 or SPBus frames from its own values, taking writes (refusing those
// to read-only parameters, to protected M4 meters and values out of range) and keeping a clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;
using Galsanor.Meters;

namespace MeterSim {
	public class MeterSimulator : IDisposable {
		static readonly Encoding text = Encoding.GetEncoding(866);
		static readonly string[] readOnly = { "serial", "devInfo", "model", "КСБД", "Устр", "ИП" };

		public readonly Meter Meter;
		public readonly byte Address;
		readonly SerialPortEx.SerialPort port;
		/// <summary>
		/// Values written to the meter are kept only in this dictionary for the life of the
		/// process, so every run starts again from the initial values in Value.
		/// </summary>
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		readonly HashSet<string> opers = new HashSet<string>();
		readonly List<byte> rx = new List<byte>();
		volatile bool running = true;

		/// <summary>
		/// Requests answered so far.
		/// </summary>
		public int Requests;

		public MeterSimulator(Meter meter, byte address, string devicePath, bool writeProtected = false) {
			Meter = meter;
			Address = address;
			if (meter.Tags.Find("ОБЩ", "ЗАЩ") is TagDef d) values[key(0, d.Ordinal, null)] = writeProtected ? 1u : 0u;
			port = new SerialPortEx.SerialPort(devicePath, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One) { ReadTimeout = 200 };
			port.Open();
			new Thread(run) { IsBackground = true, Name = "meter " + meter.Caption }.Start();
		}

		public void Dispose() {
			running = false;
			port.Close();
		}

		static string key(int ch, int ord, int? index) { return ch + "/" + ord + "/" + index; }

		TagDef find(int ch, int ord, int? index) {
			return Meter.Tags.All.FirstOrDefault(d => d.Ordinal == ord && ch >= d.ChannelDef.Start && ch < d.ChannelDef.Start + d.ChannelDef.Count
				&& (index == null || (d as DataTagDef6)?.Index == index));
		}

		/// <summary>
		/// The value the meter holds: what was written, else its own initial value.
		/// </summary>
		public object Value(TagDef d, int ch) {
			int? index = (d as DataTagDef6)?.Index;
			if (values.TryGetValue(key(ch, d.Ordinal, index), out object v)) return v;
			var now = DateTime.Now;
			switch (d.Kind == TagKind.Current ? "current" : d.Name + index) {
				// Current values are not measured but worked out from the kind of quantity, the
				// channel and the clock's seconds. For example, a temperature on channel 2 read at
				// second 30 gives 20 + 2 + 0.30 = 22.3, rounded to two decimals.
				case "current": return (float) Math.Round((d.StdVar == StdVar.T ? 20 : d.StdVar == StdVar.P ? 0.5 : 10) + ch + now.Second / 100.0, 2);
				// The identity answers below are fixed texts built only from the address and the
				// model's caption, so every simulated meter of a model reports the same serial,
				// version and database checksum.
				case "ИД": return "ПРОБА-" + Address;
				case "СР": return Address.ToString();
				case "serial": case "ИП1": return "12345";
				case "devInfo": return "версия 1.2";
				case "model": case "ИП0": return Meter.Caption;
				case "Устр": return Meter.Caption + " версия 1.2";
				case "КСБД": return new byte[] { 0xAB, 0xCD };
				case "БД6": return "ABCD";
				case "дата": return now.ToString("dd.MM.yy");
				case "время": return now.ToString("HH:mm:ss");
				case "ду": return "50";
				default: return "0";
			}
		}

		/// <summary>
		/// Takes a written value: null when taken, else the reason it was refused.
		/// </summary>
		string write(TagDef d, int ch, string value, byte oper) {
			if (readOnly.Contains(d.Name)) return "не вводится: параметр только для чтения";
			if (d.Name == "ЧР" && (!int.TryParse(value, out int h) || h < 0 || h > 23)) return "значение вне диапазона 0..23";
			object v = value;
			if (d.ElementType == typeof(uint)) {
				if (!uint.TryParse(value, out uint u)) return "значение должно быть целым";
				v = u;
			}
			string k = key(ch, d.Ordinal, (d as DataTagDef6)?.Index);
			values[k] = v;
			if (oper == 1) opers.Add(k); else if (oper == 0) opers.Remove(k);
			return null;
		}

		bool isProtected => Meter.Tags.Find("ОБЩ", "ЗАЩ") is TagDef d && Convert.ToString(Value(d, 0)) == "1";

		void run() {
			var buf = new byte[512];
			while (running) {
				try {
					int n = port.Read(buf, 0, buf.Length);
					rx.AddRange(buf.Take(n));
				} catch (TimeoutException) {
					continue;
				} catch {
					return;
				}
				byte[] reply;
				while ((reply = Meter is Galsanor6 ? nextSPBus() : nextM4()) != null) {
					Interlocked.Increment(ref Requests);
					if (reply.Length > 0) port.Write(reply, 0, reply.Length);
				}
			}
		}

		// ---------------------------------------------------------------- M4

		/// <summary>
		/// Takes the next whole request from what was received and answers it; an empty answer for
		/// one to another address, null while no whole request is there.
		/// </summary>
		byte[] nextM4() {
			var a = rx.ToArray();
			for (int start = 0; start < a.Length; start++) {
				int len = a[start] == M4Packet.DLE ? frameLength(a, start) : -1;
				if (len < 0) continue;
				rx.RemoveRange(0, start + len);
				var req = M4Packet.Parse(a, start, len);
				if (req.NT != Address && req.NT != 0xFF) return new byte[0];
				var rsp = new M4Packet { NT = Address, Extended = req.Extended, ID = req.ID };
				try {
					answerM4(req, rsp);
				} catch (M4Error e) {
					rsp = new M4Packet { NT = Address, FunctionCode = M4Opcode.Error, Data = new[] { (byte) e.Code } };
				}
				return rsp.AsByteArray();
			}
			if (rx.Count > 1024) rx.RemoveRange(0, rx.Count - 1024);
			return null;
		}

		/// <summary>
		/// The length of the whole, valid frame at start, or -1.
		/// </summary>
		static int frameLength(byte[] a, int start) {
			if (a.Length - start < 5) return -1;
			if (a[start + 2] == (byte) M4Opcode.Extended) {
				if (a.Length - start < 7) return -1;
				int len = (a[start + 5] | (a[start + 6] << 8)) + 9;
				if (a.Length - start < len) return -1;
				try { M4Packet.Parse(a, start, len); return len; } catch (FormatException) { return -1; }
			}
			for (int k = start + 4; k < a.Length; k++) {
				if (a[k] == (byte) M4Opcode.End && a[k - 1] == Galsanor4.Checksum8(a, start + 1, k - start - 2)) return k - start + 1;
			}
			return -1;
		}

		class M4Error : Exception {
			public readonly ErrorCode Code;
			public M4Error(ErrorCode code) { Code = code; }
		}

		static ErrorCode codeOf(string refusal) {
			return refusal.StartsWith("не вводится") ? ErrorCode.WriteProtected : ErrorCode.InvalidValue;
		}

		void answerM4(M4Packet req, M4Packet rsp) {
			var d = req.Data;
			var m4 = Meter as Galsanor4;
			switch (req.FunctionCode) {
				case M4Opcode.SessionStart:
					rsp.FunctionCode = M4Opcode.SessionStart;
					rsp.Data = new[] { (byte) m4.ModelCode, (byte) (m4.ModelCode >> 8), (byte) 1 };
					return;
				case M4Opcode.ReadFlash when Meter is Galsanor4L:
					rsp.FunctionCode = M4Opcode.ReadFlash;
					rsp.Data = memory(TagKind.Parameter, (d[0] | (d[1] << 8)) * M4Protocol.FLASH_PAGE, M4Protocol.FLASH_PAGE);
					return;
				case M4Opcode.ReadRam when Meter is Galsanor4L:
					rsp.FunctionCode = M4Opcode.ReadRam;
					rsp.Data = memory(TagKind.Current, d[0] | (d[1] << 8), M4Protocol.RAM_BLOCK);
					return;
				case M4Opcode.WriteParam when Meter is Galsanor4L: {
						var def = find(d[0], d[1] | (d[2] << 8), null) ?? throw new M4Error(ErrorCode.UnknownParameter);
						var refused = write(def, d[0], text.GetString(d, 4, d.Length - 4), d[3]);
						if (refused != null) throw new M4Error(codeOf(refused));
						rsp.FunctionCode = M4Opcode.WriteParam;
						rsp.Data = new byte[0];
						return;
					}
				case M4Opcode.NormRead when Meter is Galsanor4M:
					rsp.FunctionCode = M4Opcode.NormRead_Rsp;
					rsp.Data = tags(d).SelectMany(t => t).SelectMany(p => {
						var def = find(p.ch, p.ord, null);
						if (def == null) return Galsanor4M.MakeTag(Galsanor4M.TAG_ERR, new[] { (byte) ErrorCode.UnknownParameter });
						var v = Value(def, p.ch);
						return Galsanor4M.MakeTag(v).Concat(Galsanor4M.MakeTag(Galsanor4M.TAG_FLAGS,
							new[] { (byte) (opers.Contains(key(p.ch, p.ord, null)) ? 1 : 0) })).ToArray();
					}).ToArray();
					return;
				case M4Opcode.NormWrite when Meter is Galsanor4M: {
						var result = new List<byte>();
						var t = tags(d);
						for (int i = 0; i + 2 < t.Count; i += 3) {
							var p = t[i][0];
							var def = find(p.ch, p.ord, null);
							Galsanor4M.ParseTag(t[i + 1][0].raw, 0, out object v);
							string refused = def == null ? "нет" : isProtected && def.Name != "ЗАЩ" ? "не вводится" : write(def, p.ch, Convert.ToString(v), t[i + 2][0].raw[2]);
							result.AddRange(refused == null ? Galsanor4M.MakeTag(Galsanor4M.TAG_ACK, new byte[] { 0 })
								: Galsanor4M.MakeTag(Galsanor4M.TAG_ERR, new[] { (byte) (def == null ? ErrorCode.UnknownParameter : codeOf(refused)) }));
						}
						rsp.FunctionCode = M4Opcode.NormWrite_Rsp;
						rsp.Data = result.ToArray();
						return;
					}
				case M4Opcode.ArchiveRead when Meter is Galsanor4M: {
						var t = tags(d);
						var p = t[0][0];
						var def = find(p.ch, p.ord, null);
						if (def == null || def.Kind != TagKind.Archive) throw new M4Error(ErrorCode.UnknownParameter);
						Galsanor4M.ParseTag(t[1][0].raw, 0, out object from);
						Galsanor4M.ParseTag(t[2][0].raw, 0, out object to);
						rsp.FunctionCode = M4Opcode.ArchiveRead_Rsp;
						rsp.Data = Archive(p.ch, M4Protocol.FromMeterTime((uint) from), M4Protocol.FromMeterTime((uint) to))
							.SelectMany(r => Galsanor4M.MakeTag(M4Protocol.MeterTime(r.Key)).Concat(Galsanor4M.MakeTag(r.Value))).ToArray();
						return;
					}
				default:
					throw new M4Error(ErrorCode.UnknownFunction);
			}
		}

		/// <summary>
		/// The hourly archive: a record at each whole hour from..to up to the meter's clock, 1000 at most.
		/// </summary>
		public IEnumerable<KeyValuePair<DateTime, float>> Archive(int ch, DateTime from, DateTime to) {
			var t = new DateTime(from.Year, from.Month, from.Day, from.Hour, 0, 0);
			if (t < from) t = t.AddHours(1);
			for (int n = 0; t <= to && t <= DateTime.Now && n < 1000; t = t.AddHours(1), n++) {
				// Archive values are not recorded but computed from the channel and the hours
				// since the start of 2000, so an hour always gives the same value. For example, 5
				// January 2000 03:00 is 99 hours on, giving 99 % 100 / 10 = 9.9, plus 1 on channel
				// 1 = 10.9.
				yield return new KeyValuePair<DateTime, float>(t, ch + (float) ((t - new DateTime(2000, 1, 1)).TotalHours % 100) / 10);
			}
		}

		/// <summary>
		/// The tags of a request, each with its raw bytes and, for a PNUM, its channel and number.
		/// </summary>
		static List<(int ch, int ord, byte[] raw)[]> tags(byte[] d) {
			var list = new List<(int, int, byte[])[]>();
			for (int j = 0; j < d.Length;) {
				int n = Galsanor4M.ParseTag(d, j, out object v);
				var raw = d.Skip(j).Take(n).ToArray();
				var b = v as byte[];
				list.Add(new[] { d[j] == Galsanor4M.TAG_PNUM ? ((b[0] << 8) | b[1], (b[2] << 8) | b[3], raw) : (0, 0, raw) });
				j += n;
			}
			return list;
		}

		/// <summary>
		/// The bytes of the older meter's memory: settings as text in flash, current values as floats in RAM.
		/// </summary>
		byte[] memory(TagKind kind, int from, int count) {
			var mem = new byte[count];
			foreach (var def in Meter.Tags.All.OfType<TagDef4L>().Where(t => (t.Kind == TagKind.Parameter) == (kind == TagKind.Parameter))) {
				for (int ch = def.ChannelDef.Start; ch < def.ChannelDef.Start + def.ChannelDef.Count; ch++) {
					var v = Value(def, ch);
					var bytes = kind == TagKind.Parameter ? text.GetBytes(Convert.ToString(v)).Take(TagDef4L.TEXT_SLOT).ToArray()
						: BitConverter.GetBytes(Convert.ToSingle(v, CultureInfo.InvariantCulture));
					int at = def.MemoryAddress(ch) - from;
					for (int i = 0; i < bytes.Length; i++) if (at + i >= 0 && at + i < count) mem[at + i] = bytes[i];
				}
			}
			return mem;
		}

		// ---------------------------------------------------------------- SPBus

		byte[] nextSPBus() {
			var a = rx.ToArray();
			int soh = SPBusPacket.FindMarker(a, 0, a.Length, 0x10, 0x01);
			if (soh < 0) return null;
			int etx = SPBusPacket.FindMarker(a, soh + 2, a.Length - soh - 2, 0x10, 0x03);
			if (etx < 0 || a.Length < etx + 4) return null;
			rx.RemoveRange(0, etx + 4);
			SPBusPacket req;
			try {
				req = SPBusPacket.Parse(a, soh, SPBusPacket.ParseFlags.CheckCrc);
			} catch (FormatException) {
				return new byte[0];
			}
			if (req.DAD != null && req.DAD != Address) return new byte[0];
			var rsp = new SPBusPacket { DAD = req.SAD, SAD = req.DAD == null ? (byte?) null : Address, DataHead = req.DataHead };
			try {
				answerSPBus(req, rsp);
			} catch (ArgumentException e) {
				rsp.Func = SPBusFunc.Error;
				rsp.Records.Clear();
				rsp.Records.Add(new SPBusRecord(e.Message));
			}
			return rsp.AsByteArray();
		}

		TagDef find6(List<string> f, int? index) {
			return find(int.Parse(f[0]), int.Parse(f[1]), index) ?? throw new ArgumentException("нет параметра " + f[0] + " " + f[1]);
		}

		void answerSPBus(SPBusPacket req, SPBusPacket rsp) {
			switch (req.Func) {
				case SPBusFunc.ReadTags:
					rsp.Func = SPBusFunc.TagValues;
					foreach (var r in req.Records) {
						var def = find6(r.Fields, null);
						if ((def as DataTagDef6)?.Index != null) def = find6(r.Fields, 0);
						rsp.Records.Add(new SPBusRecord(r.Fields[0], r.Fields[1]));
						rsp.Records.Add(new SPBusRecord(Convert.ToString(Value(def, int.Parse(r.Fields[0])), CultureInfo.InvariantCulture), def.Units));
					}
					return;
				case SPBusFunc.ReadIndexTags: {
						var f = req.Records[0].Fields;
						find6(f, null);
						rsp.Func = SPBusFunc.IndexTagValues;
						rsp.Records.Add(req.Records[0]);
						for (int i = int.Parse(f[2]); i < int.Parse(f[2]) + int.Parse(f[3]); i++) {
							var def = find(int.Parse(f[0]), int.Parse(f[1]), i);
							rsp.Records.Add(def == null ? new SPBusRecord("", "") : new SPBusRecord(Convert.ToString(Value(def, int.Parse(f[0]))), def.Units));
						}
						return;
					}
				case SPBusFunc.WriteTag: {
						var f = req.Records[0].Fields;
						var def = find6(f, f[2] == "" ? (int?) null : int.Parse(f[2]));
						rsp.Func = SPBusFunc.WriteResult;
						rsp.Records.Add(new SPBusRecord(write(def, int.Parse(f[0]), f[3], (byte) (f[5] == "*" ? 1 : 0xFF)) ?? ""));
						return;
					}
				case SPBusFunc.ReadArchive: {
						var f = req.Records[0].Fields;
						var def = find6(f, null);
						if (def.Kind != TagKind.Archive) throw new ArgumentException("параметр " + f[1] + " не архивный");
						rsp.Func = SPBusFunc.ArchiveValues;
						rsp.Records.Add(req.Records[0]);
						foreach (var r in Archive(int.Parse(f[0]), DateTime.ParseExact(f[2], SPBusProtocol.TIME_FORMAT, null), DateTime.ParseExact(f[3], SPBusProtocol.TIME_FORMAT, null))) {
							rsp.Records.Add(new SPBusRecord(r.Key.ToString(SPBusProtocol.TIME_FORMAT), r.Value.ToString(CultureInfo.InvariantCulture), def.Units));
						}
						return;
					}
				default:
					throw new ArgumentException("функция не поддерживается");
			}
		}
	}
}
