/*
 * Lazily created singleton that lists the TAPI lines able to act as data modems and keeps that
 * list current. init opens the modem class registry key and starts a TapiManager, whose LineAdded
 * and LineRemoved events add or remove Modem wrappers. The list is built only on the first read of
 * Modems, and events arriving before then are ignored. mListLock guards the list across the
 * property, the handlers and the lookups. Dispose tears down TAPI, the list and the key;
 * Reinitialize runs Dispose and then init.
 */
using System;
using System.Collections.Generic;

using JulMar.Atapi;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Galsanor.Comms.Win {
	public class ModemManager : IDisposable {

		public const String HKLM_MODEM_BASE = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E96D-E325-11CE-BFC1-08002BE10318}\";

		private static ModemManager instance;

		private TapiManager tapiManager;
		private List<Modem> mList;
		private object mListLock = new object();

		/// <summary>
		/// The key is static and shared. It is null when the open failed, which makes findModemKey
		/// return null.
		/// </summary>
		internal static RegistryKey RegKeyModems { get; private set; }

		public static ModemManager Instance {
			get {
				if (instance == null)
					instance = new ModemManager();
				return instance;
			}
		}
		/// <summary>
		/// The first read filters tapiManager.Lines through lineIsModem. Each read returns a
		/// read-only view over the same list, so later event-driven changes show through it.
		/// </summary>
		public ReadOnlyCollection<Modem> Modems {
			get {
				lock (mListLock) {
					if (mList == null) {
						mList = new List<Modem>();
						foreach (TapiLine l in tapiManager.Lines) {
							if (lineIsModem(l))
								mList.Add(new Modem(l));
						}
					}
					return mList.AsReadOnly();
				}
			}
		}

		#region Initialization

		private ModemManager() {
			init();
		}
		private void init() {
			try {
				RegKeyModems = Registry.LocalMachine.OpenSubKey(HKLM_MODEM_BASE);
			}
			catch {
				RegKeyModems = null;
			}

			tapiManager = new TapiManager(System.Reflection.Assembly.GetExecutingAssembly().FullName);
			tapiManager.Initialize();
			tapiManager.LineAdded += new EventHandler<LineAddedEventArgs>(tapiManager_LineAdded);
			tapiManager.LineRemoved += new EventHandler<LineRemovedEventArgs>(tapiManager_LineRemoved);
		}
		/// <summary>
		/// Returns the first subkey starting with "0" whose FriendlyName exactly equals modemName;
		/// the caller must close it. If a writable open throws SecurityException, it reopens
		/// read-only and sets writeAccess to false. Any other exception ends the search with null.
		/// </summary>
		internal RegistryKey findModemKey(String modemName, ref bool writeAccess) {
			if (RegKeyModems == null)
				return null;

			RegistryKey key = null;
			try {
				foreach (string subKeyName in RegKeyModems.GetSubKeyNames()) {
					// modem keys should be numeric
					if (subKeyName.StartsWith("0")) {
						try {
							key = RegKeyModems.OpenSubKey(subKeyName, writeAccess);
						}
						catch (System.Security.SecurityException) {
							writeAccess = false;
							key = RegKeyModems.OpenSubKey(subKeyName, false);
						}
						String name = Convert.ToString(key.GetValue("FriendlyName"));
						if (!String.IsNullOrEmpty(name) && name == modemName) {
							return key;
						}
						// Non-matching keys are closed before the next subkey is tried.
						key.Close();
					}
				}
			}
			catch {
			}
			return null;
		}

		/// <summary>
		/// Dispose nulls mList, so the next Modems read rebuilds it from the new TapiManager.
		/// </summary>
		internal void Reinitialize() {
			Dispose();
			init();
		}
		#endregion
		#region Destructors

		~ModemManager() {
			Dispose();
        }
		public void Dispose() {
			if (tapiManager != null) {
				// Unsubscribing with a new delegate works because delegate equality compares
				// target and method.
				tapiManager.LineAdded -= new EventHandler<LineAddedEventArgs>(tapiManager_LineAdded);
				tapiManager.LineRemoved -= new EventHandler<LineRemovedEventArgs>(tapiManager_LineRemoved);
				tapiManager.Shutdown();
				tapiManager = null;
			}
			lock (mListLock) {
				if (mList != null) {
					mList.Clear();
					mList = null;
				}
			}
			if (RegKeyModems != null) {
				RegKeyModems.Close();
				RegKeyModems = null;
			}
		}
		[DllImport("kernel32", SetLastError = true)]
		static extern bool FreeLibrary(IntPtr hModule);
		private static void UnloadModule(string moduleName) {
			foreach (ProcessModule pm in Process.GetCurrentProcess().Modules) {
				if (pm.ModuleName.Equals(moduleName, StringComparison.OrdinalIgnoreCase))
					FreeLibrary(pm.BaseAddress);
			}
		}
		#endregion
		#region Events

		public delegate void ModemsChangedDelegate(ModemsChangedEventType eventType, Modem subj);

		public event ModemsChangedDelegate OnModemsChanged;

		private void tapiManager_LineAdded(object sender, LineAddedEventArgs args) {
			lock (mListLock) {
				// Lines added before the list exists are skipped, since the first Modems read
				// enumerates all lines anyway.
				if (mList != null && lineIsModem(args.Line)) {
					Modem m = new Modem(args.Line);
					mList.Add(m);
					InvokeModemsChanged(ModemsChangedEventType.ModemAdded, m);
				}
			}
		}
		private void tapiManager_LineRemoved(object sender, LineRemovedEventArgs args) {
			lock (mListLock) {
				if (mList == null)
					return;
				foreach(Modem m in mList) {
					if (m.Line.PermanentId == args.Line.PermanentId) {
						// The handler returns right after Remove, so enumeration never continues
						// over the modified list.
						mList.Remove(m);
						InvokeModemsChanged(ModemsChangedEventType.ModemRemoved, m);
						return;
					}
				}
			}
		}
		private void InvokeModemsChanged(ModemsChangedEventType evt, Modem mObj) {
			try {
				// Handlers run while mListLock is held, and their exceptions are swallowed so they
				// never escape the TAPI event.
				if (OnModemsChanged != null)
					OnModemsChanged(evt, mObj);
			}
			catch {
			}
		}
		#endregion
		#region Utility

		private bool lineIsModem(TapiLine line) {
			return Array.IndexOf(line.Capabilities.AvailableDeviceClasses, "comm/datamodem") >= 0;
		}
		public Modem GetModemByName(String modemName) {
			lock (mListLock) {
				// Modems takes mListLock again. Monitor locks are re-entrant, so this nesting does
				// not block. The name match ignores case, unlike findModemKey.
				foreach (Modem m in this.Modems) {
					if (m.Name.Equals(modemName, StringComparison.OrdinalIgnoreCase))
						return m;
				}
				return null;
			}
		}
		/// <summary>
		/// The Int32 id widens to Int64 for comparison with PermanentId.
		/// </summary>
		public Modem GetModemByPermanentId(Int32 linePermanentId) {
			lock (mListLock) {
				foreach (Modem m in Modems) {
					if (m.PermanentId == linePermanentId)
						return m;
				}
				return null;
			}
		}
		#endregion
	}
}
