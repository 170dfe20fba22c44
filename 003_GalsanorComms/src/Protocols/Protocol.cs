using System;
using System.Collections.Generic;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;
using Galsanor.Meters;

namespace Galsanor.Comms.Protocols {
	/// <summary>
	/// A bus protocol spoken over a connection.
	/// </summary>
	public abstract class Protocol {
		public Connection connection;

		/// <summary>
		/// The meter's clock, from its date and time parameters.
		/// </summary>
		public abstract DateTime GetDeviceClock(Meter m, byte? own, byte? dev);

		/// <summary>
		/// Parses the date ("dd.MM.yy") and time ("HH:mm:ss") texts a meter reports.
		/// </summary>
		protected static DateTime parseClock(object date, object time) {
			return DateTime.ParseExact(Convert.ToString(date) + " " + Convert.ToString(time), "dd.MM.yy HH:mm:ss", null);
		}

		protected byte[] read(int count) {
			var b = new byte[count];
			for (int got = 0; got < count;) got += connection.Read(b, got, count - got);
			return b;
		}

		protected void send(byte[] frame) {
			connection.PurgeComms(PurgeFlags.PurgeInBuffer);
			connection.Write(frame, 0, frame.Length);
		}

		protected static ECommException deviceError(string message) {
			return new ECommException(ExcSeverity.Error, CommError.Unspecified, message);
		}

		/// <summary>
		/// Finds the meter on the line: for each baud to try (all common rates when autoBaud and the
		/// line can change its rate, else the one given; NONE keeps the line's own), asks an M4 meter
		/// to start a session, then an SPBus meter for its parameter 099. The flags tell which buses
		/// the line may be: m4Possible when it is not SPBus, spbusPossible when it is not M4.
		/// Returns null when no meter answers.
		/// </summary>
		public static Meter AutodetectSPT(Connection connection, BaudRate baud, int timeout, bool m4Possible, bool spbusPossible, bool autoBaud,
			byte? own, byte? dev, out BaudRate foundBaud, out byte? foundAddress, out string model) {
			foundBaud = baud;
			foundAddress = null;
			model = null;
			var sc = connection as SerialConnection;
			var bauds = new List<BaudRate>();
			if (autoBaud && sc != null && sc.CanChangeBaudrate) {
				bauds.AddRange(new[] { BaudRate.rate9600, BaudRate.rate2400, BaudRate.rate19200, BaudRate.rate4800, BaudRate.rate1200,
					BaudRate.rate38400, BaudRate.rate57600, BaudRate.rate115200 });
			} else {
				bauds.Add(baud);
			}
			int savedTimeout = connection.ReadTimeout;
			connection.ReadTimeout = timeout;
			try {
				foreach (var b in bauds) {
					if (b != BaudRate.NONE && sc != null && sc.CanChangeBaudrate && sc.BaudRate != b) sc.BaudRate = b;
					if (m4Possible) {
						try {
							var m = new M4Protocol(BaudRate.NONE) { connection = connection }.Identify(dev ?? 0xFF);
							if (m != null) {
								foundBaud = b;
								foundAddress = dev;
								model = m.Caption;
								return m;
							}
						} catch (ECommException) {
						}
					}
					if (spbusPossible) {
						try {
							new SPBusProtocol(true) { connection = connection }.readTags(own, dev, "", new[] { 0 }, new[] { 99 }, out string[] values, out _);
							var m = SPBusProtocol.MeterTypeFromResponse(values[0], out model);
							foundBaud = b;
							foundAddress = dev;
							return m;
						} catch (ECommException) {
						} catch (ArgumentException) {
						}
					}
				}
			} finally {
				connection.ReadTimeout = savedTimeout;
			}
			return null;
		}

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
