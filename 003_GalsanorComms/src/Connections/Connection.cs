/*
 * Defines the line setting enums and an abstract connection. Its public Open, Close, Read, Write
 * and PurgeComms keep the connection state and the monitoring, while the protected Internal*
 * members do the transport work. Open checks for conflicts with other registered connections,
 * moves Closed to Connecting to Connected and registers with CommMonitor. Close goes through
 * Closing back to Closed and unregisters. Each received or sent chunk and each failure becomes a
 * MonitorEvent stamped with the line's address, and SerialConnection adds baud rate, stop bit and
 * parameter setters.
 */
using System;
using System.Linq;
using System.Threading;
using Galsanor.Comms.Win;

namespace Galsanor.Comms.Connections {
	public enum BaudRate {
		NONE = 0, rate300 = 300, rate600 = 600, rate1200 = 1200, rate2400 = 2400, rate4800 = 4800,
		rate9600 = 9600, rate19200 = 19200, rate38400 = 38400, rate57600 = 57600, rate115200 = 115200
	}

	public enum StopBits { one, two }

	[Flags]
	public enum PurgeFlags { PurgeInBuffer = 1, PurgeOutBuffer = 2 }

	public enum ConnectionState { Closed, Connecting, Connected, Closing }

	/// <summary>
	/// A line to the meters. Open, Close, Read, Write and PurgeComms wrap the Internal* members of the
	/// concrete line and report what passes to the comm monitor.
	/// </summary>
	public abstract class Connection : IDisposable {
		public enum MonitorEventType { EVT_RX, EVT_TX, EVT_ERROR, EVT_EXCEPTION, EVT_MSG, Force }

		public class MonitorEvent {
			public DateTime timestamp;
			public string address;
			public byte[] data;
			public MonitorEventType evtType;
			public string info;
		}

		public readonly string address;
		int readTimeout;
		/// <summary>
		/// Close sets this before it checks the state, so it is set even when the line is already
		/// closed. Open resets it before InternalOpen, so it stays clear while a connection is
		/// open.
		/// </summary>
		protected readonly ManualResetEvent closingEvent = new ManualResetEvent(false);

		protected Connection(int readTimeout, string address) {
			this.readTimeout = readTimeout;
			this.address = address;
		}

		public ConnectionState State { get; private set; }

		public string ConnectionDetails { get; private set; }

		public int ReadTimeout {
			get { return readTimeout; }
			// The field is stored first, then onSetReadTimeout gets the new value; that method
			// does nothing unless a subclass overrides it.
			set { readTimeout = value; onSetReadTimeout(value); }
		}

		public virtual string ResourceName { get { return address; } }

		protected virtual void onSetReadTimeout(int newTimeout) { }
		protected abstract void InternalOpen(out string connectionDetails);
		protected abstract void InternalClose();
		protected abstract int InternalRead(byte[] buf, int Start, int MaxLength);
		protected abstract void InternalWrite(byte[] buf, int Start, int nBytes);
		protected abstract void InternalPurgeComms(PurgeFlags what);
		protected abstract bool isConflictingWith(Connection Target);

		public void Open() {
			// Opening a line that is already Connected does nothing, but a Connecting or Closing
			// state does not stop a second open.
			if (State == ConnectionState.Connected) return;
			// Only registered connections of exactly the same runtime type are checked, and this
			// throws before any state changes.
			if (CommMonitor.GetConnections().Any(c => c != this && c.GetType() == GetType() && isConflictingWith(c))) {
				throw new ECommException(ExcSeverity.Error, CommError.SystemError, "ресурс " + ResourceName + " занят другим соединением");
			}
			closingEvent.Reset();
			State = ConnectionState.Connecting;
			try {
				InternalOpen(out string details);
				ConnectionDetails = details;
			} catch (Exception e) {
				State = ConnectionState.Closed;
				Mon(MonitorEventType.EVT_EXCEPTION, null, e.Message);
				throw;
			}
			State = ConnectionState.Connected;
			CommMonitor.Register(this);
			Mon(MonitorEventType.EVT_MSG, null, "соединение установлено " + ConnectionDetails);
		}

		public void Close() {
			closingEvent.Set();
			if (State == ConnectionState.Closed) return;
			State = ConnectionState.Closing;
			try {
				InternalClose();
			} finally {
				State = ConnectionState.Closed;
				CommMonitor.Unregister(this);
				Mon(MonitorEventType.EVT_MSG, null, "соединение закрыто");
			}
		}

		public int Read(byte[] buf, int offset, int count) {
			try {
				int n = InternalRead(buf, offset, count);
				// Only the n bytes actually read, starting at offset, are logged: with offset 4
				// and n 3 the event holds bytes 4 to 6.
				Mon(MonitorEventType.EVT_RX, buf.Skip(offset).Take(n).ToArray(), null);
				return n;
			} catch (Exception e) {
				// An ECommException is logged as EVT_ERROR and any other exception as
				// EVT_EXCEPTION; both are rethrown.
				Mon(e is ECommException ? MonitorEventType.EVT_ERROR : MonitorEventType.EVT_EXCEPTION, null, e.Message);
				throw;
			}
		}

		public void Write(byte[] buf, int offset, int count) {
			// The bytes are logged before the write, so they reach the monitor even if
			// InternalWrite throws; Write does not catch or log that failure.
			Mon(MonitorEventType.EVT_TX, buf.Skip(offset).Take(count).ToArray(), null);
			InternalWrite(buf, offset, count);
		}

		public void PurgeComms(PurgeFlags what) {
			// Purges go straight to the subclass and are not logged.
			InternalPurgeComms(what);
		}

		protected MonitorEvent Mon(MonitorEventType type, byte[] data, string text) {
			// The timestamp is local time, and the event is also returned so a caller can keep it.
			var evt = new MonitorEvent { timestamp = DateTime.Now, address = address, data = data, evtType = type, info = text };
			CommMonitor.AddEvent(evt);
			return evt;
		}

		public virtual void Dispose(bool disposing) { }

		public void Dispose() {
			// Close runs before Dispose(true), so disposing an open connection also unregisters it
			// and logs the close.
			Close();
			Dispose(true);
		}

		public override string ToString() { return ResourceName; }
	}

	public abstract class SerialConnection : Connection {
		protected SerialConnection(int readTimeout, string address) : base(readTimeout, address) { }

		public virtual bool CanChangeBaudrate { get { return true; } }
		public abstract BaudRate BaudRate { get; set; }
		public abstract void SetStopBits(StopBits stopBits);
		public abstract void SetParams(BaudRate baudRate, int DataBits, StopBits StopBits, Galsanor.Comms.Parity Parity);
	}
}
