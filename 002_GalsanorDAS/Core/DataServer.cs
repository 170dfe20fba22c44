/*
 * A single shared instance loads a configuration, serves the control endpoint and, once started,
 * keeps one connection and protocol per bus. Reads and writes from the window and from DA/HDA
 * clients all go through those links. Start builds the item lookup by name path and opens each
 * bus. Read, Write and UI_ReadHDA look an item up there, lock its bus's link, reopen the line if
 * needed and dispatch on the meter type to M4 or SPBus calls. The sync lock guards configuration
 * and state changes, each BusLink is locked for a whole exchange on its bus, and the event list
 * has its own lock. Log fills a bounded event queue that UI_GetServerState drains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;
using Galsanor.Config;
using Galsanor.Meters;
using Galsanor.Utils;

namespace Galsanor.Core
{
    /// <summary>
    /// The data server: keeps the current configuration, opens its buses while running, and reads and
    /// writes the meters' tags on demand. Its events queue up for the window, down to the level it sets.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public partial class DataServer : IServerControl
    {
        /// <summary>
        /// ServiceHost is given this object, and the behaviour is Single with Multiple concurrency,
        /// so every client shares it and calls can overlap; hence the locks below.
        /// </summary>
        public static readonly DataServer Instance = new DataServer();

        /// <summary>
        /// What Shutdown does after stopping: ends the process unless the program sets otherwise.
        /// </summary>
        public static Action<string> ShutdownHandler = reason => Environment.Exit(0);

        /// <summary>
        /// MAX_EVENTS bounds the queue in Log; MAX_TAGS_AT_ONCE is the batch size readDevice uses
        /// for M4M tags and SPBus plain tags.
        /// </summary>
        const int MAX_EVENTS = 1000, MAX_TAGS_AT_ONCE = 32;
        ServiceHost host;
        readonly object sync = new object();
        CConfig config;
        string configFile = "";
        /// <summary>
        /// Starts with no configuration; load moves it to ВРежимеОстанова, Start to Выполнение, and
        /// Stop back to ВРежимеОстанова.
        /// </summary>
        OpcServerState state = OpcServerState.НетКонфигурации;
        CommsLogLevel minLevel = CommsLogLevel.Debug;
        readonly List<ServerEvent> events = new List<ServerEvent>();
        internal int daClientCount, hdaClientCount;
        /// <summary>
        /// Keyed by NamePath and rebuilt on every Start, so the lookup follows the configuration as
        /// it was when the server last started.
        /// </summary>
        Dictionary<string, CItem> items = new Dictionary<string, CItem>();
        /// <summary>
        /// Filled by Start and emptied by Stop; a bus missing here makes reads and writes on it
        /// fail with the default error.
        /// </summary>
        readonly Dictionary<CBus, BusLink> buses = new Dictionary<CBus, BusLink>();
        /// <summary>
        /// Volatile because UI_CancelIO sets it on one call while Read or UI_ReadHDA polls it on
        /// another.
        /// </summary>
        volatile bool cancelIO;

        class BusLink
        {
            public Connection Connection;
            public Protocol Protocol;
        }

        public static void LogSys(string message, string extra)
        {
            Instance.Log(CommsLogLevel.Info, Facilities.СЕРВЕР, "служба", message, extra);
        }

        public void Log(CommsLogLevel level, Facilities facility, string entity, string message, string extra = "")
        {
            // Relies on the enum order: with minLevel at Info, Debug and Trace entries are dropped
            // before the lock is taken.
            if (level < minLevel) return;
            lock (events)
            {
                events.Add(new ServerEvent { TimeStamp = DateTime.Now, Class = level, Facility = facility, Entity = entity, Message = message, ExtendedInfo = extra });
                // Past MAX_EVENTS the oldest entry goes, so the 1001st event removes the first,
                // and a window that polls rarely loses the earliest ones.
                if (events.Count > MAX_EVENTS) events.RemoveAt(0);
            }
        }

        /// <summary>
        /// Serves the window on the port (null: the DAS's setting) and takes up the configuration that
        /// was current last time.
        /// </summary>
        public void Host(string port)
        {
            var settings = Loader.getExeConfig().AppSettings.Settings;
            // An absent or unparsable MinLogLevel leaves the Debug default.
            if (Enum.TryParse(settings["MinLogLevel"]?.Value, out CommsLogLevel level)) minLevel = level;
            var saved = settings["CurrentConfigFile"]?.Value;
            if (!string.IsNullOrEmpty(saved))
            {
                // A configuration that fails to load is logged, not thrown, so the host still
                // opens with state НетКонфигурации.
                try { load(saved); } catch (Exception e) { Log(CommsLogLevel.Error, Facilities.СЕРВЕР, "конфигурация", e.Message, saved); }
            }
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IServerControl), Loader.netTcpBinding, Loader.GetServerUri(port, "control"));
            hostDa(port);
            // Runs after hostDa, so any endpoints that method adds get the same object-graph
            // limit.
            foreach (var ep in host.Description.Endpoints) Loader.SetMaxItemsInObjectGraph(ep);
            host.Open();
            Log(CommsLogLevel.Info, Facilities.СЕРВЕР, "сервер", "сервер данных запущен", Loader.GetServerUri(port, ""));
        }

        /// <summary>
        /// Stops the server and tells its DA clients, as a shutdown does, before the host closes.
        /// </summary>
        public void CloseHost()
        {
            Stop("завершение работы");
            shuttingDown("завершение работы");
            // Close can throw on a faulted host; Abort then tears it down without waiting.
            try { host?.Close(); } catch { host?.Abort(); }
            host = null;
        }

        partial void hostDa(string port);

        void load(string file)
        {
            // Parsing happens before sync is taken, so a bad file throws without touching the
            // current configuration; parse warnings are logged under ЛОГИКА.
            var cfg = new CConfig(file, (entity, message, extra) => Log(CommsLogLevel.Warn, Facilities.ЛОГИКА, entity, message, extra));
            lock (sync)
            {
                config = cfg;
                // The name comes from the parsed configuration, not from the argument, and it is
                // what CurrentConfigFile returns and saves.
                configFile = cfg.FileName;
                state = OpcServerState.ВРежимеОстанова;
            }
        }

        public void UI_RegisterClient()
        {
            Log(CommsLogLevel.Debug, Facilities.СЕРВЕР, "сервер", "подключено окно управления");
        }

        public string CurrentConfigFile
        {
            get { return configFile; }
            set
            {
                // Stops first because load replaces config while buses may be open; a new
                // configuration is always left stopped and needs Start. If load throws, the server
                // stays stopped and the saved setting is unchanged.
                Stop("смена конфигурации");
                load(value);
                var exe = Loader.getExeConfig();
                // The key is removed and added again so that it holds only the file just loaded.
                exe.AppSettings.Settings.Remove("CurrentConfigFile");
                exe.AppSettings.Settings.Add("CurrentConfigFile", configFile);
                exe.Save();
                Log(CommsLogLevel.Info, Facilities.СЕРВЕР, "конфигурация", "текущая конфигурация " + configFile);
            }
        }

        public int DaClientCount => daClientCount;
        public int HdaClientCount => hdaClientCount;

        static IEnumerable<CNode> all(CNode n)
        {
            yield return n;
            // Pre-order, depth first: each node comes before its leafs, recursively.
            if (n.Leafs != null) foreach (var l in n.Leafs) foreach (var d in all(l)) yield return d;
        }

        /// <summary>
        /// Opens every bus's line with its protocol; a line that cannot be made or fails to open is
        /// tried again at the next read.
        /// </summary>
        public void Start(string reason)
        {
            lock (sync)
            {
                if (config == null)
                {
                    Log(CommsLogLevel.Error, Facilities.СЕРВЕР, "сервер", "запуск невозможен: нет конфигурации");
                    return;
                }
                // A second Start while running does nothing, so buses are never opened twice.
                if (state == OpcServerState.Выполнение) return;
                // Duplicate name paths keep the first item in tree order; the later ones cannot be
                // read or written.
                items = all(config).OfType<CItem>().GroupBy(i => i.NamePath).ToDictionary(g => g.Key, g => g.First());
                foreach (var bus in config.Leafs.OfType<CBus>())
                {
                    // CBus6 buses speak SPBus; every other bus gets M4.
                    var link = new BusLink { Protocol = bus is CBus6 ? (Protocol) new SPBusProtocol(true) : new M4Protocol(BaudRate.NONE) };
                    buses[bus] = link;
                    // A failed open is only logged here; the state still becomes Выполнение, and
                    // Read or Write retries through open. Opening happens under sync, so Stop and
                    // configuration changes wait for it.
                    lock (link) open(bus, link);
                }
                state = OpcServerState.Выполнение;
            }
            Log(CommsLogLevel.Info, Facilities.СЕРВЕР, "сервер", "сервер запущен " + reason);
            stateChanged();
        }

        bool open(CBus bus, BusLink link)
        {
            // A connection that is already up is reused; an existing but closed one is reopened as
            // it is, keeping the settings it was made with.
            if (link.Connection?.State == ConnectionState.Connected) return true;
            try
            {
                if (link.Connection == null)
                {
                    // The protocol and the link share one connection object: modem buses dial
                    // through TAPI, and all others go through the Radius connection.
                    link.Protocol.connection = link.Connection = bus.ConnectionType == BusConnectionType.modem
                        ? (Connection) new TapiModemConnection(bus.ReadTimeout, bus.ModemName, bus.PhoneNumber)
                        : new RadiusWcfConnection(bus.ReadTimeout, bus.RadiusHost, (ushort) bus.RadiusPort, bus.RadiusUser, bus.RadiusPassword, bus.RadiusAdapter, bus.RadiusLine);
                }
                link.Connection.Open();
                Log(CommsLogLevel.Info, Facilities.ОПРОС, bus.NamePath, "соединение установлено", link.Connection.ConnectionDetails ?? "");
                return true;
            }
            catch (Exception e)
            {
                // Details are logged only for ECommException; other failures log just the message.
                Log(CommsLogLevel.Error, Facilities.ОПРОС, bus.NamePath, "соединение не установлено: " + e.Message, (e as ECommException)?.Details ?? "");
                return false;
            }
        }

        public void Stop(string reason)
        {
            lock (sync)
            {
                // Stopping a server that is not running does nothing and logs nothing.
                if (state != OpcServerState.Выполнение) return;
                foreach (var kv in buses)
                {
                    // Taking each link's lock waits for any read or write in progress on that bus
                    // before closing it; a failing Close is logged and the remaining buses are
                    // still closed.
                    lock (kv.Value)
                    {
                        try { kv.Value.Connection?.Close(); } catch (Exception e) { Log(CommsLogLevel.Warn, Facilities.ОПРОС, kv.Key.NamePath, e.Message); }
                    }
                }
                buses.Clear();
                state = OpcServerState.ВРежимеОстанова;
            }
            Log(CommsLogLevel.Info, Facilities.СЕРВЕР, "сервер", "сервер остановлен " + reason);
            stateChanged();
        }

        partial void stateChanged();

        public void Shutdown(string reason)
        {
            Stop(reason);
            Log(CommsLogLevel.Info, Facilities.СЕРВЕР, "сервер", "завершение работы " + reason);
            shuttingDown(reason);
            // Shutdown returns at once, and the handler runs on a background thread 300 ms later,
            // after the stop and the shuttingDown notice.
            new Thread(() => { Thread.Sleep(300); ShutdownHandler(reason); }) { IsBackground = true }.Start();
        }

        partial void shuttingDown(string reason);

        public void UI_CancelIO()
        {
            cancelIO = true;
            Log(CommsLogLevel.Info, Facilities.ОПРОС, "сервер", "опрос прерван по команде");
        }

        public void SetMinLogLevel(CommsLogLevel level)
        {
            // Takes effect from the next Log call; events already queued stay.
            minLevel = level;
        }

        public ServerEvent[] UI_GetServerState(out OpcServerState state, out int daCount, out int hdaCount)
        {
            state = this.state;
            daCount = daClientCount;
            hdaCount = hdaClientCount;
            lock (events)
            {
                // Draining the queue means each event is returned to one caller only.
                var e = events.ToArray();
                events.Clear();
                return e;
            }
        }

        /// <summary>
        /// One item's read result.
        /// </summary>
        public class ItemValue
        {
            public object Value;
            public string EU = "";
            /// <summary>
            /// The defaults describe a failure, so any item that Read never fills reports BAD
            /// quality and E_FAIL.
            /// </summary>
            public OPCQuality Quality = OPCQuality.BAD;
            public DateTime Timestamp = DateTime.UtcNow;
            public string Format = "";
            public int Error = HRESULTS.E_FAIL;
        }

        /// <summary>
        /// Reads the items, a meter at a time over its bus; an unknown item, a meter that does not
        /// answer or a cancelled read give per-item errors and bad quality.
        /// </summary>
        public ItemValue[] Read(string[] tags)
        {
            // Cleared on entry: a cancel sent before this call is forgotten, and only one arriving
            // during the read counts.
            cancelIO = false;
            var result = tags.Select(t => new ItemValue()).ToArray();
            var known = new List<(int i, CItem item)>();
            for (int i = 0; i < tags.Length; i++)
            {
                // Archive items are not read here but through UI_ReadHDA; a null tag is looked up
                // as the empty name.
                if (state == OpcServerState.Выполнение && items.TryGetValue(tags[i] ?? "", out CItem it) && !it.IsArchive) known.Add((i, it));
                else
                {
                    // While running, an unknown tag is a configuration error; otherwise every tag
                    // is out of service with E_FAIL.
                    result[i].Error = state == OpcServerState.Выполнение ? HRESULTS.OPC_E_UNKNOWNITEMID : HRESULTS.E_FAIL;
                    result[i].Quality = state == OpcServerState.Выполнение ? OPCQuality.BAD_CONFIG_ERROR : OPCQuality.BAD_OUT_OF_SERVICE;
                }
            }
            // One group per meter, so each meter is asked once for all its tags in this call; the
            // groups run one after another.
            foreach (var group in known.GroupBy(k => k.item.Ancestor<CDevice>()))
            {
                var list = group.ToList();
                // Cancel is checked only between meters: the meter being read finishes, and later
                // ones get E_ABORT with BAD quality.
                if (cancelIO)
                {
                    foreach (var k in list) result[k.i].Error = HRESULTS.E_ABORT;
                    continue;
                }
                var bus = group.Key.Ancestor<CBus>();
                // A bus that is not in buses leaves its items at the failing defaults.
                if (!buses.TryGetValue(bus, out BusLink link)) continue;
                lock (link)
                {
                    try
                    {
                        // Turning a failed open into ECommException sends it through the catch
                        // below, so every item of the meter gets BAD_COMM_FAILURE.
                        if (!open(bus, link)) throw new ECommException(ExcSeverity.Error, CommError.SystemError, "нет соединения");
                        Log(CommsLogLevel.Trace, Facilities.ОПРОС, group.Key.NamePath, "опрос " + list.Count + " тегов", string.Join(", ", list.Select(k => k.item.Name)));
                        readDevice(group.Key, link.Protocol, list.Select(k => k.item).ToArray(), list.Select(k => result[k.i]).ToArray());
                    }
                    catch (Exception e) when (e is ECommException || e is FormatException || e is InvalidOperationException || e is System.IO.IOException)
                    {
                        // Only communication, format, invalid-operation and IO errors are caught
                        // here; anything else escapes Read. A failure marks every item of the
                        // meter, including any already filled before the error.
                        Log(CommsLogLevel.Error, Facilities.ОПРОС, group.Key.NamePath, "прибор не ответил: " + e.Message);
                        foreach (var k in list)
                        {
                            result[k.i].Error = HRESULTS.E_FAIL;
                            result[k.i].Quality = OPCQuality.BAD_COMM_FAILURE;
                        }
                    }
                }
            }
            lock (latest)
            {
                // Only successes are recorded in latest, keyed by the tag as given, so a failed
                // read leaves the last good value there.
                for (int i = 0; i < tags.Length; i++) if (HRESULTS.Succeeded(result[i].Error)) latest[tags[i]] = result[i];
            }
            return result;
        }

        static void take(ItemValue r, object value, string eu)
        {
            // A numeric string becomes a float parsed with the invariant culture: "12.5" is stored
            // as 12.5f with Format "0.###", while "abc" stays a string with an empty Format and
            // GOOD quality.
            if (value is string s && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            r.Value = value;
            r.EU = eu ?? "";
            r.Format = value is float || value is double ? "0.###" : "";
            r.Timestamp = DateTime.UtcNow;
            // Only a null value counts as a failure.
            r.Quality = value == null ? OPCQuality.BAD_CONFIG_ERROR : OPCQuality.GOOD;
            r.Error = value == null ? HRESULTS.E_FAIL : HRESULTS.S_OK;
        }

        /// <summary>
        /// Every item's parent must be a CChannel; otherwise the cast throws InvalidCastException,
        /// which Read's catch filter does not cover.
        /// </summary>
        static int channelOf(CItem item) => ((CChannel) item.Parent).No;

        void readDevice(CDevice dev, Protocol protocol, CItem[] list, ItemValue[] results)
        {
            var meter = dev.Meter;
            if (meter is Galsanor4L)
            {
                var m4 = (M4Protocol) protocol;
                var tags = list.Select(i => new DataTag(i.Def, channelOf(i))).ToArray();
                // All the meter's tags go into one UpdateTags call after the cache call, and the
                // values are taken back in list order.
                m4.InvalidateFlashCache4L(dev.Address, tags);
                m4.UpdateTags(null, dev.Address, tags);
                for (int i = 0; i < list.Length; i++) take(results[i], tags[i].Value, list[i].Units);
            }
            else if (meter is Galsanor4M m4m)
            {
                // Batches of MAX_TAGS_AT_ONCE: 70 tags are read as 0–31, 32–63 and 64–69, and
                // results[from + i] maps each value back to its item.
                for (int from = 0; from < list.Length; from += MAX_TAGS_AT_ONCE)
                {
                    var batch = list.Skip(from).Take(MAX_TAGS_AT_ONCE).ToArray();
                    var values = ((M4Protocol) protocol).readTagsM4(m4m, dev.Address, batch.Select(channelOf).ToArray(), batch.Select(i => i.Def.Ordinal).ToArray(), out _);
                    for (int i = 0; i < batch.Length; i++) take(results[from + i], values[i], batch[i].Units);
                }
            }
            else
            {
                var sp = (SPBusProtocol) protocol;
                byte own = dev.Ancestor<CBus6>().OwnAddress;
                // Items whose definition has no Index are batched, and indexed ones are read one
                // by one below. For five items where the second and fourth have an index, plain is
                // [0, 2, 4], and items 1 and 3 follow separately.
                var plain = Enumerable.Range(0, list.Length).Where(i => (list[i].Def as DataTagDef6)?.Index == null).ToArray();
                for (int from = 0; from < plain.Length; from += MAX_TAGS_AT_ONCE)
                {
                    var batch = plain.Skip(from).Take(MAX_TAGS_AT_ONCE).ToArray();
                    sp.readTags(own, dev.Address, "", batch.Select(i => channelOf(list[i])).ToArray(), batch.Select(i => list[i].Def.Ordinal).ToArray(), out string[] values, out string[] eus);
                    // batch holds positions in list, so each value lands at its item's position;
                    // units come from the meter's reply, not from the configuration.
                    for (int j = 0; j < batch.Length; j++) take(results[batch[j]], values[j], eus[j]);
                }
                foreach (int i in Enumerable.Range(0, list.Length).Except(plain))
                {
                    // Only one element, at Index, is asked for, so only values[0] is used.
                    sp.readIndexTags(own, dev.Address, "", channelOf(list[i]), list[i].Def.Ordinal, ((DataTagDef6) list[i].Def).Index.Value, 1, out string[] values, out string[] eus);
                    take(results[i], values[0], eus[0]);
                }
            }
        }

        public int UI_ReadDA(string[] tags, out object[] values, out string[] EUs, out OPCQuality[] qualities, out DateTime[] timestamps, out string[] formats, out int[] errors)
        {
            var r = Read(tags);
            values = r.Select(x => x.Value).ToArray();
            EUs = r.Select(x => x.EU).ToArray();
            qualities = r.Select(x => x.Quality).ToArray();
            timestamps = r.Select(x => x.Timestamp).ToArray();
            formats = r.Select(x => x.Format).ToArray();
            errors = r.Select(x => x.Error).ToArray();
            // state is checked after the read: a server that is not running returns E_FAIL with
            // the per-item arrays still filled, and S_FALSE means some items failed.
            if (state != OpcServerState.Выполнение) return HRESULTS.E_FAIL;
            return errors.All(HRESULTS.Succeeded) ? HRESULTS.S_OK : HRESULTS.S_FALSE;
        }

        /// <summary>
        /// Writes a value to an item's meter; the result is S_OK, OPC_E_BADRIGHTS for a protected or
        /// read-only item, OPC_E_RANGE for a value the meter does not take, else E_FAIL.
        /// </summary>
        public int Write(string tag, string value)
        {
            if (state != OpcServerState.Выполнение) return HRESULTS.E_FAIL;
            // Archive items are rejected as unknown, as in Read.
            if (!items.TryGetValue(tag ?? "", out CItem item) || item.IsArchive) return HRESULTS.OPC_E_UNKNOWNITEMID;
            // Only ReadOnly is refused here; protection on the meter's side comes back from the
            // meter and is mapped below.
            if (item.accessRights == OPCAccess.ReadOnly) return HRESULTS.OPC_E_BADRIGHTS;
            var dev = item.Ancestor<CDevice>();
            var bus = dev.Ancestor<CBus>();
            if (!buses.TryGetValue(bus, out BusLink link)) return HRESULTS.E_FAIL;
            int result;
            lock (link)
            {
                try
                {
                    // A failed open returns from inside the lock and skips the log entry below;
                    // open has already logged the failure.
                    if (!open(bus, link)) return HRESULTS.E_FAIL;
                    result = write(dev, link.Protocol, item, value);
                }
                catch (ECommException e)
                {
                    // The kind of error is found by whether the message contains the description
                    // of WriteProtected or of InvalidValue.
                    result = e.Message.Contains(ErrorCode.WriteProtected.GetDescription()) ? HRESULTS.OPC_E_BADRIGHTS
                        : e.Message.Contains(ErrorCode.InvalidValue.GetDescription()) ? HRESULTS.OPC_E_RANGE : HRESULTS.E_FAIL;
                }
            }
            Log(HRESULTS.Succeeded(result) ? CommsLogLevel.Info : CommsLogLevel.Warn, Facilities.ОПРОС, item.NamePath,
                HRESULTS.Succeeded(result) ? "записано значение " + value : "значение " + value + " не записано", "0x" + result.ToString("X8"));
            return result;
        }

        static int write(CDevice dev, Protocol protocol, CItem item, string value)
        {
            if (dev.Meter is Galsanor4L m4l)
            {
                ((M4Protocol) protocol).WriteParameterL4(m4l, dev.Address, (byte) channelOf(item), item.Def.Ordinal, value, null);
                // A Galsanor4L write reports no code, so returning from the call counts as
                // success, and failures arrive only as exceptions.
                return HRESULTS.S_OK;
            }
            if (dev.Meter is Galsanor4M m4m)
            {
                var rv = ((M4Protocol) protocol).WriteParamsM4(m4m, dev.Address, new[] { new TagWriteData { channel = channelOf(item), ordinal = item.Def.Ordinal, value = value } });
                // A null first entry means the single parameter was written; otherwise its
                // ErrorCode is mapped.
                if (rv[0] == null) return HRESULTS.S_OK;
                return (ErrorCode) rv[0].Value == ErrorCode.WriteProtected ? HRESULTS.OPC_E_BADRIGHTS
                    : (ErrorCode) rv[0].Value == ErrorCode.InvalidValue ? HRESULTS.OPC_E_RANGE : HRESULTS.E_FAIL;
            }
            var reply = ((SPBusProtocol) protocol).writeTag(dev.Ancestor<CBus6>().OwnAddress, dev.Address, channelOf(item), item.Def.Ordinal,
                ((DataTagDef6) item.Def).Index, value, null, false).ToLower();
            // The reply is lowercased first: empty or blank means written, "не вводится" at the
            // start means refused, "значение" means out of range, and anything else is E_FAIL.
            return reply.Trim() == "" ? HRESULTS.S_OK : reply.StartsWith("не вводится") ? HRESULTS.OPC_E_BADRIGHTS
                : reply.StartsWith("значение") ? HRESULTS.OPC_E_RANGE : HRESULTS.E_FAIL;
        }

        public int UI_WriteDA(string tag, string value, out int error)
        {
            error = Write(tag, value);
            // The call's own result only tells whether the server is running; the outcome of the
            // write is in error.
            return state == OpcServerState.Выполнение ? HRESULTS.S_OK : HRESULTS.E_FAIL;
        }

        /// <summary>
        /// Reads archive items' records stamped in start..end (MinValue: open), the bounds themselves
        /// only with includeBounds, at most numValues of them (0: all).
        /// </summary>
        public int UI_ReadHDA(string[] tags, DateTime start, DateTime end, int numValues, bool includeBounds,
            out HistoricalSeries[] result, out string[] EUs, out int[] errors)
        {
            cancelIO = false;
            result = tags.Select(t => new HistoricalSeries { ItemId = t }).ToArray();
            EUs = tags.Select(t => "").ToArray();
            errors = tags.Select(t => HRESULTS.E_FAIL).ToArray();
            if (state != OpcServerState.Выполнение) return HRESULTS.E_FAIL;
            // Bounds are converted to local time for the meter calls, and record times go back to
            // UTC below; an open start becomes a fixed early date and an open end the current
            // time.
            DateTime from = start == DateTime.MinValue ? new DateTime(2000, 1, 1) : start.ToLocalTime();
            DateTime to = end == DateTime.MinValue ? DateTime.Now : end.ToLocalTime();
            for (int i = 0; i < tags.Length; i++)
            {
                if (!items.TryGetValue(tags[i] ?? "", out CItem item) || !item.IsArchive)
                {
                    errors[i] = HRESULTS.OPC_E_UNKNOWNITEMID;
                    continue;
                }
                if (cancelIO)
                {
                    errors[i] = HRESULTS.E_ABORT;
                    continue;
                }
                var dev = item.Ancestor<CDevice>();
                var bus = dev.Ancestor<CBus>();
                // A missing bus, a failed open or an ECommException leaves this item at E_FAIL,
                // and the loop goes on with the next tag.
                if (!buses.TryGetValue(bus, out BusLink link)) continue;
                lock (link)
                {
                    try
                    {
                        if (!open(bus, link)) continue;
                        var records = readArchive(dev, link.Protocol, item, from, to)
                            .Where(r => includeBounds || (r.Key != from && r.Key != to)).ToList();
                        // Keeps the first numValues records, in the order the meter returned them.
                        if (numValues > 0) records = records.Take(numValues).ToList();
                        result[i].Data = records.Select(r => new HistoricalValue { Timestamp = r.Key.ToUniversalTime(), Value = r.Value, Quality = OPCQuality.GOOD }).ToList();
                        EUs[i] = item.Units;
                        // An item with no records in range gets OPC_S_NODATA, which still counts
                        // as success.
                        errors[i] = records.Count == 0 ? HRESULTS.OPC_S_NODATA : HRESULTS.S_OK;
                    }
                    catch (ECommException e)
                    {
                        Log(CommsLogLevel.Error, Facilities.ОПРОС, item.NamePath, "архив не прочитан: " + e.Message);
                    }
                }
            }
            // Returns S_FALSE if any item failed; E_FAIL comes only from a server that is not
            // running.
            return errors.All(HRESULTS.Succeeded) ? HRESULTS.S_OK : HRESULTS.S_FALSE;
        }

        static IEnumerable<KeyValuePair<DateTime, object>> readArchive(CDevice dev, Protocol protocol, CItem item, DateTime from, DateTime to)
        {
            // Galsanor4M meters read their M4 archive; every other meter is taken to be on a bus
            // with a CBus6 ancestor.
            if (dev.Meter is Galsanor4M m4m) return ((M4Protocol) protocol).ReadArchiveM4(m4m, dev.Address, channelOf(item), item.Def.Ordinal, from, to);
            ((SPBusProtocol) protocol).readArchive(dev.Ancestor<CBus6>().OwnAddress, dev.Address, channelOf(item), item.Def.Ordinal, from, to,
                out DateTime[] times, out string[] values, out _);
            // The times and values arrays are paired by index, and each value is parsed as a float
            // only when the caller enumerates the records.
            return times.Select((t, i) => new KeyValuePair<DateTime, object>(t, float.Parse(values[i], CultureInfo.InvariantCulture)));
        }
    }
}
