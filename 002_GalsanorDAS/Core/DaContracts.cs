using System;
using System.ServiceModel;

namespace Galsanor.Core
{
    /// <summary>
    /// Browse directions, types and spaces, numbered as the OPC toolkit numbers them.
    /// </summary>
    public enum OPCBROWSEDIRECTION { OPC_BROWSE_UP = 1, OPC_BROWSE_DOWN = 2, OPC_BROWSE_TO = 3 }
    public enum OPCBROWSETYPE { OPC_BRANCH = 1, OPC_LEAF = 2, OPC_FLAT = 3 }
    public enum OPCBROWSESPACE { OPC_NS_HIERARCHIAL = 1, OPC_NS_FLAT = 2, OPC_NS_V20 = 3 }

    /// <summary>
    /// What the data server asks of the OPC toolkit plug-in, on the plug-in's duplex channel. The void
    /// ones are one-way; the others are made only while the plug-in's own call is running.
    /// </summary>
    public interface IDaToolkitCallbacks
    {
        [OperationContract] int cbPong();
        [OperationContract(IsOneWay = true)] void cbShutdownDA(string reason);
        [OperationContract(IsOneWay = true)] void cbSetServerState(int newState);
        [OperationContract][ServiceKnownType(typeof(byte[]))] int cbSetItemValue(int AppItemHandle, object newValue, short quality, DateTime timestamp);
        [OperationContract] void cbGetRefreshNeed(int maxAge, out int[] handles);
        [OperationContract] int cbAddItem(int AppItemHandle, string ItemId, int AccessRights, object InitValue, short quality, DateTime timestamp, int scanRate);
        [OperationContract]
        int cbGetItemInfo(string itemID, out int GroupLinkCounter, out int GroupActiveLinkCounter, out int AppHandle, out int ScanRate, out int SamplingRate, out string DataType);
    }

    /// <summary>
    /// The data server as the OPC toolkit plug-in sees it: items by their id (the configuration's
    /// NamePath, branches joined by '.') and by the handle the server gives each.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDaToolkitCallbacks), SessionMode = SessionMode.Required)]
    [ServiceKnownType(typeof(byte[]))]
    public interface IDaServer
    {
        [OperationContract] void DA_RegisterClient();
        [OperationContract] void DA_Ping();
        [OperationContract] int DA_ServerInstancesChange(int action, int instanceHandle);
        [OperationContract] int DA_ValidateItems(string[] itemIds, bool add, out int[] clientHandles, out int[] errors);
        [OperationContract] void DA_RefreshItems(int[] appHandles, out object[] values, out short[] qualities, out DateTime[] timestamps, out int[] errors);
        [OperationContract] int DA_WriteItems(int[] handles, object[] values, out int[] errors);
        [OperationContract] int DA_QueryProperties(int itemHandle, out int numProp, out int[] ids, out string[] names, out string[] descriptions, out object[] values);
        [OperationContract] int DA_GetPropertyValue(int itemHandle, int propertyId, out object value);
        [OperationContract] int BrowseChangePosition(OPCBROWSEDIRECTION direction, ref string branch, string position);
        [OperationContract] int BrowseItemIDs(OPCBROWSESPACE space, OPCBROWSETYPE type, string filter, string dataTypeName, int accessRights, string branch, out string[] itemIds);
        [OperationContract] int BrowseGetFullItemID(string itemDataId, string currBranch, out string fullItemId);
        [OperationContract]
        int DA_GetItemProperties(string itemId, bool returnValues, bool returnAll, ref int numProp, ref int[] propertyIds, out string[] propertyNames,
            out string[] propertyDescriptions, out object[] values, out int[] errors);
    }
}
