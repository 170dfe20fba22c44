// Stand-in for the OPC DA server toolkit's side of a plug-in: the base class of the plug-in with the
// toolkit's item cache (items added, their values, quality and time stamps, and which of them need a
// refresh), the server state and the shutdown request, and the types the toolkit hands the plug-in.
// The toolkit compiles it into the plug-in with its Definitions.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NSPlugin {
	public class DeviceItemValue {
		public int Handle { get; set; }
		public object Value { get; set; }
		public short Quality { get; set; } = (short) OPCQuality.GOOD;
		public DateTime Timestamp { get; set; } = DateTime.UtcNow;
	}

	public class BrowseNodeInfo {
		public int Flags { get; set; }
		public string ItemID { get; set; }
		public string Name { get; set; }
	}

	public class CacheItemInfo {
		public int GroupLinkCounter { get; set; }
		public int GroupActiveLinkCounter { get; set; }
		public int AppHandle { get; set; }
		public int ScanRate { get; set; }
		public int SamplingRate { get; set; }
		public Type DataType { get; set; }
	}

	/// <summary>
	/// One item in the toolkit's cache.
	/// </summary>
	public class CacheItem {
		public int Handle;
		public string ItemId;
		public int AccessRights;
		public object Value;
		public short Quality;
		public DateTime Timestamp;
		public int ScanRate;
		/// <summary>
		/// How many client groups hold the item, and how many of them are active.
		/// </summary>
		public int Groups = 1, ActiveGroups = 1;
	}

	public class GenericServer {
		readonly Dictionary<int, CacheItem> cache = new Dictionary<int, CacheItem>();

		public OpcServerState ServerState { get; private set; } = OpcServerState.OPC_STATUS_NOCONFIG;
		public event Action<string> ShutdownRequested;

		public CacheItem[] Items { get { lock (cache) return cache.Values.ToArray(); } }

		public int AddItem(int AppItemHandle, string ItemId, int AccessRights, object InitValue, short quality, DateTime timestamp, int scanRate) {
			lock (cache) {
				if (cache.Values.Any(i => i.ItemId == ItemId && i.Handle != AppItemHandle)) return unchecked((int) 0x80004005);
				cache[AppItemHandle] = new CacheItem {
					Handle = AppItemHandle, ItemId = ItemId, AccessRights = AccessRights, Value = InitValue, Quality = quality, Timestamp = timestamp, ScanRate = scanRate
				};
			}
			return 0;
		}

		public int SetItemValue(int AppItemHandle, object newValue, short quality, DateTime timestamp) {
			lock (cache) {
				if (!cache.TryGetValue(AppItemHandle, out CacheItem i)) return unchecked((int) 0x80070057);
				i.Value = newValue;
				i.Quality = quality;
				i.Timestamp = timestamp;
			}
			return 0;
		}

		public int GetItemInfo(string itemID, out CacheItemInfo info) {
			lock (cache) {
				var i = cache.Values.FirstOrDefault(x => x.ItemId == itemID);
				info = i == null ? null : new CacheItemInfo {
					GroupLinkCounter = i.Groups, GroupActiveLinkCounter = i.ActiveGroups, AppHandle = i.Handle, ScanRate = i.ScanRate,
					SamplingRate = i.ScanRate, DataType = i.Value?.GetType() ?? typeof(object)
				};
				return i == null ? unchecked((int) 0xC0040007) : 0;
			}
		}

		/// <summary>
		/// The active items whose values are older than maxAge milliseconds.
		/// </summary>
		public int GetRefreshNeed(int mode, int maxAge, out int[] handles) {
			var now = DateTime.UtcNow;
			lock (cache) handles = cache.Values.Where(i => i.ActiveGroups > 0 && (now - i.Timestamp.ToUniversalTime()).TotalMilliseconds > maxAge).Select(i => i.Handle).ToArray();
			return 0;
		}

		public void SetServerState(OpcServerState state) { ServerState = state; }

		public void ShutDownRequest(string reason) {
			ShutdownRequested?.Invoke(reason);
		}
	}
}
