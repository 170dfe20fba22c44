using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galsanor.Comms.Radius;
using Galsanor.Comms.Win;

namespace Galsanor.Comms.Connections {
	/// <summary>
	/// A bus lent by the remote bus server. Connections to one server with the same credentials share
	/// one session; the server hands the bus over in time slots and sends the bus output back through
	/// OnData.
	/// </summary>
	public abstract class RadiusConnection : Connection {
		static readonly Dictionary<string, RadiusSession> sessions = new Dictionary<string, RadiusSession>();

		readonly string serverHost, username, password;
		readonly ushort serverPort;
		public readonly string BusId;
		RadiusSession session;
		readonly List<byte> rxBuf = new List<byte>();
		readonly AutoResetEvent rxEvent = new AutoResetEvent(false);
		readonly ManualResetEvent timeslotEvent = new ManualResetEvent(false);

		protected RadiusConnection(int readTimeout, string serverHost, ushort serverPort, string username, string password, string adapterId, int lineId)
			: base(readTimeout, adapterId + ":" + lineId + "@" + serverHost + ":" + serverPort) {
			this.serverHost = serverHost;
			this.serverPort = serverPort;
			this.username = username;
			this.password = password;
			BusId = adapterId + ":" + lineId;
		}

		protected abstract string transportProtocolName { get; }
		protected abstract Type getSessionType();

		RadiusSession getSession() {
			var connId = RadiusProxy.MakeConnId(username, password, serverHost, serverPort);
			lock (sessions) {
				if (!sessions.TryGetValue(connId, out RadiusSession s)) {
					s = (RadiusSession) Activator.CreateInstance(getSessionType(), serverHost, (int) serverPort, username, password,
						Environment.MachineName + "/" + AppDomain.CurrentDomain.FriendlyName);
					sessions.Add(connId, s);
				}
				return s;
			}
		}

		static void check(RCallResult r, string what) {
			if (r == null || r.Code != 0) {
				throw new ECommException(ExcSeverity.Error, CommError.SystemError, what + ": " + (r?.Message ?? "нет ответа сервера"));
			}
		}

		protected override void InternalOpen(out string connectionDetails) {
			session = getSession();
			try {
				session.Open();
			} catch (Exception e) when ((e as ECommException)?.Severity != ExcSeverity.Fatal) {
				// A server that was not reached is tried anew at the next open; a refused login stays
				// with its session.
				InternalClose();
				throw;
			}
			lock (session.connections) session.connections[BusId] = this;
			try {
				timeslotEvent.Reset();
				check(session.AcquireBus(BusId, out int queuePos), "шина " + BusId + " не выделена");
				if (WaitHandle.WaitAny(new WaitHandle[] { closingEvent, timeslotEvent }, new TimeSpan(0, 3, 0)) != 1) {
					throw new ECommException(ExcSeverity.Error, CommError.TimeoutWait, "шина " + BusId + " не предоставлена");
				}
			} catch {
				InternalClose();
				throw;
			}
			connectionDetails = transportProtocolName + ", сервер " + session.ServerVersion;
		}

		protected override void InternalClose() {
			var s = session;
			if (s == null) return;
			session = null;
			timeslotEvent.Reset();
			try { s.ReleaseBus(BusId); } catch { }
			lock (sessions) {
				lock (s.connections) s.connections.Remove(BusId);
				if (s.connections.Count == 0) {
					foreach (var kv in sessions) if (kv.Value == s) { sessions.Remove(kv.Key); break; }
					try { s.Close(); } catch { }
				}
			}
		}

		protected override int InternalRead(byte[] buf, int Start, int MaxLength) {
			var deadline = DateTime.Now.AddMilliseconds(ReadTimeout);
			while (true) {
				lock (rxBuf) {
					if (rxBuf.Count > 0) {
						int n = Math.Min(MaxLength, rxBuf.Count);
						rxBuf.CopyTo(0, buf, Start, n);
						rxBuf.RemoveRange(0, n);
						return n;
					}
				}
				if (!timeslotEvent.WaitOne(0)) {
					throw new ECommException(ExcSeverity.Error, CommError.SystemError, "шина " + BusId + " отобрана сервером");
				}
				var left = deadline - DateTime.Now;
				if (left <= TimeSpan.Zero || !rxEvent.WaitOne(left)) {
					throw new ECommException(ExcSeverity.NotSet, CommError.Timeout);
				}
			}
		}

		/// <summary>
		/// A send the server does not take within the read time-out means the server is lost: the
		/// connection closes, so that the next open starts a new session.
		/// </summary>
		protected override void InternalWrite(byte[] buf, int Start, int nBytes) {
			var data = new byte[nBytes];
			Array.Copy(buf, Start, data, 0, nBytes);
			var s = session;
			var send = Task.Factory.StartNew(() => s?.Send(BusId, data), TaskCreationOptions.LongRunning);
			try {
				if (!send.Wait(ReadTimeout)) throw new TimeoutException("сервер не отвечает");
			} catch (Exception e) {
				Close();
				throw new ECommException(ExcSeverity.Error, CommError.SystemError, "нет связи с сервером шин: " + (e.InnerException ?? e).Message);
			}
			check(send.Result, "ошибка передачи в шину " + BusId);
		}

		protected override void InternalPurgeComms(PurgeFlags what) {
			if (what.HasFlag(PurgeFlags.PurgeInBuffer)) lock (rxBuf) rxBuf.Clear();
		}

		protected override bool isConflictingWith(Connection Target) {
			return ((RadiusConnection) Target).address == address;
		}

		/// <summary>
		/// The server grants the bus for the period; a zero period takes it away.
		/// </summary>
		public void OnTimeslot(TimeSpan period, bool busOwnerChanged) {
			if (period > TimeSpan.Zero) timeslotEvent.Set(); else timeslotEvent.Reset();
			rxEvent.Set();
		}

		public void OnData(byte[] data) {
			lock (rxBuf) rxBuf.AddRange(data);
			rxEvent.Set();
		}
	}
}
