// Stand-in remote bus server program: serves the users and buses of its settings (RadiusServer.exe.config)
// on loopback until it is stopped.
using System;
using System.Configuration;
using System.Threading;

namespace Radius {
	static class Program {
		static void Main() {
			var s = ConfigurationManager.AppSettings;
			using (new RadiusServer(int.Parse(s["Port"]), s["Users"], s["Buses"], TimeSpan.FromSeconds(int.Parse(s["TimeslotSeconds"])))) {
				Console.WriteLine("remote bus server on port " + s["Port"] + ", buses: " + s["Buses"]);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
