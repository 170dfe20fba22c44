/*
 * Bridges the toolkit's item callbacks to a separate data server over a WCF duplex channel.
 * CreateServerItems must run first: it optionally sets up file logging, asks the loader to start
 * the server, opens a channel whose callback target is this object, registers as a client and
 * starts a 30-second keepalive ping; until then srv is null. Afterwards the toolkit-facing methods
 * for validation, refresh, writes, browsing and properties forward to srv, logging and rethrowing
 * failures, while the cb* methods receive calls from the server and feed them into the local item
 * cache. A faulted channel or a server shutdown request ends the process through hardStop, which
 * runs its shutdown only once.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;

using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;

using Galsanor.Core;


namespace NSPlugin
{
    public class AppPlugin : GenericServer, IDaToolkitCallbacks
    {
        private IDaServer srv;
        private System.Threading.Timer wcfKeepaliveTimer = null;
        /// <summary>
        /// Joins branch and child names in Browse item IDs and is reported to the toolkit as the
        /// branch delimiter, e.g. branch "Plant" and leaf "Temp" give "Plant.Temp".
        /// </summary>
        static char BranchSeparator = '.';
        // for some reason a mutex is required for SetItemValue
        static System.Threading.Mutex mtxSetVal = new System.Threading.Mutex(false);

        // NLog config

        public static Logger logger = null;
        /// <summary>
        /// The null check on the static logger makes every call after the first a no-op. The global
        /// NLog configuration is replaced by one file target that receives every level from Trace
        /// up for all logger names, under the common application data folder.
        /// </summary>
        public static void configureLogging()
        {
            if (logger == null)
            {
                logger = LogManager.GetLogger(typeof(Galsanor.Core.DataServer).Name);

                var config = new LoggingConfiguration();
                // The empty configuration is installed first and filled afterwards, so
                // ReconfigExistingLoggers at the end is what makes existing loggers, including the
                // one just created, pick up the target and rule.
                LogManager.Configuration = config;

                var rootLogDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var rootLogFileName = rootLogDir + "\\Galsanor\\OpcServer\\Logs\\DA_toolkit";

                var logfile = new FileTarget();

                // Colons in the date format are escaped so NLog does not read them as parameter
                // separators; each line holds date with milliseconds, level, message and
                // exception, separated by tabs.
                var layout = new SimpleLayout("${date:format=dd.MM.yyyy HH\\:mm\\:ss.fff}\t${level}\t${message}\t${exception}");

                logfile.Layout = layout;
                logfile.ArchiveEvery = FileArchivePeriod.Month;
                // Monthly archives get a two-digit number in place of {##}, e.g.
                // DA_toolkit_01.log, next to the current DA_toolkit.log.
                logfile.ArchiveFileName = rootLogFileName + "_{##}.log";
                logfile.FileName = rootLogFileName + ".log";

                config.AddTarget("da_tk_logfile", logfile);
                config.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Trace, logfile));

                LogManager.ReconfigExistingLoggers();
            }
        }
        /// <summary>
        /// Gates both Log and the one-time logging and process-event setup in CreateServerItems.
        /// </summary>
        private bool loggingEnabled = false;

        private void Log(NLog.LogLevel level, Exception exception)
        {
            Log(level, null, exception);
        }

        /// <summary>
        /// Picks the NLog overload by what is present: exception alone, exception with message, or
        /// message alone. Nothing is written while logging is off or before configureLogging has
        /// created the logger.
        /// </summary>
        private void Log(NLog.LogLevel level, string message, Exception exception = null)
        {
            if (!loggingEnabled || ( logger == null))
                return;

            {
                if (string.IsNullOrEmpty(message) && (exception != null))
                {
                    logger.Log(level, exception);
                    return;
                }

                if (exception != null)
                {
                    logger.Log(level, exception, message);
                    return;
                }

                logger.Log(level, message);
            }
        }

        // **************************************************
        // DA TOOLKIT callbacks
        // **************************************************



        public int CreateServerItems(string pszParams)
        {
            try
            {
                // Setup runs only while srv is null; later calls return S_OK without reconnecting.
                if (srv == null)
                {
                    if (loggingEnabled)
                    {
                        configureLogging();

                        // Both handlers are attached only when logging is enabled, so only then do
                        // unhandled exceptions reach ShutDownRequest.
                        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                        AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
                    }

                    Log(NLog.LogLevel.Trace, string.Format("------------ init: CreateServerItems() called, PID={0} --------------", Process.GetCurrentProcess().Id));


                    Log(NLog.LogLevel.Trace, "starting DAS.exe instance");
                    // The server has to be running before a channel is created against its URI.
                    Galsanor.Loader.StartDAS(Galsanor.Loader.ActivatorType.Bindings);

                    // The port is read from the DataServerPort entry in the application
                    // configuration's appSettings.
                    string srvUri = Galsanor.Loader.GetServerUri(System.Configuration.ConfigurationManager.AppSettings["DataServerPort"], "da");
                    // Wrapping this object in the InstanceContext makes it the receiver of the
                    // calls the server sends back over the duplex channel, such as cbPong and
                    // cbSetItemValue.
                    DuplexChannelFactory<IDaServer> channelFactory = new DuplexChannelFactory<IDaServer>(new InstanceContext(this), Galsanor.Loader.netTcpBinding);

                    Galsanor.Loader.SetMaxItemsInObjectGraph(channelFactory.Endpoint);

                    srv = channelFactory.CreateChannel(new EndpointAddress(srvUri));

                    if (srv == null)
                    {
                        Log(NLog.LogLevel.Error, "server creation failed");
                        return HRESULTS.E_FAIL;
                    }

                    // channel robustness control
                    (srv as IClientChannel).Faulted += new EventHandler(srvChannel_Faulted);
                    (srv as IClientChannel).Closing += new EventHandler(srvChannel_Closing);

                    // open server channel
                    (srv as IClientChannel).Open();

                    // register toolkit callbacks at the end of setup
                    Log(NLog.LogLevel.Trace, "registering callbacks on server");
                    srv.DA_RegisterClient();

                    // WCF channel keepalive timer, 30s
                    wcfKeepaliveTimer = new System.Threading.Timer(wcfKeepaliveTimerProc, null, 30000, 30000);
                }
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, "exception in CreateServerItems()", e);
                // this will force OPCSERVERWCF to terminate
                Environment.Exit(HRESULTS.E_FAIL);
                // Environment.Exit does not return, so this return only satisfies the method's int
                // result.
                return HRESULTS.E_FAIL;
            }

            Log(NLog.LogLevel.Trace, "CreateServerItems() competed successfully");
            return HRESULTS.S_OK;
        }

        /// <summary>
        /// Logs the exception object and passes a fixed reason to ShutDownRequest; unlike hardStop
        /// it does not call Environment.Exit itself.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string reason = "unhandled exception";
            Log(NLog.LogLevel.Fatal, reason, (Exception)e.ExceptionObject);
            ShutDownRequest(reason);
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Log(NLog.LogLevel.Info, "process exit");
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 seconds and pings only while the channel is
        /// Opened. A failed ping is logged and rethrown on that thread, where an unhandled
        /// exception ends the process.
        /// </summary>
        private void wcfKeepaliveTimerProc(Object state)
        {
            if ((srv != null) && ((srv as IClientChannel).State == CommunicationState.Opened))
            {
                Log(NLog.LogLevel.Trace, "sending WCF channel keepalive req");
                try
                {
                    srv.DA_Ping();
                }
                catch (Exception e)
                {
                    Log(NLog.LogLevel.Fatal, e);
                    throw;
                }
            }
        }

        /// <summary>
        /// A fault goes straight to hardStop and ends the process, whereas Closing below only logs.
        /// </summary>
        private void srvChannel_Faulted(object sender, EventArgs e)
        {
            string reason = "srv WCF channel faulted";
            Log(NLog.LogLevel.Fatal, reason);
            hardStop(reason);
        }

        private void srvChannel_Closing(object sender, EventArgs e)
        {
            string reason = "srv WCF channel closing";
            Log(NLog.LogLevel.Fatal, reason);
            return;
        }

        /// <summary>
        /// Reply the server sends over the callback channel after a ping; it is only traced and
        /// answered with S_OK.
        /// </summary>
        public int cbPong()
        {
            Log(NLog.LogLevel.Trace, "WCF callback channel keepalive");
            return HRESULTS.S_OK;
        }

        /// <summary>
        /// The flag is set before ShutDownRequest, so a second trigger, such as a channel fault
        /// during a server-requested shutdown, returns immediately; the process then exits with
        /// code -1.
        /// </summary>
        private void hardStop( string reason )
        {
            if (!shutdownCalled)
            {
                shutdownCalled = true;

                Log(NLog.LogLevel.Trace, "calling GenericServer.ShutdownRequest()");
                ShutDownRequest( reason );
                Environment.Exit(-1);
            }
        }

        private bool shutdownCalled = false;
        public void cbShutdownDA( string reason )
        {
            Log(NLog.LogLevel.Trace, "srv requested tookit shutdown, reason:" + reason);
            hardStop(reason);
        }

        /// <summary>
        /// The timer is disposed before the channel is closed so no ping runs against a closing
        /// channel; the ?. operators skip each step if setup never ran, and any error is swallowed
        /// because the process exits next either way.
        /// </summary>
        public void ShutdownSignal()
        {
            Log(NLog.LogLevel.Trace, "caught ShutdownSignal()");

            try
            {
                wcfKeepaliveTimer?.Dispose();
                (srv as IClientChannel)?.Close();
            }
            catch
            {

            }

            Log(NLog.LogLevel.Trace, "[X] toolkit terminating [X]");
            Environment.Exit(-1);
        }

        public void cbSetServerState(int newState)
        {
            Log(NLog.LogLevel.Trace, $"DAS set server state to: {newState}");
            // The int is cast directly, e.g. 1 becomes OPC_STATUS_RUNNING and 6 becomes
            // OPC_STATUS_COMM_FAULT.
            SetServerState((OpcServerState)newState);
        }

        /// <summary>
        /// The static mutex serializes every cache write arriving from the server, across threads
        /// and across instances. An exception from SetItemValue is logged and turned into
        /// RPC_E_SERVERFAULT, so the server gets a status code and the release below still runs.
        /// </summary>
        public int cbSetItemValue(int AppItemHandle, object newValue, short quality, DateTime timestamp)
        {
            // for some reason a mutex is required for SetItemValue
            mtxSetVal.WaitOne();

            int res;
            try
            {
                res = SetItemValue(AppItemHandle, newValue, quality, timestamp);
            }
            catch(Exception e)
            {
                Log(NLog.LogLevel.Error, "exception in GenericServer.SetItemValue", e);
                res = unchecked((int)0x80010105); // RPC_E_SERVERFAULT
            }

            // Only exceptions are caught above, so both the success path and the catch path reach
            // this release, on the same thread that acquired the mutex.
            mtxSetVal.ReleaseMutex();

            return res;
        }

        /// <summary>
        /// The first argument is fixed at 1; handles are filled through the out array, and failures
        /// are logged and rethrown.
        /// </summary>
        public void cbGetRefreshNeed(int maxAge, out int[] handles)
        {
            try
            {
                GetRefreshNeed(1, maxAge, out handles);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Error, "exception in GenericServer.GetRefreshNeed", e);
                throw;
            }
        }

        /// <summary>
        /// Passes every field from the server through unchanged; an exception is logged and
        /// rethrown to the server side.
        /// </summary>
        public int cbAddItem(int AppItemHandle, string ItemId, int AccessRights, object InitValue, short quality, DateTime timestamp, int scanRate)
        {
            try
            {
                return AddItem(AppItemHandle, ItemId, AccessRights, InitValue, quality, timestamp, scanRate);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Error, "exception in GenericServer.AddItem", e);
                throw;
            }
        }

        /// <summary>
        /// Flattens CacheItemInfo into out parameters and sends the data type as its Type name,
        /// e.g. typeof(Int32) becomes "Int32". On a failed result every out value is zeroed or set
        /// to null and the failing code is returned.
        /// </summary>
        public int cbGetItemInfo(string itemID, out int GroupLinkCounter, out int GroupActiveLinkCounter, out int AppHandle, out int ScanRate, out int SamplingRate, out string DataType)
        {
            try
            {
                CacheItemInfo info;
                int res = GetItemInfo(itemID, out info);

                if (HRESULTS.Failed(res))
                {
                    GroupLinkCounter = 0;
                    GroupActiveLinkCounter = 0;
                    AppHandle = 0;
                    ScanRate = 0;
                    SamplingRate = 0;
                    DataType = null;

                    return res;
                }

                GroupLinkCounter = info.GroupLinkCounter;
                GroupActiveLinkCounter = info.GroupActiveLinkCounter;
                AppHandle = info.AppHandle;
                ScanRate = info.ScanRate;
                SamplingRate = info.SamplingRate;
                DataType = info.DataType.Name;

                return HRESULTS.S_OK;
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Error, "exception in GenericServer.GetItemInfo", e);
                throw;
            }
        }

        /// <summary>
        /// Fixed settings: update period 500, virtual browse mode, '.' as delimiter, and validation
        /// only for unknown items.
        /// </summary>
        public int GetServerParameters(out int UpdatePeriod, out int BrowseMode, out int validateMode, out char BranchDelimiter)
        {
            UpdatePeriod = 500;
            BrowseMode = (int)BROWSEMODE.VIRTUAL;
            BranchDelimiter = BranchSeparator;
            validateMode = (int)ValidateMode.UnknownItems;

            return HRESULTS.S_OK;
        }

        /// <summary>
        /// Actions 1 and 2 only choose the log text; any other value logs "?" and is still
        /// forwarded unchanged to the server.
        /// </summary>
        public int ServerInstancesChange(int action, int instanceHandle)
        {
            string operation = "?";
            if (action == 1)
                operation = "da client connected";

            if (action == 2)
                operation = "da client disconnected";

            Log(NLog.LogLevel.Trace, $"{operation}: instanceHandle: {instanceHandle}, notifying DAS");
            try
            {
                return srv.DA_ServerInstancesChange(action, instanceHandle);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        /// <summary>
        /// instanceHandle and reason stay local; the server receives the IDs and true, and its
        /// per-item codes come back in err.
        /// </summary>
        public int ValidateItems(int instanceHandle, string[] FullItemId, int reason, out int[] err)
        {
            try
            {
                int[] clientHandles; // we don't use them
                return srv.DA_ValidateItems(FullItemId, true, out clientHandles, out err);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        /// <summary>
        /// Pulls current values for all handles in one server call and writes each into the local
        /// cache. values[i], quality[i] and timestamp[i] are taken to belong to appHandles[i], so
        /// the returned arrays must be at least as long as appHandles. While srv is still null
        /// nothing is refreshed and S_OK is returned.
        /// </summary>
        public int RefreshItems(int[] appHandles)
        {
            Log(NLog.LogLevel.Trace, $"RefreshItems(), {appHandles.Length} tags");

            // update plugin cache items in real time
            //
            try
            {
                if (srv != null)
                {
                    object[] values;
                    short[] quality;
                    DateTime[] timestamp;
                    int[] errors;

                    srv.DA_RefreshItems(appHandles, out values, out quality, out timestamp, out errors);

                    for (int i = 0; i < appHandles.Length; i++)
                    {
                        SetItemValue(appHandles[i], values[i], quality[i], timestamp[i]);
                    }
                }
            }
            catch(Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }

            return HRESULTS.S_OK;
        }

        /// <summary>
        /// Splits each DeviceItemValue into parallel arrays, e.g. two items give handles {h0, h1}
        /// and values {v0, v1}; instanceHandle is not sent, and the per-item errors come straight
        /// from the server.
        /// </summary>
        public int WriteItems(int instanceHandle, DeviceItemValue[] divs, out int[] errors)
        {
            try
            {
                Log(NLog.LogLevel.Trace, $"WriteItems(), {divs.Length} items");

                int[] handles = new int[divs.Length];
                object[] values = new object[divs.Length];

                for (int i = 0; i < divs.Length; i++)
                {
                    handles[i] = divs[i].Handle;
                    values[i] = divs[i].Value;
                }
                return srv.DA_WriteItems(handles, values, out errors);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        /// <summary>
        /// Returns E_FAIL with an empty errors array, so callers never receive null.
        /// </summary>
        public int WriteItems(DeviceItemValue[] values, out int[] errors)
        {
            Log(NLog.LogLevel.Error, "this WriteItems() variant should not ever be called");

            errors = new int[] { };
            return HRESULTS.E_FAIL;
        }

        /// <summary>
        /// Forwards unchanged; every out value is filled by the server call.
        /// </summary>
        public int QueryProperties(int ItemHandle, out int numProp, out int[] IDs, out string[] Names, out string[] Descriptions, out object[] Values)
        {
            try
            {
                return srv.DA_QueryProperties(ItemHandle, out numProp, out IDs, out Names, out Descriptions, out Values);

            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        public int GetPropertyValue(int ItemHandle, int pID, out object Value)
        {
            try
            {
                return srv.DA_GetPropertyValue(ItemHandle, pID, out Value);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        /// <summary>
        /// Argument order differs: the toolkit gives direction, position, branch, while the server
        /// takes direction, branch by ref, position. The int is cast to the server's own direction
        /// enum, so the numeric values of the two enums must match.
        /// </summary>
        public int BrowseChangePosition(int dwBrowseDirection, string Position, ref string branch)
        {
            try
            {
                return srv.BrowseChangePosition((Galsanor.Core.OPCBROWSEDIRECTION)dwBrowseDirection, ref branch, Position);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        /// <summary>
        /// Browses the V2.0 namespace and sends the type filter as its Type name; Browse passes
        /// typeof(void), whose Name is "Void". NrItems is taken from the returned array's length.
        /// </summary>
        public int BrowseItemIDs(int BrowseType, string FilterCriteria, Type DataTypeFilter, int AccessRightsFilter, string Branch, out int NrItems, out string[] ItemIDs)
        {
            try
            {
                NrItems = 0;
                ItemIDs = null;

                // DataTypeFilter.Name is read without a null check. ItemIDs must not be null after
                // the call, or reading its Length throws.
                int res = srv.BrowseItemIDs(Galsanor.Core.OPCBROWSESPACE.OPC_NS_V20, (Galsanor.Core.OPCBROWSETYPE)BrowseType, FilterCriteria, DataTypeFilter.Name, AccessRightsFilter, Branch, out ItemIDs);

                NrItems = ItemIDs.Length;

                return res;
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        public int BrowseGetFullItemID(string ItemDataID, string currBranch, out string FullItemID)
        {
            try
            {
                return srv.BrowseGetFullItemID(ItemDataID, currBranch, out FullItemID);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        /// <summary>
        /// Builds a V3-style listing from up to two V2 browse calls, branches first and then
        /// leaves, skipping whichever kind browseType excludes. maxElements, vendorFilter and
        /// continuationPoint are not used, so all matches come back in one pass.
        /// </summary>
        public int Browse(string branch, int maxElements, int browseType, string nameFilter, string vendorFilter, ref string continuationPoint, out int numNodes, out BrowseNodeInfo[] nodes)
        {
            try
            {
                int branchCount = 0;
                string[] branchNames = new string[] { };
                if ((browseType == (int)OPCV3BrowseType.OPC_BROWSE_FILTER_ALL) || (browseType == (int)OPCV3BrowseType.OPC_BROWSE_FILTER_BRANCHES))
                {
                    BrowseItemIDs((int)OPCBROWSETYPE.OPC_BRANCH, nameFilter, typeof(void), 0, branch, out branchCount, out branchNames);
                }

                int leafCount = 0;
                string[] leafNames = new string[] { };
                if ((browseType == (int)OPCV3BrowseType.OPC_BROWSE_FILTER_ALL) || (browseType == (int)OPCV3BrowseType.OPC_BROWSE_FILTER_ITEMS))
                {
                    BrowseItemIDs((int)OPCBROWSETYPE.OPC_LEAF, nameFilter, typeof(void), 0, branch, out leafCount, out leafNames);
                }

                // The counts are the lengths returned by BrowseItemIDs, so they always match the
                // name arrays they index.
                nodes = new BrowseNodeInfo[branchCount + leafCount];
                numNodes = nodes.Length;

                for (int i = 0; i < numNodes; i++)
                {
                    nodes[i] = new BrowseNodeInfo();
                    if (i < branchCount)
                    {
                        nodes[i].Flags = (int)OPCV3NodeType.OPC_BROWSE_HASCHILDREN;
                        // Child names get the current branch as prefix, e.g. branch "A" and child
                        // "B" give "A.B", while at the root (empty branch) the child name is used
                        // as is.
                        nodes[i].ItemID = (branch == "") ? (branchNames[i]) : (branch + BranchSeparator + branchNames[i]);
                        nodes[i].Name = branchNames[i];
                        continue; 
                    }
                    else
                    {
                        nodes[i].Flags = (int)OPCV3NodeType.OPC_BROWSE_ISITEM;
                        // Leaves follow the branches, so leaf j sits at index branchCount + j,
                        // e.g. with 2 branches and 3 leaves the leaves fill indices 2 to 4.
                        nodes[i].ItemID = (branch == "") ? (leafNames[i - branchCount]) : (branch + BranchSeparator + leafNames[i - branchCount]);
                        nodes[i].Name = leafNames[i - branchCount];
                    }
                }

                // An empty listing returns S_FALSE rather than S_OK.
                return numNodes > 0 ? HRESULTS.S_OK : HRESULTS.S_FALSE;
            }
            catch(Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

        /// <summary>
        /// numProp and propertyIDs are passed by ref, so the server can both read the requested IDs
        /// and replace them with what it returns.
        /// </summary>
        public int GetItemProperties(string itemID, bool returnValues, bool returnAll, ref int numProp, ref int[] propertyIDs, out string[] propertyNames, out string[] propertyDescr, out object[] Value, out int[] error)
        {
            try
            {
                return srv.DA_GetItemProperties(itemID, returnValues, returnAll, ref numProp, ref propertyIDs, out propertyNames, out propertyDescr, out Value, out error);
            }
            catch (Exception e)
            {
                Log(NLog.LogLevel.Fatal, e);
                throw;
            }
        }

    }
    
}
