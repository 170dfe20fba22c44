using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Win;
using Microsoft.Win32;
using Xunit;

namespace Galsanor.Tests {
	/// <summary>
	/// The modem lines of the telephony stand-in come from TAPI_LINES, so these tests run one at a time.
	/// </summary>
	[Collection("modem")]
	public class ModemTests {
		static void setLines(string lines) { MeterLines.SetLines(lines); }

		[Fact]
		public void ModemDialsCarriesBytesAndHangsUp() {
			using (var pty = new Pty()) {
				setLines("Modem One=" + pty.Near);
				// The line is listed as "Modem One" but looked up as "modem one", so the name
				// lookup is expected to ignore case; the permanent id must give back the very same
				// object.
				var modem = ModemManager.Instance.GetModemByName("modem one");
				Assert.NotNull(modem);
				Assert.Same(modem, ModemManager.Instance.GetModemByPermanentId((int) modem.PermanentId));
				Assert.Equal(pty.Near, modem.Port);

				// Turning logging on is checked in the registry: the subkey under HKLM_MODEM_BASE
				// whose FriendlyName matches must get Logging set to the single byte 1 and
				// LoggingPath set to LogFile.
				modem.LoggingEnabled = true;
				using (var cls = Registry.LocalMachine.OpenSubKey(ModemManager.HKLM_MODEM_BASE)) {
					var key = cls.GetSubKeyNames().Select(k => cls.OpenSubKey(k)).Single(k => (string) k.GetValue("FriendlyName") == "Modem One");
					Assert.Equal(new byte[] { 1 }, (byte[]) key.GetValue("Logging"));
					Assert.Equal(modem.LogFile, key.GetValue("LoggingPath"));
				}
				modem.LoggingEnabled = false;

				var conn = new TapiModemConnection(2000, "Modem One", "8 (800) 555-01-02");
				conn.Open();
				Assert.Equal(ConnectionState.Connected, conn.State);
				// An open connection is registered with CommMonitor and must drop out of it again
				// on Close.
				Assert.Contains(conn, CommMonitor.GetConnections());
				conn.Write(new byte[] { 0x10, 0x01, 0x55 }, 0, 3);
				Assert.Equal(new byte[] { 0x10, 0x01, 0x55 }, pty.Receive(3));
				pty.Send(0xAA, 0xBB);
				var buf = new byte[8];
				// Read may return fewer bytes than asked for, so the loop keeps reading until both
				// bytes have arrived.
				int n = 0;
				while (n < 2) n += conn.Read(buf, n, 8 - n);
				Assert.Equal(new byte[] { 0xAA, 0xBB }, buf.Take(2).ToArray());

				conn.Close();
				Assert.Equal(ConnectionState.Closed, conn.State);
				Assert.False(modem.Line.IsOpen);
				Assert.DoesNotContain(conn, CommMonitor.GetConnections());
			}
		}

		[Fact]
		public void ModemReadTimeoutPurgeAndRefusedSettings() {
			using (var pty = new Pty()) {
				setLines("Modem Two=" + pty.Near);
				var conn = new TapiModemConnection(300, "Modem Two", "101");
				conn.Open();
				// A read with nothing to read ends in a Timeout ECommException but leaves the
				// connection Connected, so the caller can try again.
				var ex = Assert.Throws<ECommException>(() => conn.Read(new byte[4], 0, 4));
				Assert.Equal(CommError.Timeout, ex.Error);
				Assert.Equal(ConnectionState.Connected, conn.State);

				pty.Send(1, 2, 3);
				// The pause lets the three bytes reach the connection's input before PurgeInBuffer
				// discards them. Without it, they could arrive after the purge, and the read below
				// would not time out.
				Thread.Sleep(300);
				conn.PurgeComms(PurgeFlags.PurgeInBuffer);
				Assert.Throws<ECommException>(() => conn.Read(new byte[4], 0, 4));

				// A modem connection reports that its baud rate can't be changed, and both ways of
				// setting it throw.
				Assert.False(conn.CanChangeBaudrate);
				Assert.ThrowsAny<Exception>(() => conn.BaudRate = BaudRate.rate9600);
				Assert.ThrowsAny<Exception>(() => conn.SetParams(BaudRate.rate9600, 8, StopBits.one, Parity.none));
				conn.Close();
			}
		}

		[Fact]
		public void FailedDialGivesTranslatedReasonAndUnknownModemIsRefused() {
			// The line points at a device path that doesn't exist, so the dial fails; the message
			// is expected to hold the reason text followed by NoAnswer in brackets.
			setLines("Modem Dead=/tmp/galsanor-no-such-device");
			var ex = Assert.Throws<ECommException>(() => new TapiModemConnection(1000, "Modem Dead", "5550102").Open());
			Assert.Equal(CommError.ModemConnectionFailed, ex.Error);
			Assert.Equal("номер не отвечает (NoAnswer)", ex.Message);

			// A line name that isn't listed gives SystemError rather than ModemConnectionFailed.
			ex = Assert.Throws<ECommException>(() => new TapiModemConnection(1000, "No Such Modem", "1").Open());
			Assert.Equal(CommError.SystemError, ex.Error);
		}

		[Fact]
		public void LinesAddedAndRemovedAreAnnounced() {
			setLines("Modem A=/tmp/a");
			var mm = ModemManager.Instance;
			Assert.NotNull(mm.GetModemByName("Modem A"));
			var events = new System.Collections.Concurrent.BlockingCollection<string>();
			// TAPI_LINES is changed directly here, without SetLines, so ModemManager must notice
			// the change itself. It must announce each added or removed modem through
			// OnModemsChanged within five seconds, as the kind of change and the modem name.
			ModemManager.ModemsChangedDelegate h = (t, m) => events.Add(t + " " + m.Name);
			mm.OnModemsChanged += h;
			try {
				Environment.SetEnvironmentVariable("TAPI_LINES", "Modem A=/tmp/a;Modem B=/tmp/b");
				Assert.True(events.TryTake(out string e1, 5000));
				Assert.Equal("ModemAdded Modem B", e1);
				Environment.SetEnvironmentVariable("TAPI_LINES", "Modem B=/tmp/b");
				Assert.True(events.TryTake(out string e2, 5000));
				Assert.Equal("ModemRemoved Modem A", e2);
				Assert.Null(mm.GetModemByName("Modem A"));
			} finally {
				// The handler is removed in finally, so a failed assert doesn't leave it
				// subscribed to the shared ModemManager.Instance.
				mm.OnModemsChanged -= h;
			}
		}
	}

	public class RadiusTests {
		/// <summary>
		/// Port 0 lets the system pick a free port; the test reads that port back and stops the
		/// listener so the server can bind it.
		/// </summary>
		public static int FreePort() {
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int p = ((IPEndPoint) l.LocalEndpoint).Port;
			l.Stop();
			return p;
		}

		[Fact]
		public void RemoteBusCarriesBytesAndIsReleasedOnClose() {
			using (var pty = new Pty()) {
				int port = FreePort();
				// The server's bus id is the text before '=', here RS1:1, and the connection is
				// given it as RS1 and 1.
				using (var server = new Radius.RadiusServer(port, "operator:secret", "RS1:1=" + pty.Near, TimeSpan.FromMinutes(1))) {
					var conn = new RadiusWcfConnection(2000, "localhost", (ushort) port, "operator", "secret", "RS1", 1);
					conn.Open();
					conn.Write(new byte[] { 1, 2, 3 }, 0, 3);
					Assert.Equal(new byte[] { 1, 2, 3 }, pty.Receive(3));
					pty.Send(9, 8);
					var buf = new byte[4];
					int n = 0;
					while (n < 2) n += conn.Read(buf, n, 4 - n);
					Assert.Equal(new byte[] { 9, 8 }, buf.Take(2).ToArray());
					// Once the pending bytes are read, a further read ends in Timeout.
					Assert.Equal(CommError.Timeout, Assert.Throws<ECommException>(() => conn.Read(buf, 0, 4)).Error);
					conn.Close();

					// The bus is free again: another session gets it.
					var second = new RadiusWcfConnection(2000, "localhost", (ushort) port, "operator", "secret", "RS1", 1);
					second.Open();
					second.Close();
				}
			}
		}

		[Fact]
		public void WrongPasswordFailsFatallyAndKeepsFailing() {
			int port = FreePort();
			using (new Radius.RadiusServer(port, "operator:secret", "RS1:1=/tmp/none", TimeSpan.FromMinutes(1))) {
				var conn = new RadiusWcfConnection(1000, "localhost", (ushort) port, "operator", "wrong", "RS1", 1);
				// A refused login is Fatal. A second connection with the same credentials gets
				// back the very same exception object, so the failure is kept and thrown again.
				var first = Assert.Throws<ECommException>(() => conn.Open());
				Assert.Equal(ExcSeverity.Fatal, first.Severity);
				var again = Assert.Throws<ECommException>(() => new RadiusWcfConnection(1000, "localhost", (ushort) port, "operator", "wrong", "RS1", 1).Open());
				Assert.Same(first, again);
			}
		}

		[Fact]
		public void ProxyRoutesCallbacksAndEndsTimeslotsOnClose() {
			using (var pty = new Pty()) {
				int port = FreePort();
				using (new Radius.RadiusServer(port, "operator:secret", "RS2:1=" + pty.Near, TimeSpan.FromMinutes(1))) {
					// The proxy logs in with its own session and reports success through ok. The
					// bus is acquired through proxy.Session, yet device bytes must still reach the
					// connection associated with RS2:1.
					var proxy = new RadiusProxy(1, "localhost", port, "operator", "secret", "tests", out bool ok);
					Assert.True(ok);
					var conn = new RadiusWcfConnection(2000, "localhost", (ushort) port, "operator", "secret", "RS2", 1);
					proxy.AssociateBus("RS2:1", conn);
					Assert.Equal(Radius.ResultCode.OK, proxy.Session.AcquireBus("RS2:1", out int pos).result);
					Thread.Sleep(300);
					pty.Send(7, 7, 7);
					var buf = new byte[3];
					int n = 0;
					while (n < 3) n += conn.Read(buf, n, 3 - n);
					Assert.Equal(new byte[] { 7, 7, 7 }, buf);

					// Closing the proxy ends the connection's use of the bus, and a read then
					// fails with SystemError.
					proxy.Close();
					Assert.Equal(CommError.SystemError, Assert.Throws<ECommException>(() => conn.Read(buf, 0, 3)).Error);
				}
			}
		}
	}
}
