// Stand-in for the remote bus server's client library: the user session contract and the helper that
// opens a duplex WCF session (net.tcp, no security) to the server at net.tcp://address:port/radius.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Radius {
	public enum ResultCode { OK = 0, NotLoggedIn = 1, UnknownBus = 2, NotOwner = 3, DeviceError = 4 }

	[DataContract]
	public class CallResult {
		[DataMember] public ResultCode result;
		[DataMember] public string message;
	}

	[ServiceContract(CallbackContract = typeof(IUserSessionCallback), SessionMode = SessionMode.Required)]
	public interface IUserSession {
		[OperationContract] bool Login(string username, string password, string clientDescription, out string serverVersion);
		[OperationContract] CallResult AcquireBus(string busId, out int queuePos);
		[OperationContract] CallResult ReleaseBus(string busId);
		[OperationContract] CallResult Send(string busId, byte[] data);
		[OperationContract] CallResult IsBusConnected(string busId, out bool isConnected);
		[OperationContract(IsOneWay = true)] void Logout();
	}

	public interface IUserSessionCallback {
		[OperationContract(IsOneWay = true)] void OnTimeslot(string bus, TimeSpan period, bool busOwnerChanged);
		[OperationContract(IsOneWay = true)] void OnData(string bus, byte[] data);
	}

	public static class Helper {
		public static NetTcpBinding Binding() {
			return new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 1 << 20 };
		}

		public static IUserSession OpenUserSession(IUserSessionCallback callback, string address, int port, string username, string password,
			string clientDescription, out string serverVersion, out bool authenticated) {
			var factory = new DuplexChannelFactory<IUserSession>(new InstanceContext(callback), Binding(),
				new EndpointAddress("net.tcp://" + address + ":" + port + "/radius"));
			var session = factory.CreateChannel();
			authenticated = session.Login(username, password, clientDescription, out serverVersion);
			return session;
		}

		public static void CloseUserSession(IUserSession session) {
			if (session == null) return;
			// Closing a duplex channel gracefully times out under Mono: the server is told by Logout,
			// then the channel is dropped.
			try { session.Logout(); } catch { }
			((IClientChannel) session).Abort();
		}
	}
}
