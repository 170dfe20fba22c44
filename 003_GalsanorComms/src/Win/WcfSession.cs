/*
 * Holds one WCF user session to a Radius server and routes its callbacks to the connections
 * registered by bus id. Open creates the proxy once and authenticates. The server's timeslot and
 * data callbacks are then dispatched to the matching RadiusConnection. The bus calls forward to
 * the proxy and wrap each reply's integer code and message in an RCallResult, or return null when
 * the reply is null.
 */
using global::Radius;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Radius;
using System;

namespace Galsanor.Comms.Win {
	public class WcfSession : RadiusSession, global::Radius.IUserSessionCallback {
		Exception sessionOpenException;

		public global::Radius.IUserSession radiusWcfProxy { get; private set; }

		public WcfSession(string address, int port, string username, string password, string clientDescription) :
				base(address, port, username, password, clientDescription) {
		}

		/// <summary>
		/// Runs under the lock on connections. The first failure, including a rejected login, is
		/// stored and rethrown on every later call. Once a proxy exists, later calls return at
		/// once.
		/// </summary>
		public override void Open() {
			lock (connections) {
				if (sessionOpenException != null) throw sessionOpenException;
				if (radiusWcfProxy != null) return;

				try {
					radiusWcfProxy = global::Radius.Helper.OpenUserSession(this, srvHost, srvTcpPort,
						username, password, clientDescription, out serverVersion, out bool passedAuthorization);

					if (!passedAuthorization) throw
							new ECommException(ExcSeverity.Fatal, CommError.SystemError, "ошибка подключения к серверу Radius: неправильное имя пользователя или пароль");
				} catch (Exception e) {
					sessionOpenException = e;
					throw;
				}
			}
		}

		protected override void closeSession() {
			global::Radius.Helper.CloseUserSession(radiusWcfProxy);
		}

		/// <summary>
		/// Callbacks for unknown bus ids are ignored. Exceptions from the connection are swallowed,
		/// so they never reach the WCF callback caller.
		/// </summary>
		void global::Radius.IUserSessionCallback.OnTimeslot(string busId, TimeSpan period, bool busOwnerChanged) {
			try {
				if (connections.TryGetValue(busId, out RadiusConnection dispatcher)) dispatcher.OnTimeslot(period, busOwnerChanged);
			} catch (Exception) {
			}
		}

		void global::Radius.IUserSessionCallback.OnData(string busId, byte[] data) {
			try {
				if (connections.TryGetValue(busId, out RadiusConnection dispatcher)) dispatcher.OnData(data);
			} catch (Exception) {
			}
		}

		public override RCallResult AcquireBus(string busId, out int queuePos) {
			global::Radius.CallResult result = radiusWcfProxy.AcquireBus(busId, out queuePos);
			if (result == null) return null;
			return new RCallResult((int)result.result, result.message);
		}

		public override RCallResult ReleaseBus(string busId) {
			// The null-conditional call lets this run when no proxy was ever opened, returning
			// null.
			global::Radius.CallResult result = radiusWcfProxy?.ReleaseBus(busId);
			if (result == null) return null;
			return new RCallResult((int)result.result, result.message);
		}

		public override RCallResult Send(string busId, byte[] data) {
			global::Radius.CallResult result = radiusWcfProxy.Send(busId, data);
			if (result == null) return null;
			return new RCallResult((int)result.result, result.message);
		}

		public override RCallResult IsBusConnected(string busId, out bool isConnected) {
			var res = radiusWcfProxy.IsBusConnected(busId, out isConnected);
			if (res == null) return null;
			return new RCallResult((int)res.result, res.message);
		}
	}
}
