using System;

namespace Galsanor.Comms.Protocols.M4 {
	public enum M4Opcode : byte {
		SessionStart = 0x3F,
		ReadFlash = 0x45,
		ReadRam = 0x52,
		WriteParam = 0x03,
		Error = 0x21,
		End = 0x16,
		NormRead = 0x72,
		NormRead_Rsp = 0x73,
		NormWrite = 0x77,
		NormWrite_Rsp = 0x78,
		PeriodicData_Write = 0x14,
		ArchiveRead = 0x61,
		ArchiveRead_Rsp = 0x62,
		Extended = 0x90
	}

	/// <summary>
	/// One M4 frame. Legacy: 10 NT FN data CS8 16, the checksum over NT, FN and the data.
	/// Extended: 10 NT 90 ID ATTR LENlo LENhi FN data CRChi CRClo, the length counting FN and the data,
	/// the CRC over everything from NT to the end of the data.
	/// </summary>
	public class M4Packet {
		public const byte DLE = 0x10;

		public byte NT { get; set; }
		public M4Opcode FunctionCode { get; set; }
		public bool Extended { get; set; }
		public byte ID { get; set; }
		public byte Attributes { get; set; }
		public byte[] Data { get; set; } = new byte[0];

		public byte[] AsByteArray() {
			if (!Extended) {
				var b = new byte[Data.Length + 5];
				b[0] = DLE;
				b[1] = NT;
				b[2] = (byte) FunctionCode;
				Data.CopyTo(b, 3);
				b[b.Length - 2] = Galsanor.Meters.Galsanor4.Checksum8(b, 1, 2 + Data.Length);
				b[b.Length - 1] = (byte) M4Opcode.End;
				return b;
			}
			var e = new byte[Data.Length + 10];
			e[0] = DLE;
			e[1] = NT;
			e[2] = (byte) M4Opcode.Extended;
			e[3] = ID;
			e[4] = Attributes;
			e[5] = (byte) ((Data.Length + 1) & 0xFF);
			e[6] = (byte) ((Data.Length + 1) >> 8);
			e[7] = (byte) FunctionCode;
			Data.CopyTo(e, 8);
			ushort crc = 0;
			Protocol.CRC16(ref crc, e, 1, 7 + Data.Length);
			e[e.Length - 2] = (byte) (crc >> 8);
			e[e.Length - 1] = (byte) crc;
			return e;
		}

		/// <summary>
		/// Reads one whole frame of count bytes; a wrong start byte, length or checksum throws.
		/// </summary>
		public static M4Packet Parse(byte[] buf, int offset, int count) {
			if (count < 5 || buf[offset] != DLE) throw new FormatException("не кадр M4");
			var p = new M4Packet { NT = buf[offset + 1] };
			if (buf[offset + 2] == (byte) M4Opcode.Extended) {
				int len = buf[offset + 5] | (buf[offset + 6] << 8);
				if (count < 10 || len < 1 || len + 9 != count) throw new FormatException("неверная длина кадра M4");
				ushort crc = 0;
				Protocol.CRC16(ref crc, buf, offset + 1, 6 + len);
				if (crc != ((buf[offset + count - 2] << 8) | buf[offset + count - 1])) throw new FormatException("ошибка CRC кадра M4");
				p.Extended = true;
				p.ID = buf[offset + 3];
				p.Attributes = buf[offset + 4];
				p.FunctionCode = (M4Opcode) buf[offset + 7];
				p.Data = new byte[len - 1];
				Array.Copy(buf, offset + 8, p.Data, 0, len - 1);
				return p;
			}
			if (buf[offset + count - 1] != (byte) M4Opcode.End
				|| buf[offset + count - 2] != Galsanor.Meters.Galsanor4.Checksum8(buf, offset + 1, count - 3)) {
				throw new FormatException("ошибка контрольной суммы кадра M4");
			}
			p.FunctionCode = (M4Opcode) buf[offset + 2];
			p.Data = new byte[count - 5];
			Array.Copy(buf, offset + 3, p.Data, 0, count - 5);
			return p;
		}
	}
}
