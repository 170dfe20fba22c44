/*
 * Defines the fixed 16-byte header written before every message payload: a four-byte marker, an
 * options byte, five reserved bytes, a four-byte payload length and a CRC16. AsByteArray turns the
 * header into bytes and stamps the checksum into its last two bytes. FromByteArray turns received
 * bytes back into a header, so the reader can compare crc16 with CRC16 recomputed over the same
 * bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Galsanor.Messaging {
	/// <summary>
	/// Фрейм должен всегда иметь длину кратную 4.
	/// Это облегчает поиск по указанному шаблону байт и позволяет безопасно
	/// проглатывать неформатованный мусор ДО НАЧАЛА фрейма, не дожидаясь формирования заголовка.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
	class FrameHeader {
		public static readonly byte[] FRAME_MARKER = Encoding.ASCII.GetBytes("!MSG");
		/// <summary>
		/// Computed by marshalling a sample instance, so it matches the declared Size of 16, which
		/// is 4 + 1 + 5 + 4 + 2 bytes.
		/// </summary>
		public static readonly int Length = Marshal.SizeOf(new FrameHeader(0, FrameOptions.None));

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public readonly byte[] frameStart;
		[MarshalAs(UnmanagedType.U1)]
		public readonly FrameOptions frameOptions;
		[MarshalAs(UnmanagedType.U1)]
		public readonly byte reserved1;
		[MarshalAs(UnmanagedType.U1)]
		public readonly byte reserved2;
		[MarshalAs(UnmanagedType.U1)]
		public readonly byte reserved3;
		[MarshalAs(UnmanagedType.U1)]
		public readonly byte reserved4;
		[MarshalAs(UnmanagedType.U1)]
		public readonly byte reserved5;
		[MarshalAs(UnmanagedType.U4)]
		public readonly int payloadLength;
		[MarshalAs(UnmanagedType.U2)]
		public readonly UInt16 crc16;

		public FrameHeader() { }
		public FrameHeader(int payloadLen, FrameOptions options) { frameStart = FRAME_MARKER; payloadLength = payloadLen; frameOptions = options; }

		/// <summary>
		/// Requires at least Length bytes in buf starting at offset; the bytes pass through
		/// unmanaged memory because PtrToStructure reads from a pointer.
		/// </summary>
		public static FrameHeader FromByteArray(byte[] buf, int offset) {
			IntPtr ptr = Marshal.AllocHGlobal(Length);
			Marshal.Copy(buf, offset, ptr, Length);
			FrameHeader retval = new FrameHeader();
			Marshal.PtrToStructure(ptr, retval);
			Marshal.FreeHGlobal(ptr);
			return retval;
		}

		public byte[] AsByteArray() {
			int size = Marshal.SizeOf(this);
			byte[] retval = new byte[size];
			IntPtr tmpPtr = Marshal.AllocHGlobal(size);
			Marshal.StructureToPtr(this, tmpPtr , true);
			Marshal.Copy(tmpPtr, retval, 0, size);
			Marshal.FreeHGlobal(tmpPtr);
			// The checksum covers bytes 0..13 and is written over bytes 14..15 in the machine's
			// byte order, the same order the reader's marshalled crc16 is read in.
			BitConverter.GetBytes(FrameHeader.CRC16(retval, 0, size - sizeof(UInt16))).CopyTo(retval, size - sizeof(UInt16));
			return retval;
		}

		/// <summary>
		/// Bitwise CRC with polynomial 0x1021, initial value 0, most significant bit first; a zero
		/// len returns 0.
		/// </summary>
		public static ushort CRC16(byte[] buf, int offset, int len) {
			UInt16 crc = 0;
			while (len-- > 0) {
				crc ^= (UInt16) (buf[offset++] << 8);
				for (int i = 0; i < 8; ++i) {
					if ((crc & 0x8000) != 0) {
						crc = (UInt16) ((crc << 1) ^ 0x1021);
					} else {
						crc = (UInt16) (crc << 1);
					}
				}
			}
			return crc;
		}
	}
}
