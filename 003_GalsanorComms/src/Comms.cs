/*
 * Defines the enums for communication severity, error kind, parity, log level and bus protocol,
 * and the exception that carries a severity, an error kind and optional details.
 */
using System;

namespace Galsanor.Comms {
	public enum ExcSeverity { NotSet, RetryIgnored, Error, GeniusError, Fatal, Abort }

	public enum CommError { Unspecified, Timeout, TimeoutWait, SystemError, ModemConnectionFailed }

	public enum Parity { none, odd, even }

	public enum CommsLogLevel { Trace, Debug, Info, Warn, Error, Fatal }

	public enum BusProtocolType { GalsanorM4, SPBus }

	/// <summary>
	/// Communication failure: its severity, its kind and, where there is one, the log or the details
	/// behind it.
	/// </summary>
	public class ECommException : Exception {
		public readonly ExcSeverity Severity;
		public readonly CommError Error;
		public readonly string Details;

		/// <summary>
		/// The shorter constructors pass null down to the full one, so every instance goes through
		/// its message fallback.
		/// </summary>
		public ECommException(ExcSeverity severity, CommError error) : this(severity, error, null) { }

		public ECommException(ExcSeverity severity, CommError error, string message) : this(severity, error, message, null) { }

		/// <summary>
		/// A null message falls back to the error's enum name, so CommError.Timeout with no message
		/// gives the message "Timeout".
		/// </summary>
		public ECommException(ExcSeverity severity, CommError error, string message, string details)
			: base(message ?? error.ToString()) {
			Severity = severity;
			Error = error;
			Details = details;
		}
	}
}
