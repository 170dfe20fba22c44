/*
 * Declares the shared vocabulary passed between the plugin and its host: callback delegate
 * signatures for adding, deleting, reading and updating items and for querying server state, int-
 * and short-backed enums for browsing, validation, event filtering, access rights, quality and
 * server status, and a struct of registration strings. The [Flags] enums give each member its own
 * bit so values combine with bitwise OR, and EventType.All is the OR of its three bits. The other
 * enums are plain choices that cross the callback boundary as ints or shorts.
 */
using System;

namespace NSPlugin
{
    /// <summary>
    /// Signature for registering an item under an application handle with its ID, access rights,
    /// initial value, quality, timestamp and scan rate; the int result is a status code.
    /// </summary>
    public delegate int AddItem(int AppItemHandle, string ItemId, int AccessRights, object InitValue, short quality, DateTime timestamp, int scanRate);

    public enum BROWSEMODE : int
    {
        REAL = 0,
        /// <summary>
        /// No member takes the value 1; GetServerParameters in Program.cs reports VIRTUAL.
        /// </summary>
        VIRTUAL = 2,
    }

    public enum ClientUpdateHandlingMode : int
    {
        ManyChanges = 0,
        ManyItems = 1,
    }

    /// <summary>
    /// Bits combine, so a condition that is enabled and active but not yet acknowledged is Enabled
    /// | Active = 1 | 2 = 3.
    /// </summary>
    [Flags]
    public enum ConditionState : int
    {
        Enabled = 1,
        Active = 2,
        Acked = 4,
    }

    public delegate int DeleteItem(int AppItemHandle);

    public enum EventBrowseType : int
    {
        Area = 1,
        Source = 2,
    }

    /// <summary>
    /// Several changes can be reported together, e.g. ActiveState | Severity = 1 | 16 = 17.
    /// </summary>
    [Flags]
    public enum EventChangeMask : int
    {
        ActiveState = 1,
        AckState = 2,
        EnableState = 4,
        Quality = 8,
        Severity = 16,
        SubCondition = 32,
        Message = 64,
        Attribute = 128,
    }

    [Flags]
    public enum EventFilter : int
    {
        ByEvent = 1,
        ByCategory = 2,
        BySeverity = 4,
        ByArea = 8,
        BySource = 16,
    }

    [Flags]
    public enum EventType : int
    {
        SimpleEvent = 1,
        TrackingEvent = 2,
        ConditionEvent = 4,
        /// <summary>
        /// Equals SimpleEvent | TrackingEvent | ConditionEvent, 1 | 2 | 4.
        /// </summary>
        All = 7,
    }

    public enum ExeStartMode : int
    {
        Partial = 0,
        Full = 1,
    }

    public delegate int GetItemInfo(string itemID, out int GroupLinkCounter, out int GroupActiveLinkCounter, out int AppHandle, out int ScanRate, out int SamplingRate, out Type DataType);

    public delegate int GetRefreshNeed(int mode, int maxAge, out int numHandles, out IntPtr AppItemHandles);

    public delegate int GetServerInfo(out int state, out int instanceCount, out IntPtr groupCount);

    public delegate int GetServerInstanceInfo(int handle, out int num, out IntPtr info);

    public enum LookupMode : int
    {
        Generic = 0,
        GenericNoUpdate = 1,
        PluginHandled = 2,
    }

    /// <summary>
    /// READWRITEABLE equals READABLE | WRITEABLE (1 | 2 = 3) even though the enum is not marked
    /// [Flags].
    /// </summary>
    public enum OPCAccess : short
    {
        READABLE = 1,
        WRITEABLE = 2,
        READWRITEABLE = 3,
    }

    public enum OPCBROWSEDIRECTION : int
    {
        OPC_BROWSE_UP = 1,
        OPC_BROWSE_DOWN = 2,
        OPC_BROWSE_TO = 3,
    }

    public enum OPCBROWSETYPE : int
    {
        OPC_BRANCH = 1,
        OPC_LEAF = 2,
        OPC_FLAT = 3,
    }

    /// <summary>
    /// Backed by short to match the quality parameters of the delegates; GOOD is 192 (0xC0) and
    /// UNCERTAIN is 64 (0x40).
    /// </summary>
    public enum OPCQuality : short
    {
        BAD = 0,
        UNCERTAIN = 64,
        GOOD = 192,
        CONFIG_ERROR = 4,
        NOT_CONNECTED = 8,
        DEVICE_FAILURE = 12,
        SENSOR_FAILURE = 16,
        LAST_KNOWN = 20,
        COMM_FAILURE = 24,
        OUT_OF_SERVICE = 28,
        LAST_USABLE = 68,
        SENSOR_CAL = 80,
        EGU_EXCEEDED = 84,
        SUB_NORMAL = 88,
        LOCAL_OVERRIDE = 216,
    }

    public enum OPCV3BrowseType : int
    {
        OPC_BROWSE_FILTER_ALL = 1,
        OPC_BROWSE_FILTER_BRANCHES = 2,
        OPC_BROWSE_FILTER_ITEMS = 3,
    }

    public enum OPCV3NodeType : int
    {
        OPC_BROWSE_HASCHILDREN = 1,
        OPC_BROWSE_ISITEM = 2,
    }

    public enum OpcServerState : int
    {
        OPC_STATUS_RUNNING = 1,
        OPC_STATUS_FAILED = 2,
        OPC_STATUS_NOCONFIG = 3,
        OPC_STATUS_SUSPENDED = 4,
        OPC_STATUS_TEST = 5,
        OPC_STATUS_COMM_FAULT = 6,
    }

    /// <summary>
    /// Minimum and Low share the value 1, so turning 1 back into a name may give either; the
    /// remaining members start bands at 201, 401, 601 and 801, up to 1000.
    /// </summary>
    public enum OpcSeverityLevel : int
    {
        Minimum = 1,
        Low = 1,
        MediumLow = 201,
        Medium = 401,
        MediumHigh = 601,
        High = 801,
        Maximum = 1000,
    }

    public delegate int SetItemValue(int AppItemHandle, object newValue, short quality, DateTime timestamp);

    public delegate void SetServerState(int state);

    public delegate void ShutDownRequest(string reason);

    /// <summary>
    /// Holds only strings; a default-constructed instance has every field null.
    /// </summary>
    public struct SrvRegDef
    {
        public string ClsidServer;
        public string ClsidApp;
        public string PrgidServer;
        public string PrgidCurrServer;
        public string NameServer;
        public string NameCurrServer;
        public string CompanyName;
    }

    public enum ValidateMode : int
    {
        UnknownItems = 0,
        Never = 1,
        Always = 2,
    }

    public enum ValidateReason : int
    {
        ValidateItems = 0,
        AddItems = 1,
        Read = 2,
        Write = 3,
        QueryAvailableProperties = 4,
        GetItemProperties = 5,
        GetPropertiesV3 = 6,
        LookupItemIDs = 7,
    }

    public enum WriteCacheUpdateHandlingMode : int
    {
        GenericServer = 0,
        Custom = 1,
    }
}
