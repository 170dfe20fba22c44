using System;
using System.Linq;
using System.Threading;
using Galsanor.Comms.Win;
using Galsanor.Meters;
using MeterSim;
using Microsoft.Win32;
using Xunit;

namespace Galsanor.Tests {
	/// <summary>
	/// The modem lines of the telephony stand-in come from TAPI_LINES, one setting for the process, so
	/// the tests that dial run one at a time, with a meter stand-in of each family behind a line.
	/// </summary>
	[CollectionDefinition("modem")]
	public class ModemCollection : ICollectionFixture<MeterLines>, ICollectionFixture<DasFixture> { }

	public sealed class MeterLines : IDisposable {
		public readonly Pty Pty4L = new Pty(), Pty4M = new Pty(), Pty6 = new Pty();
		public readonly MeterSimulator Sim4L, Sim4M, Sim6;

		static MeterLines() {
			// On a new machine the modem class key exists only once a modem is installed.
			Registry.LocalMachine.CreateSubKey(ModemManager.HKLM_MODEM_BASE).Close();
		}

		public MeterLines() {
			Pty4L.Device.Close();
			Pty4M.Device.Close();
			Pty6.Device.Close();
			Sim4L = new MeterSimulator(new TTEP_40(), 3, Pty4L.Far);
			Sim4M = new MeterSimulator(new TPET_45(), 4, Pty4M.Far);
			Sim6 = new MeterSimulator(new TGET_60(), 6, Pty6.Far);
		}

		public string Lines => "Line 4L=" + Pty4L.Near + ";Line 4M=" + Pty4M.Near + ";Line 6=" + Pty6.Near;

		/// <summary>
		/// Sets the stand-in's lines and waits until the modem manager has taken the change.
		/// </summary>
		public static void SetLines(string lines) {
			Environment.SetEnvironmentVariable("TAPI_LINES", lines);
			var names = lines.Split(';').Select(l => l.Split('=')[0]).ToArray();
			for (int i = 0; i < 50; i++) {
				var have = ModemManager.Instance.Modems.Select(m => m.Name).ToArray();
				if (names.All(have.Contains) && have.All(names.Contains)) return;
				Thread.Sleep(100);
			}
		}

		public void Dispose() {
			foreach (var s in new[] { Sim4L, Sim4M, Sim6 }) s.Dispose();
			foreach (var p in new[] { Pty4L, Pty4M, Pty6 }) p.Dispose();
		}
	}
}
