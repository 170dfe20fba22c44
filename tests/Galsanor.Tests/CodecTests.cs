/*
 * Pins down the byte-level codecs with fixed inputs: the shared CRC16 helper, M4 frames in their
 * short and extended forms, M4 tags, and SPBus frames. Each test builds a frame with the
 * production encoder and checks chosen bytes or marker offsets. It then parses the frame back and
 * flips a bit to show that the parser refuses the damaged frame. The tests share no state and need
 * no device or connection.
 */
using System;
using System.Linq;
using System.Text;
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;
using Galsanor.Meters;
using Xunit;

namespace Galsanor.Tests {
	public class CodecTests {
		[Fact]
		public void Crc16IsCcittAndContinues() {
			var b = Encoding.ASCII.GetBytes("123456789");
			ushort crc = 0;
			// The running CRC starts at zero and is passed by ref; the call updates it and also
			// returns it, so the return value is what gets compared.
			Assert.Equal(0x31C3, Protocol.CRC16(ref crc, b, 0, 9));
			ushort part = 0;
			// Feeding the same nine bytes as 4 then 5 must give the same value, which holds only
			// because the ref argument is taken as the starting state, so a frame can be
			// checksummed in pieces.
			Protocol.CRC16(ref part, b, 0, 4);
			Protocol.CRC16(ref part, b, 4, 5);
			Assert.Equal(0x31C3, part);
		}

		[Fact]
		public void M4FramesRoundTripAndBadChecksumsAreRefused() {
			// With Extended unset, the packet takes the short form: 0x10, NT, the function byte,
			// the data, an 8-bit checksum over bytes 1 to 4, then 0x16. The checksum is the
			// inverted low byte of the sum: 3 + 0x45 + 0x10 + 0x20 = 0x78, so the byte is 0x87.
			var legacy = new M4Packet { NT = 3, FunctionCode = M4Opcode.ReadFlash, Data = new byte[] { 0x10, 0x20 } }.AsByteArray();
			Assert.Equal(new byte[] { 0x10, 3, 0x45, 0x10, 0x20, Galsanor4.Checksum8(legacy, 1, 4), 0x16 }, legacy);
			Assert.Equal(unchecked((byte) ~(3 + 0x45 + 0x10 + 0x20)), legacy[5]);
			var back = M4Packet.Parse(legacy, 0, legacy.Length);
			Assert.False(back.Extended);
			Assert.Equal(new byte[] { 0x10, 0x20 }, back.Data);

			// The extended form starts with 0x10, NT, 0x90, ID and Attributes, then a two-byte
			// length with the low byte first, then 0x73. Those first seven bytes plus the length
			// 301 put the CRC at offsets 308 and 309.
			var ext = new M4Packet { NT = 1, Extended = true, ID = 7, Attributes = 2, FunctionCode = M4Opcode.NormRead_Rsp, Data = new byte[300] }.AsByteArray();
			Assert.Equal(new byte[] { 0x10, 1, 0x90, 7, 2, 301 & 0xFF, 301 >> 8, 0x73 }, ext.Take(8).ToArray());
			// The CRC covers bytes 1 to 307, which is everything after the leading 0x10, and it is
			// stored with the high byte first.
			ushort crc = 0;
			Protocol.CRC16(ref crc, ext, 1, 307);
			Assert.Equal(crc, (ext[308] << 8) | ext[309]);
			var p = M4Packet.Parse(ext, 0, ext.Length);
			Assert.True(p.Extended);
			Assert.Equal(M4Opcode.NormRead_Rsp, p.FunctionCode);
			Assert.Equal(300, p.Data.Length);

			// A flipped data bit in each form must raise FormatException, so both the CRC and the
			// 8-bit checksum are checked on parse.
			ext[9] ^= 1;
			Assert.Throws<FormatException>(() => M4Packet.Parse(ext, 0, ext.Length));
			legacy[3] ^= 1;
			Assert.Throws<FormatException>(() => M4Packet.Parse(legacy, 0, legacy.Length));
			// Only some opcodes have a fixed short-form response length: ReadFlash expects 64 data
			// bytes, while NormRead gives null.
			Assert.Equal(64, M4Protocol.GetLegacyResponseDataLen(M4Opcode.ReadFlash));
			Assert.Null(M4Protocol.GetLegacyResponseDataLen(M4Opcode.NormRead));
		}

		[Fact]
		public void M4TagsDecodeByTypeAndLength() {
			// Seven tags of different kinds are packed back to back, so each ParseTag call must
			// report exactly how many bytes it used.
			var data = new[] {
				Galsanor4M.MakeTag("Т-1"), Galsanor4M.MakeTag(123456u), Galsanor4M.MakeTag(2.5f),
				Galsanor4M.MakeTag(new byte[200]), Galsanor4M.MakeTag(Galsanor4M.TAG_FLAGS, new byte[] { 1, 0 }),
				Galsanor4M.MakeTag(Galsanor4M.TAG_ERR, new byte[] { 0x22 }), Galsanor4M.MakeTag(null)
			}.SelectMany(t => t).ToArray();
			var values = new object[7];
			var used = new int[7];
			// j advances by the count the previous tag used. A 200-byte blob takes 203 bytes and
			// two flag bytes take 4, so the longer tag carries a longer header. The counts must
			// add up to the whole buffer.
			for (int i = 0, j = 0; i < 7; j += used[i], i++) used[i] = Galsanor4M.ParseTag(data, j, out values[i]);
			Assert.Equal("Т-1", values[0]);
			Assert.Equal(123456u, values[1]);
			Assert.Equal(2.5f, values[2]);
			Assert.Equal(203, used[3]);
			Assert.Equal(200, ((byte[]) values[3]).Length);
			Assert.Equal(4, used[4]);
			Assert.Equal((byte) 0x22, values[5]);
			Assert.Null(values[6]);
			Assert.Equal(data.Length, used.Sum());
		}

		[Fact]
		public void SPBusFramesCarryAddressesHeadAndRecords() {
			// A ReadTags request from address 0 to address 5, with an empty head and two records;
			// the frame starts 0x10 0x01, then the destination, then the source.
			var frame = SPBusPacket.BuildReadTagsPacket(0, 5, "", new[] { 1, 0 }, new[] { 160, 99 }).AsByteArray();
			Assert.Equal(new byte[] { 0x10, 0x01, 5, 0 }, frame.Take(4).ToArray());
			// FindMarker gives the offset of a two-byte marker, or -1. The head marker follows the
			// two address bytes, and the end marker leaves two trailing bytes, which the CRC check
			// covers.
			int soh = SPBusPacket.FindMarker(frame, 0, frame.Length, 0x10, 0x01);
			int us = SPBusPacket.FindMarker(frame, 0, frame.Length, 0x10, 0x1F);
			int etx = SPBusPacket.FindMarker(frame, 0, frame.Length, 0x10, 0x03);
			Assert.Equal(4, us - soh);
			Assert.Equal(frame.Length - 4, etx);
			Assert.Equal(-1, SPBusPacket.FindMarker(frame, 0, frame.Length, 0x10, 0x04));

			var p = SPBusPacket.Parse(frame, 0, SPBusPacket.ParseFlags.CheckCrc);
			Assert.Equal((byte?) 5, p.DAD);
			Assert.Equal((byte?) 0, p.SAD);
			Assert.Equal(SPBusFunc.ReadTags, p.Func);
			Assert.Equal(2, p.Records.Count);
			Assert.Equal(new[] { "0", "99" }, p.Records[1].Fields);

			// A reply built without addresses parses back with DAD null. The two junk bytes in
			// front show that Parse looks forward for the start marker.
			var reply = new SPBusPacket { Func = SPBusFunc.TagValues, DataHead = "Т" };
			reply.Records.Add(new SPBusRecord("12,5", "м3"));
			var bytes = new byte[] { 0xFF, 0x00 }.Concat(reply.AsByteArray()).ToArray();
			var r = SPBusPacket.Parse(bytes, 0, SPBusPacket.ParseFlags.CheckCrc);
			Assert.Null(r.DAD);
			Assert.Equal("Т", r.DataHead);
			Assert.Equal(new[] { "12,5", "м3" }, r.Records[0].Fields);

			// With the last byte flipped, only CheckCrc makes Parse throw, while ParseFlags.None
			// still returns a packet.
			bytes[bytes.Length - 1] ^= 1;
			Assert.Throws<FormatException>(() => SPBusPacket.Parse(bytes, 0, SPBusPacket.ParseFlags.CheckCrc));
			Assert.NotNull(SPBusPacket.Parse(bytes, 0, SPBusPacket.ParseFlags.None));
			// This frame has a start marker and a head marker but no 0x10 0x03 end marker, and it
			// is refused even without the CRC check.
			Assert.Throws<FormatException>(() => SPBusPacket.Parse(new byte[] { 0x10, 0x01, 0x10, 0x1F, 3, 0x10, 0x02 }, 0, SPBusPacket.ParseFlags.None));
		}
	}
}
