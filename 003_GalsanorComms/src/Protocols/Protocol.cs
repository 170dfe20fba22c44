using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Protocols {
	/// <summary>
	/// A bus protocol spoken over a connection.
	/// </summary>
	public abstract class Protocol {
		public Connection connection;

		/// <summary>
		/// CRC16-CCITT (polynomial 0x1021) of len bytes from start, continued from crc.
		/// </summary>
		public static ushort CRC16(ref ushort crc, byte[] buf, int start, int len) {
			while (len-- > 0) {
				crc ^= (ushort) (buf[start++] << 8);
				for (int i = 0; i < 8; ++i) {
					crc = (crc & 0x8000) != 0 ? (ushort) ((crc << 1) ^ 0x1021) : (ushort) (crc << 1);
				}
			}
			return crc;
		}
	}
}
