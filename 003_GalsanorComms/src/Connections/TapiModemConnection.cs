/*
 * Dials a phone number through a named TAPI modem and then exchanges data over the call as a
 * serial stream. InternalOpen opens the modem's TAPI line and places a data call. It then waits up
 * to three minutes for OnCallStateChanged to report a connect or hang-up, or for the closing
 * event. On success the inherited SerialPortEx port is attached to the call's comm handle, so the
 * base read path serves the call. Disconnect modes from TAPI become a readable DisconnectReason,
 * and the modem's TAPI log is attached to failures. Port parameters are fixed, and a failed write
 * or purge, or a read failure other than ECommException, hangs up.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JulMar.Atapi;
using Galsanor;
using Galsanor.Comms.Win;
using SerialPortEx;

namespace Galsanor.Comms.Connections {
	/// <summary>
	/// modem connection using TAPI
	/// </summary>
	public class TapiModemConnection : SerialPortExConnection {

		/// <summary>
		/// Set by InternalOpen and cleared by InternalClose.
		/// </summary>
		TapiLine activeLine;
		TapiCall activeCall;
		public readonly string ModemName;
		public readonly string PhoneNumber;

		/// <summary>
		/// Line parameters belong to the modem, so this override and the three below report no
		/// change or throw.
		/// </summary>
		public override bool CanChangeBaudrate {
			get {
				return false;
			}
		}
		public override BaudRate BaudRate {
			get {
				return (BaudRate)port.BaudRate;
			}
			set {
				throw new Exception("modem port parameters should not be changed");
			}
		}
		public override void SetStopBits(StopBits stopBits) {
			throw new Exception("modem port parameters should not be changed");
		}
		public override void SetParams(BaudRate baudRate, int DataBits, StopBits StopBits, Parity Parity) {
			throw new Exception("modem port parameters should not be changed");
		}

		/// <summary>
		/// Reset before each dial and set by OnCallStateChanged. InternalOpen waits on it.
		/// </summary>
		ManualResetEvent callCompleted = new ManualResetEvent(false);

		object sync = new object();

		/// <summary>
		/// For these three modes the failure exception carries no TAPI log.
		/// </summary>
		DisconnectModes[] commonDiscReasons = { DisconnectModes.Busy, DisconnectModes.NoAnswer, DisconnectModes.NoDialtone };



		DisconnectModes disconnectMode = DisconnectModes.Unknown;

		/// <summary>
		/// Uses the base constructor that creates an unnamed port. The port gets its handle only
		/// later, from the call in InternalOpen. Both the modem name and the phone number must be
		/// non-empty.
		/// </summary>
		public TapiModemConnection(int readTimeout, string modemName, string phoneNumber) : base(phoneNumber, readTimeout) {
			if (string.IsNullOrEmpty(modemName)) {
				throw new ArgumentException("не задано имя модема");
			}

			if (string.IsNullOrEmpty(phoneNumber)) {
				throw new ArgumentException("не задан номер телефона");
			}

			this.ModemName = modemName;
			this.PhoneNumber = phoneNumber;
		}

		public override string ResourceName {
			get {
				return ModemName;
			}
		}

		/// <summary>
		/// Reads the whole modem log as UTF-16 and keeps only the text after the first line
		/// containing " - Opening Modem", with a header added. Returns null when logging is off, no
		/// file is set or reading fails for any reason.
		/// </summary>
		string getTapiLog(Modem m) {
			if (m.LoggingEnabled && !string.IsNullOrEmpty(m.LogFile)) {
				try {
					using (FileStream fs = new FileStream(m.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
						using (StreamReader sr = new StreamReader(fs, Encoding.Unicode)) {
							var tapiLog = sr.ReadToEnd();
							int i = tapiLog.IndexOf(" - Opening Modem");
							if (i >= 0) i = tapiLog.IndexOf(Environment.NewLine, i);
							if (i >= 0) tapiLog = tapiLog.Substring(i + Environment.NewLine.Length);
							return ">>> протокол работы TAPI: >>>\r\n" + tapiLog;
						}
					}
				} catch {
				}
			}
			return null;
		} //getTapiLog

		string findLine(string[] tapiLog, string text, out int lineIdx) {
			lineIdx = 0;
			while (lineIdx < tapiLog.Length) {
				var s = tapiLog[lineIdx];
				if (s.ToLower().Contains(text.ToLower())) return s;
				lineIdx++;
			}
			lineIdx = -1;
			return null;
		}
		string getMsgPart(string logLine) {
			var msgDelimiter = " - ";
			if (logLine == null) return null;

			int msgDelimIdx = logLine.IndexOf(msgDelimiter);
			if (msgDelimIdx > 0) return logLine.Substring(msgDelimIdx + msgDelimiter.Length);
			return null;
		}


		public string DisconnectReason { get; private set; }

		/// <summary>
		/// Setting DisconnectMode to Unknown runs describeDisconnect, which replaces the null just
		/// set with the Unknown text. That text stays as the reason if TAPI never reports a
		/// disconnect.
		/// </summary>
		protected override void InternalOpen(out string connDetails) {
			connDetails = null;
			DisconnectReason = null;
			DisconnectMode = DisconnectModes.Unknown;

			var modem = ModemManager.Instance.GetModemByName(ModemName);
			if (modem == null) {
				throw new ECommException(ExcSeverity.GeniusError, CommError.SystemError, "модем \"" + ModemName + "\" отключен или не установлен");
			}

			activeLine = modem.Line;
			// The log is emptied before dialing, so getTapiLog later reads mainly this attempt.
			if (modem.LoggingEnabled && !string.IsNullOrEmpty(modem.LogFile)) {
				try { File.WriteAllBytes(modem.LogFile, new byte[0]); } catch { }
			}
			activeLine.Open(MediaModes.DataModem);
			// Subscribed after Open and before MakeCall, so no state change of the new call is
			// missed.
			activeLine.CallStateChanged += OnCallStateChanged;

			try {
				MakeCallParams callParams = new MakeCallParams();
				callParams.MediaMode = MediaModes.DataModem;

				callCompleted.Reset();

				NumberInfo dialNumber = activeLine.TranslateNumber(PhoneNumber, TranslationOptions.None);
				activeCall = activeLine.MakeCall(dialNumber.DialableNumber, null, callParams);
				if (activeCall == null) {
					throw new Exception("ошибка вызова");
				}

				// Index 0 is the closing event and index 1 is callCompleted. Any result other than
				// a timeout falls through to the call-state check below.
				int waitResult = WaitHandle.WaitAny(new WaitHandle[] { closingEvent, callCompleted }, new TimeSpan(0, 3, 0));
				var logs = getTapiLog(modem);

				//waitResult = 0 при закрытии по Abort - ошибка будет ExcSeverity.Abort
				if (waitResult == WaitHandle.WaitTimeout) {
					throw new ECommException(ExcSeverity.GeniusError, CommError.ModemConnectionFailed, $"соединение не установлено за отведенное время");
				}

				if (activeCall != null && activeCall.CallState == CallState.Connected) {
					connDetails = null;
					if (!string.IsNullOrEmpty(logs)) {
						// Takes the text from the first "CONNECT " after
						// "LINECALLSTATE_PROCEEDING" to the end of that line. For example,
						// "connect 33600<cr><lf>" becomes the quoted string "CONNECT 33600".
						var idx = logs.IndexOf("LINECALLSTATE_PROCEEDING");
						if (idx >= 0) {
							idx = logs.IndexOf("CONNECT ", idx, StringComparison.OrdinalIgnoreCase);
							var endIdx = idx >= 0 ? logs.IndexOf(Environment.NewLine, idx) : -1;
							if (idx >= 0 && endIdx > 0) {
								connDetails = logs.Substring(idx, endIdx - idx).ToUpper().Replace("<CR>", " ").Replace("<LF>", " ").TrimEnd();
								connDetails = "\"" + connDetails + "\"";
							}
						}
					}

					// Binds the port to the call's comm handle, restores the read timeout and
					// drops any bytes already received before the caller reads.
					port.AttachToHandle(activeCall.GetCommHandle(), activeLine.Name);
					port.ReadTimeout = ReadTimeout;
					port.DiscardInBuffer();
				} else {
					bool showLog = !commonDiscReasons.Contains(DisconnectMode);
					throw new ECommException(ExcSeverity.GeniusError, CommError.ModemConnectionFailed, DisconnectReason, showLog ? logs : null);
				}
			} catch (Exception e) {
				// Every failure hangs up first. An ECommException is rethrown as it is. Any other
				// error is wrapped, with the TAPI log or, failing that, the stack trace.
				InternalClose();
				if (e is ECommException) {
					throw e;
				} else {
					var logs = getTapiLog(modem);
					if (string.IsNullOrEmpty(logs)) logs = e.StackTrace;
					throw new ECommException(ExcSeverity.GeniusError, CommError.ModemConnectionFailed, e.Message, logs);
				}
			}
		}

		/// <summary>
		/// Closes the port, drops the call and closes and unsubscribes the line, in that order. All
		/// errors are swallowed, so it can run from any failure path.
		/// </summary>
		protected override void InternalClose() {
			try {
				if (port.IsOpen) port.Close();
				if (activeCall != null) {
					if (activeCall.CallState != CallState.Idle) {
						activeCall.Drop();
						activeCall = null;
					}
				}
				if (activeLine != null) {
					if (activeLine.IsOpen) activeLine.Close();
					activeLine.CallStateChanged -= OnCallStateChanged;
					activeLine = null;
				}
			} catch {
			}
		} //InternalClose

		/// <summary>
		/// Values not listed come out as eight hex digits, for example 0x00000100.
		/// </summary>
		string translateDisconnectReason(DisconnectModes dm) {
			switch (dm) {
				case DisconnectModes.Normal: return "штатное завершение";
				case DisconnectModes.Unknown: return "сбой соединения";
				case DisconnectModes.Reject: return "звонок отвергнут удалённой стороной";
				case DisconnectModes.Busy: return "номер занят";
				case DisconnectModes.NoAnswer: return "номер не отвечает";
				case DisconnectModes.BadAddress: return "некорректный номер";
				case DisconnectModes.Unreachable: return "вызываемый номер недоступен";
				case DisconnectModes.Congestion: return "сеть перегружена";
				case DisconnectModes.Incompatible: return "оборудование удалённой стороны несовместимо с запрошенным типом звонка";
				case DisconnectModes.Unavailable: return "сбой соединения";
				case DisconnectModes.NoDialtone: return "нет гудка";
				case DisconnectModes.NumberChanged: return "вызываемый номер изменился";
				case DisconnectModes.OutOfOrder: return "сбой соединения";
				case DisconnectModes.TemporaryFailure: return "временный сбой соединения";
				case DisconnectModes.QosUnavailable: return "QoS недоступно";
				case DisconnectModes.Blocked: return "звонок заблокирован";
				case DisconnectModes.DoNotDisturb: return "режим 'не беспокоить'";
				case DisconnectModes.Canceled: return "звонок отменён";
				default: return "0x" + ((int)dm).ToString("X8");
			} //switch
		} //translateDisconnectReason

		/// <summary>
		/// The private setter also rebuilds DisconnectReason.
		/// </summary>
		public DisconnectModes DisconnectMode {
			get {
				return disconnectMode;
			}
			private set {
				disconnectMode = value;
				describeDisconnect();
			}
		}

		/// <summary>
		/// A Normal disconnect counts as an unexpected break only while the state is Connected.
		/// Other modes get their translation plus the enum name in parentheses unless the two are
		/// equal, for example Busy gives the busy text followed by " (Busy)".
		/// </summary>
		void describeDisconnect() {
			if (DisconnectMode == DisconnectModes.Normal) {
				if (State == ConnectionState.Connected) {
					DisconnectReason = "неожиданный обрыв соединения";
				} else {
					DisconnectReason = null;
				}
			} else {
				DisconnectReason = translateDisconnectReason(DisconnectMode);
				var s = DisconnectMode.ToString();
				if (DisconnectReason != s) DisconnectReason = DisconnectReason + " (" + s + ")";
			}
		}

		/// <summary>
		/// Under the sync lock, records the mode of a Disconnected event. Connected, Idle and
		/// Disconnected all wake the wait in InternalOpen.
		/// </summary>
		internal void OnCallStateChanged(object sender, CallStateEventArgs e) {
			lock (sync) {
				var line = (TapiLine)sender;
				if (e.CallState == CallState.Disconnected) {
					var disconnected = (DisconnectedCallStateEventArgs)e;
					DisconnectMode = disconnected.Mode;
				}

				if (e.CallState == CallState.Connected || e.CallState == CallState.Idle
					 || e.CallState == CallState.Disconnected) {
					callCompleted.Set();
				}
			}
		}

		/// <summary>
		/// Two connections conflict when they use the same modem name.
		/// </summary>
		protected override bool isConflictingWith(Connection Target) {
			if ((Target as TapiModemConnection).ModemName != ModemName) return false;
			return true;
		}

		public override void Dispose(bool Disposing) {
			port.Dispose();
		}

		/// <summary>
		/// The base read turns timeouts into ECommException, so a timeout leaves the call up. Any
		/// other error hangs up before it is rethrown.
		/// </summary>
		protected override int InternalRead(byte[] buf, int Start, int MaxLength) {
			try {
				return base.InternalRead(buf, Start, MaxLength);
			} catch (Exception e) {
				if (!(e is ECommException)) InternalClose();
				throw;
			}
		}

		protected override void InternalWrite(byte[] buf, int Start, int nBytes) {
			try {
				port.Write(buf, Start, nBytes);
			} catch (Exception) {
				InternalClose();
				throw;
			}
		}

		/// <summary>
		/// Purges output before input. Unlike the base class it does not check the state, and any
		/// error hangs up.
		/// </summary>
		protected override void InternalPurgeComms(PurgeFlags what) {
			try {
				if (what.HasFlag(PurgeFlags.PurgeOutBuffer)) port.DiscardOutBuffer();
				if (what.HasFlag(PurgeFlags.PurgeInBuffer)) port.DiscardInBuffer();
			} catch (Exception) {
				InternalClose();
				throw;
			}
		}
	} // class TapiModemConnection
} //namespace Galsanor.Comms.Connections
