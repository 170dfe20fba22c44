/*
 * Holds a session on the remote bus server: the server host and TCP port, the user credentials, a
 * client description, the server version once known, and the connections that share the session.
 * Subclasses implement opening, closing and the per-bus calls, and each call returns an
 * RCallResult with a code and a message.
 */
using System.Collections.Generic;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Radius {
	public class RCallResult {
		public readonly int Code;
		public readonly string Message;

		public RCallResult(int code, string message) {
			Code = code;
			Message = message;
		}
	}

	/// <summary>
	/// A user session on the remote bus server, shared by the connections to its buses.
	/// </summary>
	public abstract class RadiusSession {
		/// <summary>
		/// This is protected internal, so code elsewhere in the assembly can add and remove
		/// connections by key.
		/// </summary>
		protected internal readonly Dictionary<string, RadiusConnection> connections = new Dictionary<string, RadiusConnection>();
		protected readonly string srvHost, username, password, clientDescription;
		protected readonly int srvTcpPort;
		protected string serverVersion;

		protected RadiusSession(string address, int port, string username, string password, string clientDescription) {
			srvHost = address;
			srvTcpPort = port;
			this.username = username;
			this.password = password;
			this.clientDescription = clientDescription;
		}

		public string ServerVersion { get { return serverVersion; } }

		public abstract void Open();
		protected abstract void closeSession();

		/// <summary>
		/// Close only delegates to the subclass's closeSession.
		/// </summary>
		public void Close() { closeSession(); }
		/// <summary>
		/// The implementation fills the out parameter queuePos together with the result.
		/// </summary>
		public abstract RCallResult AcquireBus(string busId, out int queuePos);
		public abstract RCallResult ReleaseBus(string busId);
		public abstract RCallResult Send(string busId, byte[] data);
		public abstract RCallResult IsBusConnected(string busId, out bool isConnected);
	}
}
