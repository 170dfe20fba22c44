/*
 * Builds and reads SPBus frames made of a function code, a text head and a list of records of text
 * fields. AsByteArray lays the parts out between the DLE markers and appends the CRC. Parse finds
 * the markers in order, checks the header shape, optionally checks the CRC and splits the body
 * back into records. BuildReadTagsPacket fills a ReadTags request from parallel channel and
 * ordinal arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Galsanor.Comms.Protocols.SPBus {
	public enum SPBusFunc : byte {
		ReadTags = 0x1D, TagValues = 0x03, ReadIndexTags = 0x0C, IndexTagValues = 0x14, WriteTag = 0x0A, WriteResult = 0x0B, ReadArchive = 0x18, ArchiveValues = 0x19, Error = 0x21
	}

	public class SPBusRecord {
		public readonly List<string> Fields;

		public SPBusRecord(params string[] fields) { Fields = fields.ToList(); }

		public int FieldCount { get { return Fields.Count; } }
	}

	/// <summary>
	/// One SPBus frame: 10 01 [DAD SAD] 10 1F FN head 10 02 records 10 03 CRChi CRClo. Each record is
	/// its fields, each ended by HT, and the record ended by FF; text is in code page 866. The CRC
	/// covers everything between the first two and the last two bytes.
	/// </summary>
	public class SPBusPacket {
		public enum ParseFlags { None = 0, CheckCrc = 1 }

		const byte DLE = 0x10, SOH = 0x01, STX = 0x02, ETX = 0x03, US = 0x1F, HT = 0x09, FF = 0x0C;
		static readonly Encoding text = Encoding.GetEncoding(866);

		/// <summary>
		/// Addresses are written only when both are set, and Parse sets both or neither.
		/// </summary>
		public byte? DAD, SAD;
		public SPBusFunc Func;
		public string DataHead = "";
		public readonly List<SPBusRecord> Records = new List<SPBusRecord>();

		/// <summary>
		/// Returns the index of the first b1 b2 pair lying wholly inside start..start+length, or -1
		/// if there is none; with start 0 and length 3, only the pairs at 0 and 1 are tried.
		/// </summary>
		public static int FindMarker(byte[] buf, int start, int length, byte b1, byte b2) {
			for (int i = start; i + 1 < start + length; i++) {
				if (buf[i] == b1 && buf[i + 1] == b2) return i;
			}
			return -1;
		}

		public byte[] AsByteArray() {
			var b = new List<byte> { DLE, SOH };
			if (DAD != null && SAD != null) { b.Add(DAD.Value); b.Add(SAD.Value); }
			b.AddRange(new[] { DLE, US, (byte) Func });
			b.AddRange(text.GetBytes(DataHead ?? ""));
			b.AddRange(new[] { DLE, STX });
			foreach (var r in Records) {
				foreach (var f in r.Fields) { b.AddRange(text.GetBytes(f ?? "")); b.Add(HT); }
				b.Add(FF);
			}
			b.AddRange(new[] { DLE, ETX });
			var a = b.ToArray();
			ushort crc = 0;
			// The CRC starts at zero and skips only the leading DLE SOH, and it is appended high
			// byte first.
			Protocol.CRC16(ref crc, a, 2, a.Length - 2);
			return a.Concat(new[] { (byte) (crc >> 8), (byte) crc }).ToArray();
		}

		/// <summary>
		/// Reads the frame that starts at offset; with CheckCrc a wrong CRC throws.
		/// </summary>
		public static SPBusPacket Parse(byte[] data, int offset, ParseFlags flags) {
			// Each marker is searched for after the two bytes of the one before it, so the markers
			// must appear in this order.
			int soh = FindMarker(data, offset, data.Length - offset, DLE, SOH);
			int us = soh < 0 ? -1 : FindMarker(data, soh + 2, data.Length - soh - 2, DLE, US);
			int stx = us < 0 ? -1 : FindMarker(data, us + 2, data.Length - us - 2, DLE, STX);
			int etx = stx < 0 ? -1 : FindMarker(data, stx + 2, data.Length - stx - 2, DLE, ETX);
			// us - soh must be 2 (no addresses) or 4 (DAD and SAD). stx == us + 2 means there is
			// no function byte, and etx + 4 > length means the two CRC bytes are missing.
			if (etx < 0 || etx + 4 > data.Length || us - soh == 3 || us - soh > 4 || stx == us + 2) {
				throw new FormatException("не кадр СПСеть");
			}
			if (flags.HasFlag(ParseFlags.CheckCrc)) {
				ushort crc = 0;
				// This is the same range AsByteArray sums: from just after DLE SOH through the ETX
				// byte, which is etx - soh bytes.
				Protocol.CRC16(ref crc, data, soh + 2, etx + 2 - (soh + 2));
				if (crc != ((data[etx + 2] << 8) | data[etx + 3])) throw new FormatException("ошибка CRC кадра СПСеть");
			}
			var p = new SPBusPacket { Func = (SPBusFunc) data[us + 2], DataHead = text.GetString(data, us + 3, stx - us - 3) };
			if (us - soh == 4) { p.DAD = data[soh + 2]; p.SAD = data[soh + 3]; }
			var fields = new List<string>();
			int start = stx + 2;
			// HT closes a field and FF closes a record. Bytes after the last FF are dropped, and
			// an FF with no fields before it gives an empty record.
			for (int i = start; i < etx; i++) {
				if (data[i] == HT) { fields.Add(text.GetString(data, start, i - start)); start = i + 1; }
				else if (data[i] == FF) { p.Records.Add(new SPBusRecord(fields.ToArray())); fields.Clear(); start = i + 1; }
			}
			return p;
		}

		public static SPBusPacket BuildReadTagsPacket(int? own, int? dev, string head, int[] channels, int[] ordinals) {
			// The int addresses are cast to byte, so only 0 to 255 keep their value, and they are
			// written only when both are given.
			var p = new SPBusPacket { Func = SPBusFunc.ReadTags, DataHead = head, DAD = (byte?) dev, SAD = (byte?) own };
			// The ordinals array must be at least as long as channels, because both are indexed by
			// i.
			for (int i = 0; i < channels.Length; i++) p.Records.Add(new SPBusRecord(channels[i].ToString(), ordinals[i].ToString()));
			return p;
		}
	}
}
