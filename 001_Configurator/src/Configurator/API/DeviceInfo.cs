/*
 * Reads identification data from a connected meter and either returns the raw values or formats
 * them as a text report. The m4 branch looks up named tags, refreshes them through
 * ReadWriteParameters.RefreshTags and then reads their values. The m6 branch reads numbered
 * parameters straight from the SPBus protocol through ReadTags6 and ReadIdxTags6. The meter type
 * decides which protocol the connection is cast to, so the two must match.
 */
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;
using Galsanor.Meters;
using Galsanor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Configurator.API
{
    class DeviceInfo
    {
        /// <summary>
        /// Returns two strings: for m4 the devInfo value and then the serial, for m6 elements 0 and
        /// 1 of parameter 99 on channel 0. If the devInfo or serial tag is not defined, the
        /// dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public static string[] Get099Param(Meter m, Protocol conn, string MeterID, bool transitional, int? ownAdr, int? devAdr)
        {
            string[] result = null;
            if (m is Galsanor4)
            {
                // m4
                var tags = new Dictionary<string, DataTag>();
                foreach (var n in new[] { "serial", "devInfo", "model" })
                {
                    var tag = m.Tags.Find("ОБЩ", n);
                    if (tag != null) 
                        tags.Add(n, new DataTag(tag));
                }
                new ReadWriteParameters().RefreshTags(conn, m, tags.Values.ToArray(), true, transitional, ownAdr, devAdr);
                result = new[] { tags["devInfo"].Value.ToString(), tags["serial"].Value.ToString() };
            }
            else
            {
                // m6
                string[] values, eus;
                ReadIdxTags6(conn as SPBusProtocol, 0, 99, 0, 2, out values, out eus, transitional, ownAdr, devAdr);
                result = values;
            }
            return result;
        }

        public static string[] Get008Param(Meter m, Protocol conn, string MeterID, bool transitional, int? ownAdr, int? devAdr)
        {
            string[] value, eu;
            // Reads parameter 8 of channel 0 through SPBus whatever the meter type, so the
            // connection must be an SPBusProtocol.
            ReadTags6(conn as SPBusProtocol, new[] { 0 }, new[] { 8 }, out value, out eu, transitional, ownAdr, devAdr);
            return value;
        }

        public static string[] Get026Param(Meter m, Protocol conn, string MeterID, bool transitional, int? ownAdr, int? devAdr)
        {
            string[] result = null;
            // m4 meters get null; only m6 meters read elements 0 and 1 of parameter 26.
            if (!(m is Galsanor4))
            {
                // m6
                string[] value, eu;
                ReadIdxTags6(conn as SPBusProtocol, 0, 26, 0, 2, out value, out eu, transitional, ownAdr, devAdr);
                result = value;
            }
            return result;
        }

        public static string GetDeviceInfo(Meter m, Protocol conn, string MeterID, bool transitional, int? ownAdr, int? devAdr)
        {
            string LINE = new string('-', 50);//-----------------------
            StringBuilder sb = new StringBuilder();
            // Any exception below throws away the partial report and returns only the exception
            // message, so callers always get a string.
            try
            {
                if (m is Galsanor4)
                {
                    // m4
                    var tags = new Dictionary<string, DataTag>();
                    foreach (var n in new[] { "serial", "devInfo", "model" })
                    {
                        var tag = m.Tags.Find("ОБЩ", n);
                        // Tags this meter does not define are left out of the dictionary, which is
                        // why each use below checks ContainsKey first.
                        if (tag != null)
                            tags.Add(n, new DataTag(tag));
                    }
                    new ReadWriteParameters().RefreshTags(conn, m, tags.Values.ToArray(), true, transitional, ownAdr, devAdr);
                    String info = m.Caption;
                    if (tags.ContainsKey("model"))
                        info += " мод. " + Convert.ToString(tags["model"].Value);
                    sb.AppendLine(info);

                    if (tags.ContainsKey("devInfo"))
                        sb.AppendLine(Convert.ToString(tags["devInfo"].Value));

                    sb.AppendLine(LINE);
                    if (tags.ContainsKey("serial"))
                        sb.AppendFormat("Заводской номер: {0:D05}\r\n", Convert.ToInt32(tags["serial"].Value));

                    sb.AppendFormat("ИД: {0}\r\n", MeterID);

                    //ГОСТ - (xx) ОБЩ 018(Б КСБД)
                    var checksumDef = (TagDef4M)m.Tags.Find("ОБЩ", "КСБД");
                    if (checksumDef != null)
                    {
                        var tag = new DataTag(checksumDef);
                        // canUseCache is false here, so for 4L meters the flash cache entry is
                        // invalidated before the checksum is read.
                        new ReadWriteParameters().RefreshTags(conn, m, new[] { tag }, false, transitional, ownAdr, devAdr);
                        uint sum;
                        int len;
                        if (tag.Value is byte[])
                        {
                            byte[] raw = (byte[])tag.Value;
                            len = raw.Length;
                            if (raw.Length == 2)
                                sum = BitConverter.ToUInt16(raw, 0);
                            else if (raw.Length == 4)
                                sum = BitConverter.ToUInt32(raw, 0);
                            else
                                throw new Exception("тип контрольной суммы не поддерживается");
                        }
                        else if (tag.Value is Int32 || tag.Value is UInt32)
                        {
                            // An Int32 is reinterpreted bit for bit, so -1 becomes 0xFFFFFFFF.
                            sum = tag.Value is Int32 ? unchecked((uint)(int)tag.Value) : (uint)tag.Value;
                            len = 4;
                        }
                        else
                            throw new System.Exception("тип контрольной суммы не поддерживается");
                        // The hex width is two digits per byte: a 2-byte sum of 0x1A prints as
                        // 001A, and a 4-byte one as 0000001A.
                        sb.AppendFormat("Контрольная сумма БД: {0}\r\n", sum.ToString("X" + (len * 2)));
                    }
                }
                else if (m is Galsanor6)
                {
                    // m6
                    string[] values099, eus099;
                    // Element 0 of parameter 99 prints as the first line and element 1 as the
                    // serial number.
                    ReadIdxTags6(conn as SPBusProtocol, 0, 99, 0, 2, out values099, out eus099, transitional, ownAdr, devAdr);
                    sb.AppendLine(values099[0] + "\r\n" + "Заводской номер: " + values099[1]);

                    sb.AppendLine(LINE);//-----------------------

                    // 008(Устр): Логика-м6 версия #003
                    string[] values008, eus008;
                    ReadTags6(conn as SPBusProtocol, new[] { 0 }, new[] { 8 }, out values008, out eus008, transitional, ownAdr, devAdr);
                    sb.AppendFormat("008(Устр): {0}\r\n", values008[0]);

                    // xx ОБЩ 054(вБД КСБД)
                    string[] value, eu;
                    // Reads one element, index 6, of parameter 54 on channel 0 as the checksum
                    // text.
                    ReadIdxTags6(conn as SPBusProtocol, 0, 54, 6, 1, out value, out eu, transitional, ownAdr, devAdr);
                    sb.AppendFormat("Контрольная сумма БД: {0}\r\n", value[0]);
                }
            }
            catch (Exception ex)
            {
                sb.Clear();
                sb.Append(ex.Message);
            }

            return sb.ToString();
        }

        private static void ReadTags6(SPBusProtocol spbus, int[] channels, int[] ords, out string[] values, out string[] eus, bool transitional, int? ownAdr, int? devAdr)
        {
            // Addresses are sent only in transitional mode; otherwise both go as null.
            spbus.readTags(transitional ? ownAdr : null, transitional ? devAdr : null, "", channels, ords, out values,out eus);
        }

        private static void ReadIdxTags6(SPBusProtocol spbus, int channel, int ord, int startIndex, int count, out string[] values, out string[] eus, bool transitional, int? ownAdr, int? devAdr)
        {
            spbus.readIndexTags(transitional ? ownAdr : null, transitional ? devAdr : null, "", channel, ord, startIndex, count, out values, out eus);
        }
    }
}
