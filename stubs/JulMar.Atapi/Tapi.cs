// Stand-in for the JulMar.Atapi telephony library. The modem lines come from the setting TAPI_LINES
// (an environment variable: "line name=device path;..."), each line dialling the stand-in meter behind
// its device path. Each line is registered under the modem registry key as a modem driver would.
// A dial connects when the device exists and ends in NoAnswer when it does not.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace JulMar.Atapi {
	public enum MediaModes { Unknown = 0, DataModem = 0x10 }

	public enum TranslationOptions { None = 0 }

	public enum CallState { Unknown, Dialing, Connected, Disconnected, Idle }

	public enum DisconnectModes {
		Normal = 0x1, Unknown = 0x2, Reject = 0x4, Busy = 0x8, NoAnswer = 0x10, BadAddress = 0x20, Unreachable = 0x40,
		Congestion = 0x80, Incompatible = 0x100, Unavailable = 0x200, NoDialtone = 0x400, NumberChanged = 0x800,
		OutOfOrder = 0x1000, TemporaryFailure = 0x2000, QosUnavailable = 0x4000, Blocked = 0x8000,
		DoNotDisturb = 0x10000, Canceled = 0x20000
	}

	public class CallStateEventArgs : EventArgs {
		public readonly CallState CallState;
		public CallStateEventArgs(CallState state) { CallState = state; }
	}

	public class DisconnectedCallStateEventArgs : CallStateEventArgs {
		public readonly DisconnectModes Mode;
		public DisconnectedCallStateEventArgs(DisconnectModes mode) : base(CallState.Disconnected) { Mode = mode; }
	}

	public class LineAddedEventArgs : EventArgs {
		public readonly TapiLine Line;
		public LineAddedEventArgs(TapiLine line) { Line = line; }
	}

	public class LineRemovedEventArgs : EventArgs {
		public readonly TapiLine Line;
		public LineRemovedEventArgs(TapiLine line) { Line = line; }
	}

	public class LineCapabilities {
		/// <summary>
		/// Every line reports these same fixed device classes, where the real capabilities are read
		/// from the device.
		/// </summary>
		public string[] AvailableDeviceClasses { get; } = { "tapi/line", "comm", "comm/datamodem" };
	}

	public class NumberInfo {
		public string DialableNumber { get; internal set; }
	}

	public class MakeCallParams {
		public MediaModes MediaMode { get; set; }
	}

	public class TapiCall {
		readonly TapiLine line;
		readonly string number;

		internal TapiCall(TapiLine line, string number) {
			this.line = line;
			this.number = number;
		}

		public CallState CallState { get; private set; } = CallState.Dialing;

		internal void dial() {
			Thread.Sleep(200);
			if (number.Length == 0) change(new DisconnectedCallStateEventArgs(DisconnectModes.BadAddress));
			else if (File.Exists(line.DevicePath)) change(new CallStateEventArgs(CallState.Connected));
			else change(new DisconnectedCallStateEventArgs(DisconnectModes.NoAnswer));
		}

		void change(CallStateEventArgs e) {
			CallState = e.CallState;
			line.raise(e);
		}

		/// <summary>
		/// A new handle to the device behind the connected call; the taker closes it.
		/// </summary>
		public IntPtr GetCommHandle() {
			if (CallState != CallState.Connected) throw new InvalidOperationException("вызов не соединён");
			return new IntPtr(SerialPortEx.SerialPort.OpenDevice(line.DevicePath));
		}

		public void Drop() {
			if (CallState == CallState.Idle) return;
			change(new CallStateEventArgs(CallState.Idle));
		}
	}

	public class TapiLine {
		public string Name { get; }
		public long PermanentId { get; }
		public LineCapabilities Capabilities { get; } = new LineCapabilities();
		internal readonly string DevicePath;
		public bool IsOpen { get; private set; }
		public event EventHandler<CallStateEventArgs> CallStateChanged;

		internal TapiLine(string name, string devicePath, long permanentId) {
			Name = name;
			DevicePath = devicePath;
			PermanentId = permanentId;
		}

		internal void raise(CallStateEventArgs e) { CallStateChanged?.Invoke(this, e); }

		/// <summary>
		/// Only the open flag is set and the media mode is ignored, whereas the real line opens the
		/// TAPI device for that mode.
		/// </summary>
		public void Open(MediaModes mode) { IsOpen = true; }

		public void Close() { IsOpen = false; }

		/// <summary>
		/// The options and dialing rules are ignored here: only the digits, * and # are kept, where
		/// the real library translates the number through TAPI.
		/// </summary>
		public NumberInfo TranslateNumber(string number, TranslationOptions options) {
			return new NumberInfo { DialableNumber = new string(number.Where(c => char.IsDigit(c) || c == '*' || c == '#').ToArray()) };
		}

		/// <summary>
		/// The country code and call parameters are ignored in this stub.
		/// </summary>
		public TapiCall MakeCall(string dialableNumber, string countryCode, MakeCallParams param) {
			if (!IsOpen) throw new InvalidOperationException("линия не открыта");
			var call = new TapiCall(this, dialableNumber);
			ThreadPool.QueueUserWorkItem(_ => call.dial());
			return call;
		}
	}

	public class TapiManager {
		public const string MODEM_CLASS_KEY = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E96D-E325-11CE-BFC1-08002BE10318}";
		static readonly Dictionary<string, long> permanentIds = new Dictionary<string, long>();

		readonly List<TapiLine> lines = new List<TapiLine>();
		Timer watch;
		public event EventHandler<LineAddedEventArgs> LineAdded;
		public event EventHandler<LineRemovedEventArgs> LineRemoved;

		/// <summary>
		/// The application name is ignored here; the real manager passes it to TAPI on
		/// initialization.
		/// </summary>
		public TapiManager(string appName) { }

		public TapiLine[] Lines {
			get { lock (lines) return lines.ToArray(); }
		}

		public bool Initialize() {
			update();
			watch = new Timer(_ => update(), null, 500, 500);
			return true;
		}

		/// <summary>
		/// Only the polling stops here, whereas the real manager shuts TAPI down.
		/// </summary>
		public void Shutdown() {
			watch?.Dispose();
			watch = null;
		}

		static Dictionary<string, string> setting() {
			return (Environment.GetEnvironmentVariable("TAPI_LINES") ?? "").Split(';')
				.Select(s => s.Split(new[] { '=' }, 2)).Where(a => a.Length == 2 && a[0].Trim() != "")
				.GroupBy(a => a[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
		}

		/// <summary>
		/// Follows the setting: new lines are registered and announced, lines gone are announced removed.
		/// </summary>
		void update() {
			var now = setting();
			var added = new List<TapiLine>();
			var removed = new List<TapiLine>();
			lock (lines) {
				foreach (var l in lines.Where(l => !now.TryGetValue(l.Name, out string p) || p != l.DevicePath).ToList()) {
					lines.Remove(l);
					removed.Add(l);
				}
				foreach (var kv in now.Where(kv => !lines.Any(l => l.Name == kv.Key))) {
					var l = new TapiLine(kv.Key, kv.Value, permanentId(kv.Key));
					register(l);
					lines.Add(l);
					added.Add(l);
				}
			}
			if (watch == null) return;
			foreach (var l in removed) LineRemoved?.Invoke(this, new LineRemovedEventArgs(l));
			foreach (var l in added) LineAdded?.Invoke(this, new LineAddedEventArgs(l));
		}

		static long permanentId(string name) {
			lock (permanentIds) {
				if (!permanentIds.TryGetValue(name, out long id)) permanentIds.Add(name, id = permanentIds.Count + 1);
				return id;
			}
		}

		/// <summary>
		/// The modem's key ("0000", "0001", ...) with its name and port, as a driver install leaves it.
		/// </summary>
		static void register(TapiLine line) {
			try {
				using (var cls = Registry.LocalMachine.CreateSubKey(MODEM_CLASS_KEY)) {
					var names = cls.GetSubKeyNames();
					foreach (var n in names) {
						using (var k = cls.OpenSubKey(n, true)) {
							if (Convert.ToString(k.GetValue("FriendlyName")) == line.Name) {
								k.SetValue("attachedTo", line.DevicePath);
								return;
							}
						}
					}
					using (var k = cls.CreateSubKey(names.Length.ToString("D4"))) {
						k.SetValue("FriendlyName", line.Name);
						k.SetValue("attachedTo", line.DevicePath);
						k.SetValue("Logging", new byte[] { 0 });
					}
				}
			} catch { }
		}
	}
}
