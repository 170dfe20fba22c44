/*
 * Serial Port extended
 */

using System;
using System.IO.Ports;
using System.Threading;

#pragma warning disable 1591

namespace Galsanor.Comms.Connections {
	public abstract class SerialPortExConnection : SerialConnection {
		/// <summary>
		/// Releases the port only on an explicit dispose and clears the reference, so
		/// onSetReadTimeout skips it afterwards.
		/// </summary>
		public override void Dispose(bool disposing) {
			if (disposing) {
				if (port != null) {
					port.Dispose();
					port = null;
				}
			}
		}

		/// <summary>
		/// Set by the constructors and cleared by Dispose. Every other member reads it without a
		/// null check, so they need a live, undisposed connection.
		/// </summary>
		public global::SerialPortEx.SerialPort port { get; protected set; }

		/// <summary>
		/// Creates a port with no name and the SerialPortEx default line settings, for subclasses
		/// that bind the port in their own way.
		/// </summary>
		protected SerialPortExConnection(String address, int readTimeout) : base(readTimeout, address) {
			this.port = new global::SerialPortEx.SerialPort();
			this.port.ReadTimeout = readTimeout;
		}

		/// <summary>
		/// Always uses 8 data bits and no parity. Stop bits must be one or two, or construction
		/// throws.
		/// </summary>
		public SerialPortExConnection(int readTimeout, String portName, BaudRate baudRate, StopBits stopBits) : base(readTimeout, portName) {

			// BaudRate.NONE falls back to 2400 baud.
			int portBaudRate = (int)(baudRate == BaudRate.NONE ? BaudRate.rate2400 : baudRate); //by default 2400

			System.IO.Ports.StopBits portStopBits;
			switch (stopBits) {
				case StopBits.one: portStopBits = System.IO.Ports.StopBits.One; break;
				case StopBits.two: portStopBits = System.IO.Ports.StopBits.Two; break;
				default:
					throw new Exception("unsupported StopBits");
			}

			port = new global::SerialPortEx.SerialPort(portName, portBaudRate, System.IO.Ports.Parity.None, 8, portStopBits);
			port.ReadTimeout = readTimeout;
		} //SerialPortExConnection

		public override string ResourceName {
			get {
				return port.PortName;
			}
		}

		//не используется
		private void Port_ErrorReceived(object sender, global::SerialPortEx.MySerialErrorReceivedEventArgs e) {
		}

		/// <summary>
		/// The null check covers a timeout change that arrives after Dispose has cleared the port.
		/// </summary>
		protected override void onSetReadTimeout(int newTimeout) {
			if (port != null) port.ReadTimeout = newTimeout;
		}

		/// <summary>
		/// Logs the baud rate, opens the port, raises DTR and then applies ReadTimeout again, so a
		/// value changed before opening is the one in effect.
		/// </summary>
		protected override void InternalOpen(out string connectionDetails) {
			connectionDetails = null;
			Mon(MonitorEventType.Force, null, $"@ Baudrate = {port.BaudRate}");
			port.Open();
			port.DtrEnable = true;
			port.ReadTimeout = ReadTimeout;
		}

		protected override void InternalClose() {
			port.Close();
		}

		/// <summary>
		/// Only an exception whose exact type is TimeoutException becomes a Timeout ECommException.
		/// Subclasses of it and all other errors are rethrown unchanged.
		/// </summary>
		protected override int InternalRead(byte[] buf, int Start, int MaxLength) {
			try {
				return port.Read(buf, Start, MaxLength);
			} catch (Exception e) {
				if (e.GetType() == typeof(TimeoutException)) {
					throw new ECommException(ExcSeverity.NotSet, CommError.Timeout);
				} else {
					throw;
				}
			}
		}

		protected override void InternalWrite(byte[] buf, int Start, int nBytes) {
			port.Write(buf, Start, nBytes);
		}

		/// <summary>
		/// Does nothing unless the connection is Connected, so purging a closed port never touches
		/// it.
		/// </summary>
		protected override void InternalPurgeComms(PurgeFlags what) {
			if (State != ConnectionState.Connected) return;
			if (what.HasFlag(PurgeFlags.PurgeInBuffer)) port.DiscardInBuffer();
			if (what.HasFlag(PurgeFlags.PurgeOutBuffer)) port.DiscardOutBuffer();
		}


		/// <summary>
		/// Values other than one or two are silently ignored here, while the constructor throws on
		/// them. Locks on the port object, as BaudRate and SetParams do.
		/// </summary>
		public override void SetStopBits(StopBits stopBits) {
			lock (port) {
				switch (stopBits) {
					case StopBits.one: port.StopBits = System.IO.Ports.StopBits.One; break;
					case StopBits.two: port.StopBits = System.IO.Ports.StopBits.Two; break;
				} //switch
			} //lock
		} //SetStopBits

		/// <summary>
		/// Enum values are used directly as baud numbers in both directions, as in the
		/// constructor's cast.
		/// </summary>
		public override BaudRate BaudRate {
			get {
				return (BaudRate)port.BaudRate;
			}
			set {
				lock (port) {
					port.BaudRate = (int)value;
					Mon(MonitorEventType.Force, null, $"@ Baudrate = {value}");
				}
			}
		}

		/// <summary>
		/// Two connections conflict when they use the same port name.
		/// </summary>
		protected override bool isConflictingWith(Connection Target) {
			if ((Target as SerialPortExConnection).port.PortName != port.PortName) return false;
			return true;
		}

		/// <summary>
		/// SetStopBits locks the same port again on the same thread, which Monitor allows. An
		/// unsupported parity throws after the baud rate, data bits and stop bits have already been
		/// applied.
		/// </summary>
		public override void SetParams(BaudRate baudRate, int DataBits, StopBits StopBits, global::Galsanor.Comms.Parity Parity) {
			lock (port) {
				port.BaudRate = (int)baudRate; port.DataBits = DataBits;
				SetStopBits(StopBits);

				switch (Parity) {
					case global::Galsanor.Comms.Parity.none: port.Parity = System.IO.Ports.Parity.None; break;
					case global::Galsanor.Comms.Parity.odd: port.Parity = System.IO.Ports.Parity.Odd; break;
					case global::Galsanor.Comms.Parity.even: port.Parity = System.IO.Ports.Parity.Even; break;
					default: throw new Exception("unsupported parity");
				} //switch
			}

			// ParityReplace is set to 0 only for odd or even parity, and outside the lock.
			if (port.Parity != System.IO.Ports.Parity.None) {//emulate m8
				port.ParityReplace = 0;
			}
			Mon(MonitorEventType.Force, null, $"@ port set to {baudRate} {DataBits},{Parity},{StopBits}");
		} //SetParams
	} //class SerialPortExConnection
} //namespace Galsanor.Comms.Connections

#pragma warning restore 1591
