using System;
using System.Collections.Generic;
using System.Linq;
using Galsanor.Meters;

namespace Galsanor.Comms.Protocols.SPBus {
	/// <summary>
	/// The SPBus protocol. A read of parameters is answered, for each, by a record with its channel
	/// and number and a record with its value and unit; a read of indexed values by the request's
	/// record and a value record per index; a write by one record with the meter's message, empty
	/// when the value was taken; a refusal by an Error frame with its text.
	/// </summary>
	public class SPBusProtocol : Protocol {
		readonly bool checkCrc;
		readonly List<byte> pending = new List<byte>();

		public SPBusProtocol(bool checkCrc) {
			this.checkCrc = checkCrc;
		}

		/// <summary>
		/// The meter model the reply to parameter 099 names.
		/// </summary>
		public static Meter MeterTypeFromResponse(string response, out string model) {
			model = response.Trim();
			return Meter.FromTypeString(Meter.TypeStringOf(model));
		}

		/// <summary>
		/// Reads the next whole frame from the line, skipping anything before its start.
		/// </summary>
		public byte[] ReadPacket6() {
			var buf = new byte[256];
			while (true) {
				int soh = SPBusPacket.FindMarker(pending.ToArray(), 0, pending.Count, 0x10, 0x01);
				if (soh > 0) pending.RemoveRange(0, soh);
				var a = pending.ToArray();
				int etx = soh < 0 ? -1 : SPBusPacket.FindMarker(a, 2, a.Length - 2, 0x10, 0x03);
				if (etx >= 0 && a.Length >= etx + 4) {
					var frame = a.Take(etx + 4).ToArray();
					pending.RemoveRange(0, frame.Length);
					if (checkCrc) {
						ushort crc = 0;
						CRC16(ref crc, frame, 2, frame.Length - 4);
						if (crc != ((frame[frame.Length - 2] << 8) | frame[frame.Length - 1])) throw deviceError("ошибка CRC в ответе прибора");
					}
					return frame;
				}
				int n = connection.Read(buf, 0, buf.Length);
				pending.AddRange(buf.Take(n));
			}
		}

		SPBusPacket exchange(SPBusPacket request, SPBusFunc answer) {
			pending.Clear();
			send(request.AsByteArray());
			SPBusPacket p;
			try {
				p = SPBusPacket.Parse(ReadPacket6(), 0, SPBusPacket.ParseFlags.None);
			} catch (FormatException e) {
				throw deviceError(e.Message);
			}
			if (p.Func == SPBusFunc.Error) throw deviceError("ошибка прибора: " + (p.Records.Count > 0 ? string.Join(" ", p.Records[0].Fields) : ""));
			if (p.Func != answer) throw deviceError("неожиданный ответ " + p.Func);
			return p;
		}

		static SPBusPacket request(int? own, int? dev, string head, SPBusFunc func) {
			return new SPBusPacket { Func = func, DataHead = head, DAD = (byte?) dev, SAD = (byte?) own };
		}

		public void readTags(int? own, int? dev, string head, int[] channels, int[] ordinals, out string[] values, out string[] eus) {
			var req = SPBusPacket.BuildReadTagsPacket(own, dev, head, channels, ordinals);
			var p = exchange(req, SPBusFunc.TagValues);
			if (p.Records.Count != 2 * ordinals.Length) throw deviceError("некорректная структура пакета");
			values = new string[ordinals.Length];
			eus = new string[ordinals.Length];
			for (int i = 0; i < ordinals.Length; i++) {
				var r = p.Records[2 * i + 1];
				values[i] = r.Fields.ElementAtOrDefault(0) ?? "";
				eus[i] = r.Fields.ElementAtOrDefault(1) ?? "";
			}
		}

		public void readIndexTags(int? own, int? dev, string head, int channel, int ordinal, int startIndex, int count, out string[] values, out string[] eus) {
			var req = request(own, dev, head, SPBusFunc.ReadIndexTags);
			req.Records.Add(new SPBusRecord(channel.ToString(), ordinal.ToString(), startIndex.ToString(), count.ToString()));
			var p = exchange(req, SPBusFunc.IndexTagValues);
			if (p.Records.Count != count + 1) throw deviceError("некорректная структура пакета");
			values = p.Records.Skip(1).Select(r => r.Fields.ElementAtOrDefault(0) ?? "").ToArray();
			eus = p.Records.Skip(1).Select(r => r.Fields.ElementAtOrDefault(1) ?? "").ToArray();
		}

		/// <summary>
		/// Writes a value (with its unit where one is given) and returns the meter's message, empty
		/// when the value was taken.
		/// </summary>
		public string writeTag(int? own, int? dev, int channel, int ordinal, int? index, string value, string eu, bool oper) {
			var req = request(own, dev, "", SPBusFunc.WriteTag);
			req.Records.Add(new SPBusRecord(channel.ToString(), ordinal.ToString(), index?.ToString() ?? "", value, eu ?? "", oper ? "*" : ""));
			var p = exchange(req, SPBusFunc.WriteResult);
			return p.Records.Count > 0 ? p.Records[0].Fields.ElementAtOrDefault(0) ?? "" : "";
		}

		public const string TIME_FORMAT = "dd.MM.yy HH:mm:ss";

		/// <summary>
		/// The archive records of a parameter stamped from..to by the meter's clock: the reply repeats
		/// the request's record, then gives a time, a value and a unit per record.
		/// </summary>
		public void readArchive(int? own, int? dev, int channel, int ordinal, DateTime from, DateTime to, out DateTime[] times, out string[] values, out string[] eus) {
			var req = request(own, dev, "", SPBusFunc.ReadArchive);
			req.Records.Add(new SPBusRecord(channel.ToString(), ordinal.ToString(), from.ToString(TIME_FORMAT), to.ToString(TIME_FORMAT)));
			var records = exchange(req, SPBusFunc.ArchiveValues).Records.Skip(1).ToArray();
			times = records.Select(r => DateTime.ParseExact(r.Fields[0], TIME_FORMAT, null)).ToArray();
			values = records.Select(r => r.Fields.ElementAtOrDefault(1) ?? "").ToArray();
			eus = records.Select(r => r.Fields.ElementAtOrDefault(2) ?? "").ToArray();
		}

		public override DateTime GetDeviceClock(Meter m, byte? own, byte? dev) {
			readTags(own, dev, "", new[] { 0, 0 }, new[] { 60, 61 }, out string[] values, out _);
			return parseClock(values[0], values[1]);
		}
	}
}
