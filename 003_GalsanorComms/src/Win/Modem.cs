/*
 * Wraps one TAPI line that ModemManager has classed as a data modem, and reads the modem's
 * attached port and logging settings from its registry key when constructed. The LoggingEnabled
 * setter writes the logging flag back to that key. When logging is switched on, it also writes a
 * log path under the Windows folder, and it updates local state only after those writes succeed.
 */
using System;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.ComponentModel;
using System.IO;
using JulMar.Atapi;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Galsanor.Comms.Win {
	public class Modem {

		private TapiLine line;
		public readonly string Port;
		public string LogFile { get; private set; }
		private bool loggingEnabled;

		private string group;

		[Browsable(false)]
		public TapiLine Line {
			get { return line; }
		}
		public string Name {
			get { return line.Name; }
		}
		/// <summary>
		/// The registry key is found through ModemManager.Instance by matching FriendlyName to
		/// line.Name. If no key matches, Port and LogFile stay null and logging reads as off.
		/// </summary>
		public Modem(TapiLine line) {
			if (line == null)
				throw new ArgumentNullException("line");
			this.line = line;
			LogFile = null;
			// Passing false asks findModemKey for a read-only key.
			bool discard = false;
			RegistryKey key = ModemManager.Instance.findModemKey(line.Name, ref discard);
			if (key != null) {
				try {
					Port = Convert.ToString(key.GetValue("attachedTo"));
					// Logging is stored as binary data: {1} gives true, while {0}, an empty array
					// or a missing value gives false.
					Byte[] data = (Byte[])key.GetValue("Logging", null);
					loggingEnabled = (data != null) && (data.Length != 0) && (data[0] != 0);
					LogFile = Convert.ToString(key.GetValue("LoggingPath"));
				}
				catch {
				}
				finally {
					key.Close();
				}
			}
		}

		public bool LoggingEnabled {
			get { return loggingEnabled; }
			set {
				// An unchanged value returns early without touching the registry.
				if (value == loggingEnabled) return;

				bool writeAccess = true;
				// The call requests a writable key. findModemKey clears writeAccess if access is
				// denied, and the setter then returns silently with the old value.
				RegistryKey key = ModemManager.Instance.findModemKey(line.Name, ref writeAccess);
				if (key == null || writeAccess == false) return;

				try {
					key.SetValue("Logging", new Byte[] { (value ? (Byte)1 : (Byte)0) });
					if (value) {
						// A line named X logs to <Windows folder>\ModemLogs\ModemLog_X.txt.
						// Turning logging off leaves LogFile and LoggingPath as they were.
						LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows)
							, "ModemLogs", "ModemLog_" + line.Name + ".txt");
						key.SetValue("LoggingPath", LogFile);
					}
					// This runs only after the registry writes; if SetValue throws, the exception
					// propagates once finally closes the key.
					loggingEnabled = value;
				}
				finally {
					key.Close();
				}
			}
		}

		public Int64 PermanentId {
			get { return line.PermanentId; }
		}

		public string Group {
			get {
				// A null, empty or whitespace-only group reads back as an empty string.
				if (!String.IsNullOrWhiteSpace(group))
					return group;

				return string.Empty;
			}
			set {
				group = value;
			}
		}

		public override string ToString() {
			// A modem on port COM3 shows as "<name> (COM3)", and one with no port shows as just
			// its name.
			return Name + (String.IsNullOrEmpty(Port) ? "" : " (" + Port + ")");
		}

	}

}
