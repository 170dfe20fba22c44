// The meter stand-in program: mono MeterSim.exe <model> <address> <device path> [protected]
using System;
using System.Threading;
using Galsanor.Meters;

namespace MeterSim {
	static class Program {
		static void Main(string[] args) {
			if (args.Length < 3) {
				Console.WriteLine("usage: MeterSim.exe <model: ТЕП-40 | ПЕТ-45 | ГЕТ-60> <address> <device path> [protected]");
				return;
			}
			var meter = Meter.FromTypeString(Meter.TypeStringOf(args[0]));
			using (new MeterSimulator(meter, byte.Parse(args[1]), args[2], args.Length > 3 && args[3] == "protected")) {
				Console.WriteLine("meter " + meter.Caption + " at address " + args[1] + " on " + args[2]);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
