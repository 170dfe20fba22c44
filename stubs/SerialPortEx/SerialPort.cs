// Stand-in for the SerialPortEx library: a serial port over a device file (a pseudo-terminal made by
// socat here), opened by name or attached to a handle (a file descriptor). Line settings are kept,
// but a device file has none to apply.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Mono.Unix.Native;

namespace SerialPortEx {
	public class MySerialErrorReceivedEventArgs : EventArgs { }

	public class SerialPort : IDisposable {
		int fd = -1;
		readonly Queue<byte> rx = new Queue<byte>();

		public string PortName { get; private set; }
		public int BaudRate { get; set; } = 9600;
		public int DataBits { get; set; } = 8;
		public Parity Parity { get; set; } = Parity.None;
		public StopBits StopBits { get; set; } = StopBits.One;
		public byte ParityReplace { get; set; } = (byte) '?';
		public bool DtrEnable { get; set; }
		public int ReadTimeout { get; set; } = -1;
		public bool IsOpen { get { return fd >= 0; } }

		public SerialPort() { }

		public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) {
			PortName = portName;
			BaudRate = baudRate;
			Parity = parity;
			DataBits = dataBits;
			StopBits = stopBits;
		}

		/// <summary>
		/// Opens a device file for reading and writing, as the telephony stand-in's comm handle does.
		/// </summary>
		public static int OpenDevice(string path) {
			int h = Syscall.open(path, OpenFlags.O_RDWR | OpenFlags.O_NOCTTY);
			if (h < 0) throw new IOException("не удаётся открыть " + path + ": " + Stdlib.GetLastError());
			return h;
		}

		public void Open() {
			if (IsOpen) throw new InvalidOperationException("порт уже открыт");
			start(OpenDevice(PortName));
		}

		/// <summary>
		/// Takes over an open handle; the port closes it on Close.
		/// </summary>
		public void AttachToHandle(IntPtr handle, string name) {
			PortName = name;
			start(handle.ToInt32());
		}

		void start(int h) {
			lock (rx) rx.Clear();
			fd = h;
			new Thread(() => readLoop(h)) { IsBackground = true, Name = "SerialPortEx " + PortName }.Start();
		}

		unsafe void readLoop(int h) {
			var buf = new byte[4096];
			var pfd = new[] { new Pollfd { fd = h, events = PollEvents.POLLIN } };
			while (fd == h) {
				if (Syscall.poll(pfd, 1, 100) <= 0 || fd != h) continue;
				if ((pfd[0].revents & (PollEvents.POLLNVAL | PollEvents.POLLERR)) != 0) break;
				long n;
				fixed (byte* p = buf) n = Syscall.read(h, p, (ulong) buf.Length);
				if (n <= 0) {
					if ((pfd[0].revents & PollEvents.POLLHUP) != 0) Thread.Sleep(50);
					continue;
				}
				lock (rx) {
					for (int i = 0; i < n; i++) rx.Enqueue(buf[i]);
					Monitor.PulseAll(rx);
				}
			}
		}

		public int Read(byte[] buffer, int offset, int count) {
			if (!IsOpen) throw new InvalidOperationException("порт закрыт");
			lock (rx) {
				var deadline = DateTime.Now.AddMilliseconds(ReadTimeout);
				while (rx.Count == 0) {
					var left = ReadTimeout < 0 ? Timeout.InfiniteTimeSpan : deadline - DateTime.Now;
					if (ReadTimeout >= 0 && left < TimeSpan.Zero || !Monitor.Wait(rx, left)) throw new TimeoutException();
				}
				int n = 0;
				while (n < count && rx.Count > 0) buffer[offset + n++] = rx.Dequeue();
				return n;
			}
		}

		public unsafe void Write(byte[] buffer, int offset, int count) {
			if (!IsOpen) throw new InvalidOperationException("порт закрыт");
			while (count > 0) {
				long n;
				fixed (byte* p = buffer) n = Syscall.write(fd, p + offset, (ulong) count);
				if (n < 0) throw new IOException("ошибка записи в " + PortName + ": " + Stdlib.GetLastError());
				offset += (int) n;
				count -= (int) n;
			}
		}

		public void DiscardInBuffer() {
			lock (rx) rx.Clear();
		}

		public void DiscardOutBuffer() { }

		public void Close() {
			int h = fd;
			fd = -1;
			if (h >= 0) Syscall.close(h);
		}

		public void Dispose() { Close(); }
	}
}
