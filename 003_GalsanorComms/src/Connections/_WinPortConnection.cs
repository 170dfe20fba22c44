/*
 * Serial connection that drives a WinPort: the base connection class calls the Internal* hooks to
 * open, close, read, write and purge, and this class forwards each of them to the port. Line
 * settings changed through SetStopBits, BaudRate and SetParams are applied while holding a lock on
 * the port object. Baud-rate changes and full parameter sets are also reported to the monitor as
 * annotations.
 */
using System;
using Galsanor.Comms.Serial;
using Galsanor.Comms.Win;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Connections {
    public class _WinPortConnection : SerialConnection {
        /// <summary>
        /// Releases the port only on an explicit dispose and sets the property to null, so a second
        /// call does nothing and onSetReadTimeout skips a port that is gone.
        /// </summary>
        public override void Dispose(bool disposing) {
            if (disposing) {
                if (port != null) {
                    port.Dispose();
                    port = null;
                }
            }
        }

        public WinPort port {
            get;
            protected set;
        }

        /// <summary>
        /// Creates a port with WinPort's own default line settings and sets only the read timeout
        /// here; the address goes to the base class, not to the port.
        /// </summary>
        protected _WinPortConnection(string address, int readTimeout) : base(readTimeout, address) {
            port = new WinPort();            
            port.ReadTimeout = readTimeout;
        }

        public _WinPortConnection(int readTimeout, string portName, BaudRate baudRate, System.IO.Ports.StopBits stopBits) : base(readTimeout, portName) {
            // BaudRate.Default maps to 2400, and any other value is used as its numeric enum
            // value, e.g. a member equal to 9600 gives 9600; the line is fixed at no parity and 8
            // data bits.
            int br = (baudRate == BaudRate.Default ? 2400 : (int)baudRate);
            port = new WinPort(portName, br, System.IO.Ports.Parity.None, 8, stopBits);
            port.ReadTimeout = readTimeout;
        }

        public override string ResourceName {
            get { return port.PortName; }
        }

        void Port_ErrorReceived(Object sender, Galsanor.Comms.SerialPortEx.MySerialErrorReceivedEventArgs e) {
        }

        protected override void onSetReadTimeout(int newTimeout) {
            if (port != null) {
                port.ReadTimeout = newTimeout;
            }
        }

        protected override void InternalOpen(out String connectionDetails) {
            connectionDetails = null;

            // The annotation is written before Open, so it is logged even if opening the port then
            // fails.
            base.Mon(MonitorEventType.Annotation, null, String.Format("@ Baudrate = {0}", port.BaudRate));            
            port.Open();
            port.DtrEnable = true;
            // The timeout is applied again after opening, using the current base-class value,
            // which may have changed since construction.
            port.ReadTimeout = ReadTimeout;
        }

        protected override void InternalClose() {
            port.Close();
        }

        protected override int InternalRead(byte[] buf, int Start, int MaxLength) {
            try {
                return port.Read(buf, Start, MaxLength);
            } catch (Exception e) {
                // Only an exact TimeoutException is turned into a retryable ECommException; every
                // other exception, including subclasses of TimeoutException, is rethrown with its
                // original stack.
                if (e.GetType() == typeof(TimeoutException)) {
                    throw new ECommException(ExcSeverity.RetryIgnored, CommError.TimeoutWait);
                }
                throw;
            }
        }

        protected override void InternalWrite(byte[] buf, int Start, int nBytes) {
            port.Write(buf, Start, nBytes);
        }

        protected override void InternalPurgeComms(PurgeFlags what) {
            // Purging a port that is not open does nothing.
            if (State != ConnectionState.Open) {
                return;
            }
            port.PurgeComms(
                    what.HasFlag(PurgeFlags.RX),
                    what.HasFlag(PurgeFlags.TX)
                );
        }

        public override void SetStopBits(StopBits stopBits) {
            // Only One and Two are mapped; any other StopBits value leaves the port's current
            // setting unchanged.
            lock (port) {
                switch (stopBits) {
                    case StopBits.One:
                        port.StopBits = System.IO.Ports.StopBits.One;
                        break;
                    case StopBits.Two:
                        port.StopBits = System.IO.Ports.StopBits.Two;
                        break;
                }
            }
        }

        public override BaudRate BaudRate {            
            get { return (BaudRate)port.BaudRate; }
            set {
                // Locks on the port, as SetParams and SetStopBits do, so these setting changes run
                // one at a time.
                lock (port) {
                    port.BaudRate = (int)value;
                    base.Mon(MonitorEventType.Annotation, null, String.Format("@ Baudrate = {0}", value));
                }
            }
        }

        protected override bool isConflictingWith(Connection Target) {
            // Two connections conflict only when they name the same port; Open passes only
            // connections of this type.
            if ((Target as _WinPortConnection).port.PortName != port.PortName) {
                return false;
            }
            return true;
        }

        public override void SetParams(BaudRate baudRate, int DataBits, StopBits StopBits, Parity Parity) {
            // SetStopBits takes the same lock again from inside this block; C# locks are
            // re-entrant on the same thread, so this does not block.
            lock (port) {
                port.BaudRate = (int)baudRate;
                port.DataBits = DataBits;
                SetStopBits(StopBits);

                switch (Parity){
                    case Parity.None:
                        port.Parity = System.IO.Ports.Parity.None;
                        break;
                    case Parity.Odd:
                        port.Parity = System.IO.Ports.Parity.Odd;
                        break;
                    case Parity.Even:
                        port.Parity = System.IO.Ports.Parity.Even;
                        break;
                    default:
                        // Parity values other than None, Odd and Even throw here, after the baud
                        // rate, data bits and stop bits have already been written to the port.
                        throw new Exception("unsupported parity");
                }
            }
            // ParityReplace is set only when a parity check is active.
            if (port.Parity != System.IO.Ports.Parity.None) {
                port.ParityReplace = 0;
            }
            base.Mon(MonitorEventType.Annotation, null, String.Format("@ port set to {0} {1},{2},{3}", baudRate,DataBits, Parity, StopBits));
        }
    }
}
