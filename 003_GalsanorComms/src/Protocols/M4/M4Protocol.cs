using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Galsanor.Utils;

namespace Galsanor.Comms.Protocols.M4 {
	/// <summary>
	/// Error codes of M4 meters, in an Error frame or an ERR tag.
	/// </summary>
	public enum ErrorCode : byte {
		[Description("функция не поддерживается")] UnknownFunction = 1,
		[Description("нет такого параметра")] UnknownParameter = 2,
		[Description("защита от записи")] WriteProtected = 3,
		[Description("недопустимое значение")] InvalidValue = 4,
		[Description("ошибка в запросе")] BadRequest = 5
	}

	/// <summary>
	/// One parameter to write: a null value clears it, a null oper leaves the operator flag as it is.
	/// </summary>
	public class TagWriteData {
		public int channel;
		public int ordinal;
		public object value;
		public bool? oper;
	}

	/// <summary>
	/// The M4 bus protocol. Device address 0xFF reaches whichever meter is on a direct line.
	/// Tagged parameters go in extended frames as PNUM tags (channel and number, two bytes each, high
	/// first); the reply gives each its value and a FLAGS tag (bit 0: operator parameter), or an ERR
	/// tag. Older meters are read from memory in legacy frames: 64-byte flash pages, 16 bytes of RAM.
	/// </summary>
	public class M4Protocol : Protocol {
		public const int FLASH_PAGE = 64, RAM_BLOCK = 16;
		static readonly Encoding text = Encoding.GetEncoding(866);
		readonly BaudRate baud;
		byte packetId;
		readonly Dictionary<(byte, int), byte[]> flashCache = new Dictionary<(byte, int), byte[]>();

		public M4Protocol(BaudRate baud) {
			this.baud = baud;
		}

		/// <summary>
		/// Legacy responses carry no length: it follows from the function code (null where it does not).
		/// </summary>
		public static int? GetLegacyResponseDataLen(M4Opcode fn) {
			switch (fn) {
				case M4Opcode.SessionStart: return 3;
				case M4Opcode.ReadFlash: return FLASH_PAGE;
				case M4Opcode.ReadRam: return RAM_BLOCK;
				case M4Opcode.WriteParam: return 0;
				case M4Opcode.Error: return 1;
				default: return null;
			}
		}

		/// <summary>
		/// Sends the request and reads the one frame that answers it; an Error frame, a bad frame or a
		/// time-out throws ECommException.
		/// </summary>
		M4Packet exchange(M4Packet request) {
			var sc = connection as SerialConnection;
			if (baud != BaudRate.NONE && sc != null && sc.CanChangeBaudrate && sc.BaudRate != baud) sc.BaudRate = baud;
			send(request.AsByteArray());
			var frame = new List<byte>(read(3));
			if (frame[0] != M4Packet.DLE) throw deviceError("неверное начало кадра M4");
			if (frame[2] == (byte) M4Opcode.Extended) {
				frame.AddRange(read(4));
				frame.AddRange(read((frame[5] | (frame[6] << 8)) + 2));
			} else {
				int? len = GetLegacyResponseDataLen((M4Opcode) frame[2]);
				if (len == null) throw deviceError("неизвестная функция в ответе: 0x" + frame[2].ToString("X2"));
				frame.AddRange(read(len.Value + 2));
			}
			M4Packet p;
			try {
				p = M4Packet.Parse(frame.ToArray(), 0, frame.Count);
			} catch (FormatException e) {
				throw deviceError(e.Message);
			}
			if (p.FunctionCode == M4Opcode.Error) throw deviceError("ошибка прибора: " + ((ErrorCode) p.Data[0]).GetDescription());
			if (p.NT != request.NT && request.NT != 0xFF) throw deviceError("ответил прибор с другим адресом");
			if (request.Extended && p.ID != request.ID) throw deviceError("ответ на другой запрос");
			return p;
		}

		M4Packet extended(byte? dev, M4Opcode fn, IEnumerable<byte[]> tags) {
			return exchange(new M4Packet { NT = dev ?? 0xFF, Extended = true, ID = ++packetId, FunctionCode = fn, Data = tags.SelectMany(t => t).ToArray() });
		}

		static byte[] pnum(int channel, int ordinal) {
			return Galsanor4M.MakeTag(Galsanor4M.TAG_PNUM, new[] { (byte) (channel >> 8), (byte) channel, (byte) (ordinal >> 8), (byte) ordinal });
		}

		/// <summary>
		/// The model the meter at this address reports, or null when it is none of the known ones.
		/// </summary>
		public Galsanor4 Identify(byte dev) {
			var p = exchange(new M4Packet { NT = dev, FunctionCode = M4Opcode.SessionStart, Data = new byte[4] });
			int code = p.Data[0] | (p.Data[1] << 8);
			return Meter.All().OfType<Galsanor4>().FirstOrDefault(m => m.ModelCode == code);
		}

		/// <summary>
		/// Starts a session with the meter on the channel; a meter of another model throws.
		/// </summary>
		public void SelectDeviceAndChannel(Galsanor4 meter, byte? dev, int channel) {
			var p = exchange(new M4Packet { NT = dev ?? 0xFF, FunctionCode = M4Opcode.SessionStart, Data = new byte[] { (byte) channel, 0, 0, 0 } });
			if ((p.Data[0] | (p.Data[1] << 8)) != meter.ModelCode) throw deviceError("на линии прибор другой модели, а не " + meter.Caption);
		}

		/// <summary>
		/// Reads the tagged parameters; a parameter the meter refuses reads as null.
		/// </summary>
		public object[] readTagsM4(Galsanor4M meter, byte? dev, int[] channels, int[] ordinals, out bool[] opers) {
			var p = extended(dev, M4Opcode.NormRead, channels.Select((c, i) => pnum(c, ordinals[i])));
			if (p.FunctionCode != M4Opcode.NormRead_Rsp) throw deviceError("неожиданный ответ " + p.FunctionCode);
			var values = new object[ordinals.Length];
			opers = new bool[ordinals.Length];
			int j = 0;
			for (int i = 0; i < ordinals.Length; i++) {
				if (j >= p.Data.Length) throw deviceError("в ответе меньше значений, чем запрошено");
				byte tag = p.Data[j];
				j += Galsanor4M.ParseTag(p.Data, j, out values[i]);
				if (tag == Galsanor4M.TAG_ERR) {
					values[i] = null;
					continue;
				}
				j += Galsanor4M.ParseTag(p.Data, j, out object flags);
				opers[i] = (((byte[]) flags)[0] & 1) != 0;
			}
			return values;
		}

		/// <summary>
		/// Writes the parameters; each result is null when written, else the meter's error code.
		/// </summary>
		public byte?[] WriteParamsM4(Galsanor4M meter, byte? dev, TagWriteData[] parameters) {
			var p = extended(dev, M4Opcode.NormWrite, parameters.SelectMany(w => new[] {
				pnum(w.channel, w.ordinal), Galsanor4M.MakeTag(w.value),
				Galsanor4M.MakeTag(Galsanor4M.TAG_FLAGS, new[] { w.oper == null ? (byte) 0xFF : w.oper.Value ? (byte) 1 : (byte) 0 }) }));
			if (p.FunctionCode != M4Opcode.NormWrite_Rsp) throw deviceError("неожиданный ответ " + p.FunctionCode);
			var result = new byte?[parameters.Length];
			for (int i = 0, j = 0; i < parameters.Length; i++) {
				byte tag = p.Data[j];
				j += Galsanor4M.ParseTag(p.Data, j, out object code);
				if (tag == Galsanor4M.TAG_ERR) result[i] = (byte) code;
			}
			return result;
		}

		/// <summary>
		/// Writes a parameter of an older meter as text; the flash pages read before are dropped.
		/// </summary>
		public void WriteParameterL4(Galsanor4L meter, byte? dev, byte channel, int ordinal, string value, bool? oper) {
			var data = new List<byte> { channel, (byte) ordinal, (byte) (ordinal >> 8), oper == null ? (byte) 0xFF : oper.Value ? (byte) 1 : (byte) 0 };
			data.AddRange(text.GetBytes(value));
			exchange(new M4Packet { NT = dev ?? 0xFF, FunctionCode = M4Opcode.WriteParam, Data = data.ToArray() });
			lock (flashCache) flashCache.Clear();
		}

		public void InvalidateFlashCache4L(byte? dev, DataTag[] tags) {
			lock (flashCache) {
				foreach (var t in tags) {
					if (t.def is TagDef4L d) flashCache.Remove((dev ?? 0xFF, d.MemoryAddress(t.Channel.No) / FLASH_PAGE));
				}
			}
		}

		byte[] flashPage(byte dev, int page) {
			lock (flashCache) {
				if (!flashCache.TryGetValue((dev, page), out byte[] data)) {
					data = exchange(new M4Packet { NT = dev, FunctionCode = M4Opcode.ReadFlash, Data = new[] { (byte) page, (byte) (page >> 8) } }).Data;
					flashCache[(dev, page)] = data;
				}
				return data;
			}
		}

		/// <summary>
		/// Reads the tags of an older meter from its memory: settings from the flash pages (kept
		/// until invalidated), current values from RAM.
		/// </summary>
		public void UpdateTags(byte? own, byte? dev, DataTag[] tags) {
			byte nt = dev ?? 0xFF;
			foreach (var t in tags) {
				var d = (TagDef4L) t.def;
				int addr = d.MemoryAddress(t.Channel.No);
				if (d.Kind == TagKind.Parameter) {
					var page = flashPage(nt, addr / FLASH_PAGE);
					t.Value = text.GetString(page, addr % FLASH_PAGE, TagDef4L.TEXT_SLOT).TrimEnd('\0', ' ');
				} else {
					var ram = exchange(new M4Packet { NT = nt, FunctionCode = M4Opcode.ReadRam, Data = new[] { (byte) addr, (byte) (addr >> 8) } }).Data;
					t.Value = BitConverter.ToSingle(ram, 0);
				}
				t.TimeStamp = DateTime.Now;
			}
		}

		static readonly DateTime epoch = new DateTime(2000, 1, 1);

		/// <summary>
		/// Seconds from 2000-01-01 by the meter's clock, as archive records are stamped.
		/// </summary>
		public static uint MeterTime(DateTime t) { return (uint) Math.Max(0, (t - epoch).TotalSeconds); }
		public static DateTime FromMeterTime(uint seconds) { return epoch.AddSeconds(seconds); }

		/// <summary>
		/// The archive records of a parameter stamped from..to by the meter's clock: the request gives
		/// the parameter and the two times, the reply a time and a value per record.
		/// </summary>
		public List<KeyValuePair<DateTime, object>> ReadArchiveM4(Galsanor4M meter, byte? dev, int channel, int ordinal, DateTime from, DateTime to) {
			var p = extended(dev, M4Opcode.ArchiveRead, new[] { pnum(channel, ordinal), Galsanor4M.MakeTag(MeterTime(from)), Galsanor4M.MakeTag(MeterTime(to)) });
			if (p.FunctionCode != M4Opcode.ArchiveRead_Rsp) throw deviceError("неожиданный ответ " + p.FunctionCode);
			var records = new List<KeyValuePair<DateTime, object>>();
			for (int j = 0; j < p.Data.Length;) {
				byte tag = p.Data[j];
				j += Galsanor4M.ParseTag(p.Data, j, out object t);
				if (tag == Galsanor4M.TAG_ERR) throw deviceError("ошибка прибора: " + ((ErrorCode) (byte) t).GetDescription());
				j += Galsanor4M.ParseTag(p.Data, j, out object v);
				records.Add(new KeyValuePair<DateTime, object>(FromMeterTime((uint) t), v));
			}
			return records;
		}

		public override DateTime GetDeviceClock(Meter m, byte? own, byte? dev) {
			var tags = new[] { new DataTag(m.Tags.Find("ОБЩ", "дата")), new DataTag(m.Tags.Find("ОБЩ", "время")) };
			if (m is Galsanor4L) {
				InvalidateFlashCache4L(dev, tags);
				UpdateTags(own, dev, tags);
				return parseClock(tags[0].Value, tags[1].Value);
			}
			var v = readTagsM4(m as Galsanor4M, dev, new[] { 0, 0 }, tags.Select(t => t.Ordinal).ToArray(), out _);
			return parseClock(v[0], v[1]);
		}
	}
}
