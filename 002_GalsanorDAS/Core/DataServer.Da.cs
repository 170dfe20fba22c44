/*
 * Serves the OPC toolkit plug-in over the "da" endpoint: it registers the plug-in's callback
 * channels, gives each item id a stable integer handle, validates, reads, writes and describes
 * items by handle, and lets clients browse the configuration tree as dotted NamePaths. Values
 * reach the plug-in two ways: on request through DA_RefreshItems, and pushed from latest during
 * each DA_Ping, where pushed remembers per client the timestamp each handle last got so nothing is
 * sent twice. Callback channels that throw are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Galsanor.Comms;
using Galsanor.Config;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Galsanor.Core
{
    /// <summary>
    /// The data server's side for the OPC toolkit plug-in (endpoint "da").
    /// </summary>
    public partial class DataServer : IDaServer
    {
        public const int OPC_E_INVALID_PID = unchecked((int) 0xC0040203);
        const int OPC_STATUS_RUNNING = 1, OPC_STATUS_NOCONFIG = 3, OPC_STATUS_SUSPENDED = 4;
        /// <summary>
        /// Passed as the maximum age to cbGetRefreshNeed during each DA_Ping.
        /// </summary>
        const int REFRESH_MAX_AGE = 1000;

        readonly List<IDaToolkitCallbacks> daClients = new List<IDaToolkitCallbacks>();
        /// <summary>
        /// handles and its reverse itemIds form one two-way map and are only changed together under
        /// the handles lock.
        /// </summary>
        readonly Dictionary<string, int> handles = new Dictionary<string, int>();
        readonly Dictionary<int, string> itemIds = new Dictionary<int, string>();
        /// <summary>
        /// Last known value per NamePath; DA_Ping pushes from it and property reads value, quality
        /// and timestamp from it.
        /// </summary>
        readonly Dictionary<string, ItemValue> latest = new Dictionary<string, ItemValue>();
        /// <summary>
        /// Per client, the timestamp of the value last pushed for each handle.
        /// </summary>
        readonly Dictionary<IDaToolkitCallbacks, Dictionary<int, DateTime>> pushed = new Dictionary<IDaToolkitCallbacks, Dictionary<int, DateTime>>();

        partial void hostDa(string port)
        {
            host.AddServiceEndpoint(typeof(IDaServer), Loader.netTcpBinding, Loader.GetServerUri(port, "da"));
        }

        static IDaToolkitCallbacks caller => OperationContext.Current.GetCallbackChannel<IDaToolkitCallbacks>();

        /// <summary>
        /// Any state other than Выполнение or ВРежимеОстанова, Диагностика included, is reported as
        /// no configuration.
        /// </summary>
        int opcState => state == OpcServerState.Выполнение ? OPC_STATUS_RUNNING : state == OpcServerState.ВРежимеОстанова ? OPC_STATUS_SUSPENDED : OPC_STATUS_NOCONFIG;

        void eachClient(Action<IDaToolkitCallbacks> call)
        {
            IDaToolkitCallbacks[] all;
            // The list is copied under the lock and the calls made outside it, so a slow client
            // does not hold the lock and the removal below can still change the list.
            lock (daClients) all = daClients.ToArray();
            foreach (var c in all)
            {
                // Any exception drops that client, so one that has gone away gets no further
                // calls.
                try { call(c); } catch { lock (daClients) daClients.Remove(c); }
            }
        }

        partial void stateChanged() { eachClient(c => c.cbSetServerState(opcState)); }

        partial void shuttingDown(string reason)
        {
            eachClient(c => c.cbShutdownDA(reason));
            lock (daClients) daClients.Clear();
        }

        public void DA_RegisterClient()
        {
            var c = caller;
            // Registering twice from the same channel keeps one entry; the client then gets the
            // current state at once.
            lock (daClients) if (!daClients.Contains(c)) daClients.Add(c);
            Log(CommsLogLevel.Info, Facilities.СЕРВЕР, "OPC", "подключён сервер OPC DA");
            c.cbSetServerState(opcState);
        }

        /// <summary>
        /// Answers the keep-alive, then brings the plug-in's cache up to date while its call runs: the
        /// items it wants refreshed are read from the meters, and values newer than it has are pushed.
        /// </summary>
        public void DA_Ping()
        {
            var c = caller;
            c.cbPong();
            c.cbGetRefreshNeed(REFRESH_MAX_AGE, out int[] need);
            // Items the plug-in reports as needing a refresh are read from the meters before
            // anything is pushed.
            if (need != null && need.Length > 0) refresh(need);
            Dictionary<int, DateTime> sent;
            // A client's first ping starts its empty sent map.
            lock (pushed) if (!pushed.TryGetValue(c, out sent)) pushed[c] = sent = new Dictionary<int, DateTime>();
            KeyValuePair<string, ItemValue>[] values;
            // Snapshot under the lock so the callbacks below run without holding it.
            lock (latest) values = latest.ToArray();
            foreach (var kv in values)
            {
                int h;
                // Only items that handleOf has already given a handle are pushed.
                lock (handles) if (!handles.TryGetValue(kv.Key, out h)) continue;
                // Skipped when this client already got a value with the same or a later timestamp.
                if (sent.TryGetValue(h, out DateTime t) && t >= kv.Value.Timestamp) continue;
                // The plug-in must know the item under this same handle; otherwise the value is
                // neither pushed nor marked as sent, so it is tried again on the next ping.
                if (HRESULTS.Failed(c.cbGetItemInfo(kv.Key, out _, out _, out int appHandle, out _, out _, out _)) || appHandle != h) continue;
                c.cbSetItemValue(h, kv.Value.Value, (short) kv.Value.Quality, kv.Value.Timestamp);
                sent[h] = kv.Value.Timestamp;
            }
        }

        public int DA_ServerInstancesChange(int action, int instanceHandle)
        {
            // Action 1 counts an instance in and 2 counts one out, never below zero; any other
            // action changes nothing but is logged as a disconnect.
            if (action == 1) System.Threading.Interlocked.Increment(ref daClientCount);
            else if (action == 2 && daClientCount > 0) System.Threading.Interlocked.Decrement(ref daClientCount);
            Log(CommsLogLevel.Info, Facilities.СЕРВЕР, "OPC", (action == 1 ? "подключён" : "отключён") + " клиент OPC DA " + instanceHandle);
            return HRESULTS.S_OK;
        }

        int handleOf(string itemId)
        {
            lock (handles)
            {
                if (!handles.TryGetValue(itemId, out int h))
                {
                    // A new id gets Count + 1: while entries are only added, the first id gets 1,
                    // the next 2, and no handle is handed out twice.
                    handles[itemId] = h = handles.Count + 1;
                    itemIds[h] = itemId;
                }
                return h;
            }
        }

        CItem itemOf(int handle)
        {
            string id;
            lock (handles) if (!itemIds.TryGetValue(handle, out id)) return null;
            // Null when the handle was never issued or its id is no longer among the configured
            // items.
            return items.TryGetValue(id, out CItem it) ? it : null;
        }

        /// <summary>
        /// Known current-value items are accepted; with add, each goes into the toolkit's cache.
        /// </summary>
        public int DA_ValidateItems(string[] itemIdList, bool add, out int[] clientHandles, out int[] errors)
        {
            clientHandles = new int[itemIdList.Length];
            errors = new int[itemIdList.Length];
            for (int i = 0; i < itemIdList.Length; i++)
            {
                // A null id is looked up as an empty string; unknown ids and archive items are
                // refused and keep handle 0.
                if (!items.TryGetValue(itemIdList[i] ?? "", out CItem it) || it.IsArchive)
                {
                    errors[i] = HRESULTS.OPC_E_UNKNOWNITEMID;
                    continue;
                }
                clientHandles[i] = handleOf(it.NamePath);
                // With add, the item enters the toolkit cache with no value and BAD_OUT_OF_SERVICE
                // quality until a read or push, and the toolkit's own result becomes this item's
                // error.
                if (add) errors[i] = caller.cbAddItem(clientHandles[i], it.NamePath, (int) it.accessRights, null, (short) OPCQuality.BAD_OUT_OF_SERVICE, DateTime.UtcNow, 0);
            }
            // S_FALSE when any item failed, even though the call itself completed.
            return errors.All(HRESULTS.Succeeded) ? HRESULTS.S_OK : HRESULTS.S_FALSE;
        }

        ItemValue[] refresh(int[] appHandles)
        {
            string[] ids;
            // Handles never issued become null ids before Read.
            lock (handles) ids = appHandles.Select(h => itemIds.TryGetValue(h, out string id) ? id : null).ToArray();
            return Read(ids);
        }

        public void DA_RefreshItems(int[] appHandles, out object[] values, out short[] qualities, out DateTime[] timestamps, out int[] errors)
        {
            var r = refresh(appHandles);
            values = r.Select(x => x.Value).ToArray();
            qualities = r.Select(x => (short) x.Quality).ToArray();
            timestamps = r.Select(x => x.Timestamp).ToArray();
            errors = r.Select(x => x.Error).ToArray();
        }

        public int DA_WriteItems(int[] handleList, object[] values, out int[] errors)
        {
            errors = new int[handleList.Length];
            for (int i = 0; i < handleList.Length; i++)
            {
                var it = itemOf(handleList[i]);
                // Values are turned into text with the invariant culture, so 1.5 is written as 1.5
                // whatever the server's locale.
                errors[i] = it == null ? HRESULTS.OPC_E_UNKNOWNITEMID : Write(it.NamePath, Convert.ToString(values[i], System.Globalization.CultureInfo.InvariantCulture));
            }
            return errors.All(HRESULTS.Succeeded) ? HRESULTS.S_OK : HRESULTS.S_FALSE;
        }

        /// <summary>
        /// The item properties: OPC's data type, value, quality, time stamp, access rights, scan rate,
        /// and the units and description.
        /// </summary>
        static readonly int[] propertyIds = { 1, 2, 3, 4, 5, 6, 100, 101 };
        static readonly string[] propertyNames = { "Item Canonical DataType", "Item Value", "Item Quality", "Item Timestamp", "Item Access Rights",
            "Server Scan Rate", "EU Units", "Item Description" };

        object property(CItem it, int id)
        {
            latest.TryGetValue(it.NamePath, out ItemValue v);
            switch (id)
            {
                // float, uint and byte[] elements each get their own type code; every other
                // element type gets 8.
                case 1: return (short) (it.Def.ElementType == typeof(float) ? 4 : it.Def.ElementType == typeof(uint) ? 19 : it.Def.ElementType == typeof(byte[]) ? 8209 : 8);
                case 2: return v?.Value;
                // Without a latest value the item reports a null value, BAD_OUT_OF_SERVICE and
                // DateTime.MinValue.
                case 3: return (short) (v?.Quality ?? OPCQuality.BAD_OUT_OF_SERVICE);
                case 4: return v?.Timestamp ?? DateTime.MinValue;
                case 5: return (int) it.accessRights;
                // The scan rate is always reported as 0.
                case 6: return 0f;
                case 100: return it.Units ?? "";
                case 101: return it.Description ?? "";
                default: return null;
            }
        }

        public int DA_QueryProperties(int itemHandle, out int numProp, out int[] ids, out string[] names, out string[] descriptions, out object[] values)
        {
            var it = itemOf(itemHandle);
            numProp = it == null ? 0 : propertyIds.Length;
            ids = it == null ? new int[0] : propertyIds;
            names = it == null ? new string[0] : propertyNames;
            // There are no separate descriptions; the names serve as them.
            descriptions = names;
            values = it == null ? new object[0] : propertyIds.Select(p => property(it, p)).ToArray();
            return it == null ? HRESULTS.OPC_E_UNKNOWNITEMID : HRESULTS.S_OK;
        }

        public int DA_GetPropertyValue(int itemHandle, int propertyId, out object value)
        {
            var it = itemOf(itemHandle);
            value = it == null ? null : property(it, propertyId);
            // An id outside propertyIds still returns a null value, with OPC_E_INVALID_PID.
            return it == null ? HRESULTS.OPC_E_UNKNOWNITEMID : propertyIds.Contains(propertyId) ? HRESULTS.S_OK : OPC_E_INVALID_PID;
        }

        public int DA_GetItemProperties(string itemId, bool returnValues, bool returnAll, ref int numProp, ref int[] propertyIdList, out string[] names,
            out string[] descriptions, out object[] values, out int[] errors)
        {
            items.TryGetValue(itemId ?? "", out CItem it);
            // returnAll replaces whatever list the caller passed, and numProp follows the list
            // actually used.
            if (returnAll) propertyIdList = propertyIds;
            var ids = propertyIdList ?? new int[0];
            numProp = ids.Length;
            names = ids.Select(p => Array.IndexOf(propertyIds, p) is int k && k >= 0 ? propertyNames[k] : "").ToArray();
            descriptions = names;
            values = ids.Select(p => it != null && returnValues ? property(it, p) : null).ToArray();
            // For a known item and list {2, 7}, errors become S_OK and OPC_E_INVALID_PID and the
            // call returns S_FALSE; for an unknown item every entry and the result are
            // OPC_E_UNKNOWNITEMID.
            errors = ids.Select(p => it == null ? HRESULTS.OPC_E_UNKNOWNITEMID : propertyIds.Contains(p) ? HRESULTS.S_OK : OPC_E_INVALID_PID).ToArray();
            return it == null ? HRESULTS.OPC_E_UNKNOWNITEMID : errors.All(HRESULTS.Succeeded) ? HRESULTS.S_OK : HRESULTS.S_FALSE;
        }

        /// <summary>
        /// The configuration node an id names ("" is the root).
        /// </summary>
        CNode nodeAt(string path)
        {
            CNode n = config;
            if (string.IsNullOrEmpty(path)) return n;
            foreach (var name in path.Split('.'))
            {
                // Each dotted part picks the first child with that name; a missing child or a node
                // without Leafs makes the rest of the path null.
                n = n?.Leafs?.FirstOrDefault(l => l.Name == name);
            }
            return n;
        }

        public int BrowseChangePosition(OPCBROWSEDIRECTION direction, ref string branch, string position)
        {
            string target;
            switch (direction)
            {
                case OPCBROWSEDIRECTION.OPC_BROWSE_UP:
                    if (string.IsNullOrEmpty(branch)) return HRESULTS.E_FAIL;
                    // Up drops the last part: A.B.C becomes A.B, and A becomes the root.
                    int dot = branch.LastIndexOf('.');
                    target = dot < 0 ? "" : branch.Substring(0, dot);
                    break;
                case OPCBROWSEDIRECTION.OPC_BROWSE_DOWN:
                    target = string.IsNullOrEmpty(branch) ? position : branch + "." + position;
                    break;
                default:
                    // Any other direction jumps straight to position, a null one meaning the root.
                    target = position ?? "";
                    break;
            }
            var n = nodeAt(target);
            // The target must exist and be a branch; branch is changed only on success.
            if (n == null || n.Leafs == null) return HRESULTS.E_FAIL;
            branch = target;
            return HRESULTS.S_OK;
        }

        /// <summary>
        /// Under the branch: the sub-branches, the current-value items, or (flat) every item id below;
        /// a filter keeps those that match it as a pattern of the Like operator ("*", "?", "#", "[...]").
        /// </summary>
        public int BrowseItemIDs(OPCBROWSESPACE space, OPCBROWSETYPE type, string filter, string dataTypeName, int accessRights, string branch, out string[] itemIdList)
        {
            var n = config == null ? null : nodeAt(branch);
            if (n?.Leafs == null)
            {
                itemIdList = new string[0];
                return HRESULTS.E_FAIL;
            }
            // accessRights 0 accepts every item; otherwise at least one requested bit must be set,
            // so mask 2 keeps ReadWrite (3) and drops ReadOnly (1).
            bool fits(CNode x) => x is CItem i && !i.IsArchive && (accessRights == 0 || ((int) i.accessRights & accessRights) != 0);
            // Branches list the names of children that have Leafs; leaves list only the
            // current-value items directly under this node; the flat form lists the full NamePaths
            // of every such item below it.
            itemIdList = type == OPCBROWSETYPE.OPC_BRANCH ? n.Leafs.Where(l => l.Leafs != null).Select(l => l.Name).ToArray()
                : type == OPCBROWSETYPE.OPC_LEAF ? n.Leafs.Where(fits).Select(l => l.Name).ToArray()
                : all(n).Where(fits).Select(l => l.NamePath).ToArray();
            if (!string.IsNullOrEmpty(filter))
                itemIdList = itemIdList.Where(id => LikeOperator.LikeString(id, filter, CompareMethod.Text)).ToArray();
            // An empty result is S_FALSE, not a failure.
            return itemIdList.Length > 0 ? HRESULTS.S_OK : HRESULTS.S_FALSE;
        }

        public int BrowseGetFullItemID(string itemDataId, string currBranch, out string fullItemId)
        {
            // Joins branch and id with a dot and succeeds only when that path names a node of the
            // loaded configuration.
            fullItemId = string.IsNullOrEmpty(currBranch) ? itemDataId : currBranch + "." + itemDataId;
            return config != null && nodeAt(fullItemId) != null ? HRESULTS.S_OK : HRESULTS.E_FAIL;
        }
    }
}
