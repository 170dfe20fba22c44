using System;
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using System.Collections.Generic;
using Galsanor.Meters;
using System.Linq;

namespace Configurator.API
{
    /// <summary>
    /// Every call from ConfiguratorAPI creates a new AutoDetect, so the lock(this) blocks in it
    /// only serialize calls made on the same instance.
    /// </summary>
    class AutoDetect
    {
        /// <summary>
        /// Определяет метод сообщениия с прибором и возвращает структуру описания прибораЭ
        /// </summary>
        /// <param name="connection">Установленный контакт с прибором</param>
        /// <param name="connectionType">Тип связи с прибором</param>
        /// <param name="baud">Скорость, выбранная пользователем. Если значение NONE, скорость определяется автоматически</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        /// <returns>Структура описания прибора</returns>
        public Meter DetectMeter(Connection connection, ConnectionBusType connectionType, BaudRate baud, bool transitional, int? own, int? dev)
        {
            Meter m = null;
            if (m == null)
            {
                // Automatic baud detection is used only when the user chose NONE and the bus is
                // not M4.
                bool autoBaud = baud == BaudRate.NONE && connectionType != ConnectionBusType.M4;
                // A protocol is possible unless the user chose the other bus.
                bool m4Possible = connectionType != ConnectionBusType.SPbus;
                bool spbusPossible = connectionType != ConnectionBusType.M4;
                // A serial line opened at a chosen baud is probed at its current rate; modem lines
                // get an 8000 timeout, and every other line keeps its own ReadTimeout.
                lock (this)
                    m = Protocol.AutodetectSPT(connection, (connection is SerialConnection && baud != BaudRate.NONE) ?
                        (connection as SerialConnection).BaudRate : BaudRate.NONE, (connection is TapiModemConnection) ? 8000 : connection.ReadTimeout, m4Possible, spbusPossible, autoBaud, transitional ? (byte?)own : null, transitional ? (byte?)dev : null, out _, out _, out _);
                // When autodetection finds no meter, the caller receives null rather than an
                // exception.
                if (m == null)
                    return null;
            }
            return m;
        }

        /// <summary>
        /// Прочитать метку + одно значение и присоединить это всё к классу-описателю данных
        /// </summary>
        /// <param name="connection">Подключение</param>
        /// <param name="m">Класс-описатель данных, без привязки к устройству</param>
        /// <returns>Присоединенный класс-описатель данных + список/массив(?) параметров</returns>
        public ConnectionData Attach(Meter m, Connection connection, bool transitional, int? own, int? dev)
        {
            lock (this)
            {
                string Id = "";
                string serial = "";
                if (m is Galsanor4)
                {
                    // The M4 protocol is created with BaudRate.NONE and bound to the connection
                    // that is already open.
                    var protocol = new M4Protocol(BaudRate.NONE) { connection = connection };
                    try
                    {
                        protocol.SelectDeviceAndChannel(m as Galsanor4, transitional ? (byte?)dev : 0xFF, 0);
                    }
                    catch (Exception e)
                    {
                        // Rethrowing keeps only the message, so the original exception type and
                        // stack trace are lost to the caller.
                        throw new Exception(e.Message);
                    }

                    // Only the ОБЩ tags among these codes that the meter defines are read; any
                    // code the meter lacks is left out of the dictionary.
                    var codeOrdinals = new string[] { "ИД", "СР", "ЧР", "serial" };
                    var tags = new Dictionary<string, DataTag>();
                    foreach (var o in codeOrdinals)
                    {
                        var t = m.Tags.Find("ОБЩ", o);
                        if (t != null)
                            tags.Add(o, new DataTag(t, 0, null));
                    }
                    // All found tags are refreshed in a single call with the cache allowed before
                    // their values are read.
                    new ConfiguratorAPI().RefreshTags(protocol, m, tags.Values.ToArray(), true, transitional, own, dev);
                    // Indexing by "ИД" throws KeyNotFoundException when the meter has no such tag;
                    // a null value becomes an empty string.
                    Id = Convert.ToString(tags["ИД"]?.Value ?? "");
                    try
                    {
                        // A meter without the "serial" tag has no such key; serial then stays empty.
                        serial = Convert.ToString(tags["serial"]?.Value ?? "");
                    }
                    catch { }

                    // проверяем защиту
                    int[] pProt = new int[] { 0x2023 }; //параметр защиты
                    // A single index of 0 pairs with the one protection parameter in pProt.
                    int[] indexes = new int[1];
                    object[] vals = null;
                    bool[] opers = null;
                    // The protocol is cast to Galsanor4M here, so a Galsanor4 meter of another subtype
                    // would reach readTagsM4 as null.
                    lock (this)
                        vals = protocol.readTagsM4(m as Galsanor4M, 0xFF, indexes, pProt, out opers);

                    // The meter counts as protected only when the first value read, converted to a
                    // string, equals "1".
                    return new ConnectionData { protocol = protocol, meter = m, Id = Id, SerialNumber = serial, IsProtected = vals[0].ToString() == "1" };
                }
                else if (m is Galsanor6)
                {
                    //SPT
                    var protocol = new SPBusProtocol(true) { connection = connection };

                    try
                    {
                        // The meter is detected again over SPBus from parameter 099, and the
                        // result replaces the m passed in.
                        m = DetectX6Remote(protocol, out _, out _, transitional, transitional ? (int?)own : null, transitional ? (int?)dev : null);
                    }
                    catch (Exception e)
                    {
                        // Only the message of the detection failure is rethrown.
                        throw new Exception(e.Message);
                    }

                    //часы / дата / серийный номер / дополнительный 099 / принадлежность к производителю
                    protocol.GetDeviceClock(m, transitional ? (byte?)own : null, transitional ? (byte?)dev : null);
                    // Four indexes of 0 go with parameters 008, 099, 024 and 025, and only the
                    // first two values are used.
                    try
                    {
                        protocol.readTags(transitional ? (int?)own : null, transitional ? (int?)dev : null, "", new int[4], new int[] { 8, 99, 24, 25 }, out var values, out var _);
                        // A failure in this read is rethrown with its message, as detection is.
                        Id = values[0];
                        try { serial = values[1]; } catch { } // такого параметра может не быть
                    }
                    catch (Exception e) { throw new Exception(e.Message); }
                    // SPBus meters are always reported as unprotected here.
                    return new ConnectionData { protocol = protocol, meter = m, Id = Id, SerialNumber = serial, IsProtected = false };
                }
                else
                    throw new Exception($"Прибор {m.Caption} не поддерживается");

            }
        }

        /// <summary>
        /// Запросить у прибора параметр 099 и определить по ответу тип прибора
        /// </summary>
        /// <param name="bus">Протокол СПСеть</param>
        /// <param name="dump">Принятый пакет</param>
        /// <param name="model">Модель прибора</param>
        /// <param name="transitional">Транзитная линия</param>
        /// <param name="own">Сетевой номер коннектора на компьютере</param>
        /// <param name="dev">Сетевой номер устройства</param>
        /// <returns>Структура описания прибора</returns>
        private Meter DetectX6Remote(SPBusProtocol bus, out byte[] dump, out string model, bool transitional, int? own, int? dev)
        {
            // With a transitional line the request carries the connector and device numbers; on a
            // direct line both are null.
            byte[] request = SPBusPacket.BuildReadTagsPacket(transitional ? own : null, transitional ? dev : null, "", new int[1], new int[] { 99 }).AsByteArray();
            bus.connection.Write(request, 0, request.Length);
            dump = bus.ReadPacket6();
            SPBusPacket response = SPBusPacket.Parse(dump, 0, default(SPBusPacket.ParseFlags));
            // The reply must hold exactly two records, and the meter type is taken from the first
            // field of the second one.
            if (response.Records.Count != 2)
                throw new ECommException(ExcSeverity.Error, CommError.Unspecified, "некорректная структура пакета");
            // string.Copy separates the string passed on from the parsed response record.
            return SPBusProtocol.MeterTypeFromResponse(string.Copy(response.Records[1].Fields[0]), out model);
        }
    }
}
