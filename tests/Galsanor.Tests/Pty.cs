using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Galsanor.Tests {
	/// <summary>
	/// A pair of linked pseudo-terminals made by socat: the code under test opens Near, the test plays
	/// the device on Far.
	/// </summary>
	public sealed class Pty : IDisposable {
		static int counter;
		public readonly string Near, Far;
		readonly Process socat;
		public readonly SerialPortEx.SerialPort Device;

		public Pty() {
			int n = Interlocked.Increment(ref counter);
			string dir = "/tmp/galsanor-tests-" + Process.GetCurrentProcess().Id;
			Directory.CreateDirectory(dir);
			Near = dir + "/near" + n;
			Far = dir + "/far" + n;
			socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Near} pty,raw,echo=0,link={Far}") { UseShellExecute = false });
			for (int i = 0; i < 100 && !(File.Exists(Near) && File.Exists(Far)); i++) Thread.Sleep(50);
			Device = new SerialPortEx.SerialPort(Far, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One) { ReadTimeout = 3000 };
			Device.Open();
		}

		/// <summary>
		/// Reads exactly count bytes that the code under test sent.
		/// </summary>
		public byte[] Receive(int count) {
			var b = new byte[count];
			for (int got = 0; got < count;) got += Device.Read(b, got, count - got);
			return b;
		}

		public void Send(params byte[] data) { Device.Write(data, 0, data.Length); }

		public void Dispose() {
			Device.Close();
			try { socat.Kill(); } catch { }
			socat.WaitForExit(2000);
		}
	}
}
