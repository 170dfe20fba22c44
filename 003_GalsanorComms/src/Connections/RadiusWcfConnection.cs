/*
 * Connects to a Radius server over WCF. All connection behavior comes from RadiusConnection; this
 * class only supplies the "WCF" protocol name and WcfSession as the session type that the base
 * class uses.
 */
using Galsanor.Comms.Win;
using System;

namespace Galsanor.Comms.Connections {
	public class RadiusWcfConnection : RadiusConnection {

		public RadiusWcfConnection(int readTimeout, string serverHost, ushort serverPort,
			string username, string password, string adapterId, int lineId)
			: base(readTimeout, serverHost, serverPort, username, password, adapterId, lineId) {
		}

		protected override string transportProtocolName {
			get {
				return "WCF";
			}
		}

		protected override Type getSessionType() {
			return typeof(WcfSession);
		}
	} //class RadiusWcfConnection
} //namespace Galsanor.Comms.Connections
