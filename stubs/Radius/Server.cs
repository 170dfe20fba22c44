// Stand-in for the remote bus server: checks users and passwords from its settings, lends the buses
// (each a device file of a stand-in meter) one session at a time, relays Send to the bus and the bus
// output back through the one-way OnData, and grants the bus in time slots through OnTimeslot.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace Radius {
	public class RadiusServer : IDisposable {
		public const string Version = "stand-in 1.0";
		internal readonly Dictionary<string, string> users;
		internal readonly Dictionary<string, Bus> buses;
		internal readonly TimeSpan timeslot;
		readonly ServiceHost host;

		/// <param name="users">"user:password;..."</param>
		/// <param name="buses">"bus id=device path;..."</param>
		public RadiusServer(int port, string users, string buses, TimeSpan timeslot) {
			this.users = parse(users, ':');
			this.buses = parse(buses, '=').ToDictionary(kv => kv.Key, kv => new Bus(kv.Key, kv.Value));
			this.timeslot = timeslot;
			host = new ServiceHost(typeof(UserSession));
			host.Description.Behaviors.Add(new UserSessionFactory(this));
			host.AddServiceEndpoint(typeof(IUserSession), Helper.Binding(), "net.tcp://localhost:" + port + "/radius");
			host.Open();
		}

		static Dictionary<string, string> parse(string s, char sep) {
			return (s ?? "").Split(';').Select(e => e.Split(new[] { sep }, 2)).Where(a => a.Length == 2)
				.ToDictionary(a => a[0].Trim(), a => a[1].Trim());
		}

		public void Dispose() {
			try { host.Close(); } catch { host.Abort(); }
			foreach (var b in buses.Values) b.Lend(null);
		}

		internal class Bus {
			public readonly string Id, DevicePath;
			public UserSession Owner;
			public readonly List<UserSession> Queue = new List<UserSession>();
			SerialPortEx.SerialPort port;

			public Bus(string id, string devicePath) { Id = id; DevicePath = devicePath; }

			public bool Connected { get { return port != null && port.IsOpen; } }

			/// <summary>
			/// Hands the bus to the session (or to none), opening the device and relaying its output.
			/// </summary>
			public void Lend(UserSession s) {
				port?.Close();
				port = null;
				Owner = s;
				if (s == null) return;
				var p = new SerialPortEx.SerialPort(DevicePath, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One) { ReadTimeout = 200 };
				p.Open();
				port = p;
				new Thread(() => relay(p, s)) { IsBackground = true }.Start();
			}

			void relay(SerialPortEx.SerialPort p, UserSession s) {
				var buf = new byte[1024];
				while (p.IsOpen && Owner == s) {
					int n;
					try { n = p.Read(buf, 0, buf.Length); } catch (TimeoutException) { continue; } catch { return; }
					try { s.Callback.OnData(Id, buf.Take(n).ToArray()); } catch { }
				}
			}

			public void Write(byte[] data) { port.Write(data, 0, data.Length); }
		}
	}

	class UserSessionFactory : System.ServiceModel.Dispatcher.IInstanceProvider, System.ServiceModel.Description.IServiceBehavior {
		readonly RadiusServer server;
		public UserSessionFactory(RadiusServer server) { this.server = server; }
		public object GetInstance(InstanceContext ic) { return new UserSession(server); }
		public object GetInstance(InstanceContext ic, System.ServiceModel.Channels.Message m) { return GetInstance(ic); }
		public void ReleaseInstance(InstanceContext ic, object instance) { ((UserSession) instance).Logout(); }
		public void AddBindingParameters(System.ServiceModel.Description.ServiceDescription d, ServiceHostBase h,
			System.Collections.ObjectModel.Collection<System.ServiceModel.Description.ServiceEndpoint> e, System.ServiceModel.Channels.BindingParameterCollection p) { }
		public void ApplyDispatchBehavior(System.ServiceModel.Description.ServiceDescription d, ServiceHostBase h) {
			foreach (System.ServiceModel.Dispatcher.ChannelDispatcher cd in h.ChannelDispatchers)
				foreach (var ed in cd.Endpoints) ed.DispatchRuntime.InstanceProvider = this;
		}
		public void Validate(System.ServiceModel.Description.ServiceDescription d, ServiceHostBase h) { }
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
	class UserSession : IUserSession {
		readonly RadiusServer server;
		internal IUserSessionCallback Callback;
		bool loggedIn;

		public UserSession(RadiusServer server) { this.server = server; }

		static CallResult result(ResultCode code, string message = null) { return new CallResult { result = code, message = message }; }

		public bool Login(string username, string password, string clientDescription, out string serverVersion) {
			serverVersion = RadiusServer.Version;
			Callback = OperationContext.Current.GetCallbackChannel<IUserSessionCallback>();
			loggedIn = username != null && server.users.TryGetValue(username, out string p) && p == password;
			return loggedIn;
		}

		CallResult find(string busId, out RadiusServer.Bus bus) {
			bus = null;
			if (!loggedIn) return result(ResultCode.NotLoggedIn, "вход не выполнен");
			if (!server.buses.TryGetValue(busId, out bus)) return result(ResultCode.UnknownBus, "нет шины " + busId);
			return null;
		}

		void grant(RadiusServer.Bus bus, UserSession s) {
			try {
				bus.Lend(s);
			} catch (Exception e) {
				bus.Owner = null;
				s.Callback.OnTimeslot(bus.Id, TimeSpan.Zero, false);
				Console.Error.WriteLine("шина " + bus.Id + ": " + e.Message);
				return;
			}
			ThreadPool.QueueUserWorkItem(_ => { try { s.Callback.OnTimeslot(bus.Id, server.timeslot, true); } catch { } });
		}

		public CallResult AcquireBus(string busId, out int queuePos) {
			queuePos = 0;
			var r = find(busId, out var bus);
			if (r != null) return r;
			lock (bus) {
				if (bus.Owner == this) return result(ResultCode.OK);
				if (bus.Owner == null) {
					grant(bus, this);
					return bus.Owner == this ? result(ResultCode.OK) : result(ResultCode.DeviceError, "шина " + busId + " неисправна");
				}
				if (!bus.Queue.Contains(this)) bus.Queue.Add(this);
				queuePos = bus.Queue.IndexOf(this) + 1;
				return result(ResultCode.OK);
			}
		}

		public CallResult ReleaseBus(string busId) {
			var r = find(busId, out var bus);
			if (r != null) return r;
			release(bus);
			return result(ResultCode.OK);
		}

		void release(RadiusServer.Bus bus) {
			lock (bus) {
				bus.Queue.Remove(this);
				if (bus.Owner != this) return;
				bus.Lend(null);
				while (bus.Owner == null && bus.Queue.Count > 0) {
					var next = bus.Queue[0];
					bus.Queue.RemoveAt(0);
					grant(bus, next);
				}
			}
		}

		public CallResult Send(string busId, byte[] data) {
			var r = find(busId, out var bus);
			if (r != null) return r;
			lock (bus) {
				if (bus.Owner != this) return result(ResultCode.NotOwner, "шина " + busId + " не выделена этому сеансу");
				try { bus.Write(data); } catch (Exception e) { return result(ResultCode.DeviceError, e.Message); }
			}
			return result(ResultCode.OK);
		}

		public CallResult IsBusConnected(string busId, out bool isConnected) {
			isConnected = false;
			var r = find(busId, out var bus);
			if (r != null) return r;
			isConnected = bus.Owner == this && bus.Connected;
			return result(ResultCode.OK);
		}

		public void Logout() {
			foreach (var b in server.buses.Values) release(b);
			loggedIn = false;
		}
	}
}
