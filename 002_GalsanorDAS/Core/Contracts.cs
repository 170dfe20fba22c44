/*
 * Declares what the data server and its clients share over WCF: state, access and quality enums,
 * the HRESULT codes that per-item results use, the event and historical-value data contracts, and
 * IServerControl, the operations the server's window calls. Only members marked DataMember or
 * OperationContract cross the wire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using Galsanor.Comms;

namespace Galsanor.Core
{
    public enum OpcServerState { Диагностика, НетКонфигурации, ВРежимеОстанова, Выполнение }

    /// <summary>
    /// Bit flags: ReadWrite is ReadOnly | WriteOnly, so an access mask can be tested with a bitwise
    /// AND.
    /// </summary>
    public enum OPCAccess { ReadOnly = 1, WriteOnly = 2, ReadWrite = 3 }

    /// <summary>
    /// OPC quality codes.
    /// </summary>
    public enum OPCQuality : short
    {
        /// <summary>
        /// The underlying type is short, so a quality casts straight to the short qualities passed
        /// to the toolkit callbacks.
        /// </summary>
        BAD = 0x00, BAD_CONFIG_ERROR = 0x04, BAD_NOT_CONNECTED = 0x08, BAD_DEVICE_FAILURE = 0x0C, BAD_COMM_FAILURE = 0x18,
        BAD_OUT_OF_SERVICE = 0x1C, UNCERTAIN = 0x40, GOOD = 0xC0
    }

    /// <summary>
    /// The parts of the server an event comes from.
    /// </summary>
    public enum Facilities { ЛОГИКА, СЕРВЕР, ОПРОС }

    public static class HRESULTS
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        /// <summary>
        /// unchecked is needed because these codes exceed int.MaxValue; as int they come out
        /// negative, which is exactly what Failed tests.
        /// </summary>
        public const int E_FAIL = unchecked((int) 0x80004005);
        public const int E_ABORT = unchecked((int) 0x80004004);
        public const int OPC_E_BADRIGHTS = unchecked((int) 0xC0040006);
        public const int OPC_E_UNKNOWNITEMID = unchecked((int) 0xC0040007);
        public const int OPC_E_RANGE = unchecked((int) 0xC004000B);
        /// <summary>
        /// Positive, so Succeeded treats it as a success even though it reports no data.
        /// </summary>
        public const int OPC_S_NODATA = 0x40041002;

        /// <summary>
        /// An HRESULT's sign carries its severity: 0 and S_FALSE (1) succeed, anything with the top
        /// bit set fails.
        /// </summary>
        public static bool Succeeded(int hr) { return hr >= 0; }
        public static bool Failed(int hr) { return hr < 0; }
    }

    [DataContract]
    public class ServerEvent
    {
        [DataMember] public DateTime TimeStamp;
        [DataMember] public CommsLogLevel Class;
        [DataMember] public Facilities Facility;
        [DataMember] public string Entity;
        [DataMember] public string Message;
        [DataMember] public string ExtendedInfo;
    }

    [DataContract]
    public class HistoricalValue
    {
        [DataMember] public DateTime Timestamp { get; set; }
        [DataMember] public object Value { get; set; }
        [DataMember] public OPCQuality Quality { get; set; }
    }

    /// <summary>
    /// The records of an archive item for an interval, oldest first.
    /// </summary>
    [DataContract]
    public class HistoricalSeries
    {
        [DataMember] public string ItemId { get; set; }
        [DataMember] public List<HistoricalValue> Data { get; set; } = new List<HistoricalValue>();

        public HistoricalSeries() { }

        /// <summary>
        /// Takes the id and the same Data list by reference, so both series share one list.
        /// </summary>
        protected HistoricalSeries(HistoricalSeries s)
        {
            ItemId = s.ItemId;
            Data = s.Data;
        }
    }

    /// <summary>
    /// What the server's window asks of the data server. Items are named by their configuration
    /// NamePath; per-item results are HRESULTs.
    /// </summary>
    [ServiceContract]
    public interface IServerControl
    {
        [OperationContract] void UI_RegisterClient();

        /// <summary>
        /// Each accessor is its own operation, so reading and setting the property are separate
        /// calls to the server.
        /// </summary>
        string CurrentConfigFile { [OperationContract] get; [OperationContract] set; }
        int DaClientCount { [OperationContract] get; }
        int HdaClientCount { [OperationContract] get; }

        [OperationContract] void Start(string reason);
        [OperationContract] void Stop(string reason);
        [OperationContract] void Shutdown(string reason);
        [OperationContract] void UI_CancelIO();
        [OperationContract] void SetMinLogLevel(CommsLogLevel level);

        /// <summary>
        /// The output arrays run parallel to tags, with errors holding each tag's own HRESULT
        /// beside the call's result.
        /// </summary>
        [OperationContract]
        int UI_ReadDA(string[] tags, out object[] values, out string[] EUs, out OPCQuality[] qualities, out DateTime[] timestamps,
            out string[] formats, out int[] errors);

        [OperationContract] int UI_WriteDA(string tag, string value, out int error);

        [OperationContract]
        [ServiceKnownType(typeof(byte[]))]
        int UI_ReadHDA(string[] tags, DateTime start, DateTime end, int numValues, bool includeBounds,
            out HistoricalSeries[] result, out string[] EUs, out int[] errors);

        [OperationContract] ServerEvent[] UI_GetServerState(out OpcServerState state, out int daCount, out int hdaCount);
    }
}
