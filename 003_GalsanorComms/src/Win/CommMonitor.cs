using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Win {
	public enum ModemsChangedEventType { ModemAdded, ModemRemoved }

	/// <summary>
	/// Keeps the open connections and feeds their events to the comm monitor window while it is shown.
	/// </summary>
	public static class CommMonitor {
		static readonly List<Connection> connections = new List<Connection>();
		static MonitorForm form;

		public static Connection[] GetConnections() {
			lock (connections) return connections.ToArray();
		}

		internal static void Register(Connection c) {
			lock (connections) if (!connections.Contains(c)) connections.Add(c);
		}

		internal static void Unregister(Connection c) {
			lock (connections) connections.Remove(c);
		}

		internal static void AddEvent(Connection.MonitorEvent evt) {
			form?.AddEvent(evt);
		}

		/// <summary>
		/// Shows the monitor window, or brings it to the front when it is already shown.
		/// </summary>
		public static void Start() {
			if (form != null) {
				form.ToFront();
				return;
			}
			var f = new MonitorForm();
			f.FormClosed += (s, e) => form = null;
			form = f;
			f.Show();
		}

		public static void Stop() {
			form?.Close();
			form = null;
		}

		/// <summary>
		/// Ctrl+Alt+M anywhere in the application opens the monitor.
		/// </summary>
		public static void RegisterCtrlAltM() {
			Application.AddMessageFilter(new HotKeyFilter());
		}

		class HotKeyFilter : IMessageFilter {
			const int WM_KEYDOWN = 0x100;

			public bool PreFilterMessage(ref Message m) {
				if (m.Msg != WM_KEYDOWN || (Keys) (int) m.WParam != Keys.M || Control.ModifierKeys != (Keys.Control | Keys.Alt)) return false;
				Start();
				return true;
			}
		}
	}
}
