using System;
using System.Text;

namespace Galsanor.Meters {
	/// <summary>
	/// Meters of the M4 bus.
	/// </summary>
	public abstract class Galsanor4 : Meter {
		protected Galsanor4(ChannelDef[] channels, TagDef[] tags) : base(channels, tags) { }

		/// <summary>
		/// The code the meter reports for its model when a session starts.
		/// </summary>
		public abstract ushort ModelCode { get; }

		/// <summary>
		/// Legacy frame checksum: the complement of the byte sum.
		/// </summary>
		public static byte Checksum8(byte[] buf, int start, int len) {
			int sum = 0;
			for (int i = start; i < start + len; i++) sum += buf[i];
			return (byte) ~sum;
		}
	}

	/// <summary>
	/// M4 meters with tagged parameters, read and written in extended frames.
	/// </summary>
	public abstract class Galsanor4M : Galsanor4 {
		protected Galsanor4M(ChannelDef[] channels, TagDef[] tags) : base(channels, tags) { }

		public const byte TAG_OCTETS = 0x04, TAG_NULL = 0x05, TAG_TEXT = 0x16, TAG_UINT = 0x41, TAG_FLOAT = 0x43,
			TAG_ACK = 0x46, TAG_PNUM = 0x4A, TAG_FLAGS = 0x4B, TAG_ERR = 0x55;

		static readonly Encoding text = Encoding.GetEncoding(866);

		/// <summary>
		/// Decodes the tag (type, length, value) at offset and returns the number of bytes it used.
		/// Lengths of 128 and more take 0x81 nn or 0x82 nn nn.
		/// </summary>
		public static int ParseTag(byte[] data, int offset, out object value) {
			byte tag = data[offset];
			int hdr = 2, len = data[offset + 1];
			if (len == 0x81) { len = data[offset + 2]; hdr = 3; }
			else if (len == 0x82) { len = (data[offset + 2] << 8) | data[offset + 3]; hdr = 4; }
			var v = new byte[len];
			Array.Copy(data, offset + hdr, v, 0, len);
			switch (tag) {
				case TAG_NULL: value = null; break;
				case TAG_TEXT: value = text.GetString(v); break;
				case TAG_UINT: { uint u = 0; foreach (var b in v) u = (u << 8) | b; value = u; break; }
				case TAG_FLOAT: value = BitConverter.ToSingle(v, 0); break;
				case TAG_ACK: case TAG_ERR: value = v.Length > 0 ? v[0] : (byte) 0; break;
				default: value = v; break;
			}
			return hdr + len;
		}

		/// <summary>
		/// Encodes a value as a tag the way ParseTag reads it.
		/// </summary>
		public static byte[] MakeTag(byte tag, byte[] v) {
			int hdr = v.Length < 0x80 ? 2 : v.Length < 0x100 ? 3 : 4;
			var b = new byte[hdr + v.Length];
			b[0] = tag;
			if (hdr == 2) b[1] = (byte) v.Length;
			else if (hdr == 3) { b[1] = 0x81; b[2] = (byte) v.Length; }
			else { b[1] = 0x82; b[2] = (byte) (v.Length >> 8); b[3] = (byte) v.Length; }
			v.CopyTo(b, hdr);
			return b;
		}

		public static byte[] MakeTag(object value) {
			switch (value) {
				case null: return MakeTag(TAG_NULL, new byte[0]);
				case string s: return MakeTag(TAG_TEXT, text.GetBytes(s));
				case uint u: return MakeTag(TAG_UINT, new[] { (byte) (u >> 24), (byte) (u >> 16), (byte) (u >> 8), (byte) u });
				case float f: return MakeTag(TAG_FLOAT, BitConverter.GetBytes(f));
				case byte[] o: return MakeTag(TAG_OCTETS, o);
				default: throw new ArgumentException("тип значения не поддерживается: " + value.GetType().Name);
			}
		}
	}

	/// <summary>
	/// Older M4 meters, whose parameters are read from the meter's memory.
	/// </summary>
	public abstract class Galsanor4L : Galsanor4 {
		protected Galsanor4L(ChannelDef[] channels, TagDef[] tags) : base(channels, tags) { }
	}

	/// <summary>
	/// Meters of the SPBus.
	/// </summary>
	public abstract class Galsanor6 : Meter {
		protected Galsanor6(ChannelDef[] channels, TagDef[] tags, ContainerDef[] containers) : base(channels, tags, containers) { }
	}
}
