// Stand-in for the OPC DA server toolkit as a host: loads the plug-in (NSPlugin.dll), lets it create
// its server items, then plays the calls OPC clients make, one typed command a line:
//   connect | disconnect | browse [branch] | add id;id... | read | write id value | props id | state | quit
using System;
using System.Linq;
using System.Reflection;
using NSPlugin;

namespace OpcHost {
	static class Program {
		/// <summary>
		/// Every command acts for one simulated client, instance 1. The plug-in is told of at most
		/// that one client connecting or disconnecting, never of several at once.
		/// </summary>
		const int INSTANCE = 1;

		static void Main() {
			dynamic plugin = Activator.CreateInstance(Assembly.LoadFrom(AppDomain.CurrentDomain.BaseDirectory + "NSPlugin.dll").GetType("NSPlugin.AppPlugin"));
			var cache = (GenericServer) plugin;
			cache.ShutdownRequested += reason => Console.WriteLine("shutdown requested: " + reason);
			Console.WriteLine("CreateServerItems: " + plugin.CreateServerItems(""));
			string line;
			while ((line = Console.ReadLine()) != null) {
				var words = line.Trim().Split(new[] { ' ' }, 2);
				string arg = words.Length > 1 ? words[1] : "";
				switch (words[0]) {
					case "connect": Console.WriteLine("connected: " + plugin.ServerInstancesChange(1, INSTANCE)); break;
					case "disconnect": Console.WriteLine("disconnected: " + plugin.ServerInstancesChange(2, INSTANCE)); break;
					case "browse": {
							string cp = "";
							int n;
							BrowseNodeInfo[] nodes;
							int hr = plugin.Browse(arg, 0, (int) OPCV3BrowseType.OPC_BROWSE_FILTER_ALL, "", "", ref cp, out n, out nodes);
							Console.WriteLine("browse " + hr + ": " + string.Join(", ", nodes.Select(x => (x.Flags == (int) OPCV3NodeType.OPC_BROWSE_ISITEM ? "item " : "branch ") + x.ItemID)));
							break;
						}
					case "add": {
							int[] err;
							int hr = plugin.ValidateItems(INSTANCE, arg.Split(';'), (int) ValidateReason.AddItems, out err);
							Console.WriteLine("add " + hr + ": " + string.Join(", ", err.Select(e => "0x" + e.ToString("X8"))));
							break;
						}
					case "read":
						plugin.RefreshItems(cache.Items.Select(i => i.Handle).ToArray());
						goto case "cache";
					case "cache":
						foreach (var i in cache.Items) Console.WriteLine(i.ItemId + " = " + i.Value + " (quality " + i.Quality + ", " + i.Timestamp.ToLocalTime() + ")");
						break;
					case "write": {
							int cut = arg.LastIndexOf(' ');
							var item = cache.Items.First(i => i.ItemId == arg.Substring(0, cut));
							int[] err;
							int hr = plugin.WriteItems(INSTANCE, new[] { new DeviceItemValue { Handle = item.Handle, Value = arg.Substring(cut + 1) } }, out err);
							Console.WriteLine("write " + hr + ": 0x" + err[0].ToString("X8"));
							break;
						}
					case "props": {
							int num = 0;
							int[] ids = null;
							string[] names, descr;
							object[] values;
							int[] err;
							int hr = plugin.GetItemProperties(arg, true, true, ref num, ref ids, out names, out descr, out values, out err);
							Console.WriteLine("props " + hr + ": " + string.Join("; ", names.Select((x, k) => ids[k] + " " + x + " = " + values[k])));
							break;
						}
					case "state": {
							int period, mode, validate;
							char delimiter;
							plugin.GetServerParameters(out period, out mode, out validate, out delimiter);
							Console.WriteLine("state " + cache.ServerState + ", update " + period + " ms, delimiter " + delimiter);
							break;
						}
					case "quit":
						plugin.ShutdownSignal();
						return;
				}
			}
		}
	}
}
