/*
 * Routes callbacks from one remote user session to the RadiusConnection registered for each bus.
 * The constructor opens the session with the proxy itself as the callback target. AssociateBus
 * links connections to bus ids, and the timeslot and data callbacks look up the bus and forward to
 * the linked connection. Close ends the session and sends each linked connection a final
 * zero-length timeslot.
 */
using System;
using System.Collections.Generic;
using Radius;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Win {
    public class RadiusProxy : IUserSessionCallback {
        /// <summary>
        /// Builds a key from the trimmed username, password and address plus the port, e.g. (" u ",
        /// "p", "host ", 10) gives "u:p@host:10"; a null string argument throws from Trim.
        /// </summary>
        public static string MakeConnId(string username, string password, string address, int port) {
            return String.Format("{0}:{1}@{2}:{3}", username.Trim(),password.Trim(),address.Trim(),port);
        }

        public readonly int Id;
        public readonly string ConnId;
        public readonly IUserSession Session;
        public readonly string ServerVersion;

        Dictionary<string, RadiusConnection> busLinks=new Dictionary<string,RadiusConnection>();

        public RadiusProxy(int proxyId, string address, int port, string username, string password, string clientDescription, out bool authenticated) {
            this.Id = proxyId;

            // Passes this as the callback target, so OnTimeslot and OnData can be called for the
            // session; ServerVersion and authenticated are filled in by the helper.
            Session = Helper.OpenUserSession(this, address, port, username, password, clientDescription, out ServerVersion, out authenticated);
            ConnId = MakeConnId(username, password, address, port);
        }
       
        void IUserSessionCallback.OnTimeslot(string bus, TimeSpan period, bool busOwnerChanged) {
            // Any exception raised while dispatching is caught and discarded, so none escapes to
            // the caller of this callback.
            try {
                RadiusConnection rc;
                // Reads the map under the lock that AssociateBus uses when it writes it.
                lock (busLinks) busLinks.TryGetValue(bus, out rc);
                // The connection is called outside the lock, so a slow handler does not hold up
                // AssociateBus.
                if (rc != null) {
                    rc.OnTimeslot(period, busOwnerChanged);
                }
            } catch (Exception) {
            }
        }

        void IUserSessionCallback.OnData(string bus, byte[] data) {
            try {
                RadiusConnection rc;
                lock (busLinks) busLinks.TryGetValue(bus, out rc);
                if (rc != null) {
                    rc.OnData(data);
                }
            } catch(Exception) {
            }
        }

        /// <summary>
        /// A null connection removes the bus link; a non-null one adds it or replaces the existing
        /// link for that bus id.
        /// </summary>
        public void AssociateBus(string busId, RadiusConnection rc) {
            lock(busLinks) {
                if (rc != null) {
                    busLinks[busId] = rc;
                } else {
                    busLinks.Remove(busId);
                }
            }
        }

        public void Close() {
            // The session is closed before connections are notified; links are not removed, so
            // busLinks keeps its entries after Close.
            Helper.CloseUserSession(Session);

            lock(busLinks) {
                foreach (var kvp in busLinks) {
                    // Each linked connection gets a zero period with no owner change, all under
                    // the lock, so AssociateBus waits until every connection has been notified.
                    kvp.Value.OnTimeslot(new TimeSpan(0), false);
                }
            }
        }
    }
}
