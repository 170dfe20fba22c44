/*
 * Reads and writes meter parameters over the M4 or SPBus protocol, choosing the request format
 * from the meter type or the tag definition type. RefreshTags is the entry point for reads. It
 * picks a reader for the meter type, retries once on a communication error, and the readers store
 * value, flag or unit, and time stamp back into the DataTag objects passed in. Each device
 * exchange runs under a lock on the instance, so calls that share one instance run one at a time;
 * the nested locks are re-entrant.
 */
using Galsanor.Comms;
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;
using Galsanor.Meters;
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanor.Utils;

namespace Configurator.API
{
    public class ReadWriteParameters
    {
        /// <summary>
        /// Upper limit on tags per device request, used for 4M batches and for both kinds of SPBus
        /// batch.
        /// </summary>
        const int MAX_TAGS_AT_ONCE = 32;

        public string WriteTag(Meter m, Protocol protocol, DataTag vtag, string newValue, bool? setOperative, bool transitional, int? ownAdr, int? devAdr)
        {
            string errorMessage;
            lock (this)
            {
                if (vtag.def is DataTagDef6)
                {
                    var spbus = protocol as SPBusProtocol;
                    var tagDef = vtag.def as DataTagDef6;
                    errorMessage = spbus.writeTag(transitional ? ownAdr : null, transitional ? devAdr : null, vtag.Channel.No, tagDef.Ordinal, tagDef.Index, newValue, null, false);
                    // The device's reply text is mapped: replies starting with the
                    // write-protection or value phrases become short fixed messages, any other
                    // non-blank reply is quoted, and a blank reply means success.
                    if (errorMessage.ToLower().StartsWith("не вводится")) errorMessage = "защита от записи";
                    else if (errorMessage.ToLower().StartsWith("значение")) errorMessage = "недопустимое значение";
                    else if (errorMessage.Trim().Length > 0) errorMessage = "ответ прибора: \"" + errorMessage + "\"";
                }
                else if (vtag.def is TagDef4M)
                {
                    var m4bus = protocol as M4Protocol;
                    // Blank input writes a null value to a 4M meter, whereas the 4L branch below
                    // writes nothing at all for blank input.
                    object par = string.IsNullOrEmpty(newValue.Trim()) ? null : newValue;
                    var param = new TagWriteData { channel = vtag.Channel.No, ordinal = vtag.Ordinal, value = par, oper = setOperative };
                    // Outside transitional mode, 0xFF is sent as the device address; a null first
                    // result is treated as success.
                    byte?[] rv = m4bus.WriteParamsM4(m as Galsanor4M, transitional ? (byte?)devAdr : (byte)0xFF, new[] { param });
                    if (rv[0] != null)
                        errorMessage = ((ErrorCode)rv[0].Value).GetDescription();
                    else
                        errorMessage = "";
                }
                else if (vtag.def is TagDef4L) // Логика-4Л
                {
                    var m4bus           = protocol as M4Protocol;
                    int channel         = vtag.Channel.No;
                    int param_ordinal   = vtag.Ordinal;

                    object value        = string.IsNullOrEmpty(newValue.Trim()) ? null : newValue;
                    if (value == null) { errorMessage = ""; }
                    else
                    {
                        // Any failure here comes out as an exception rather than as an error
                        // message.
                        m4bus.WriteParameterL4(m as Galsanor4L, transitional ? (byte?)devAdr : (byte)0xFF, (byte)channel, param_ordinal, value.ToString(), setOperative);
                        errorMessage = "";
                    }
                }
                else
                {
                    throw new Exception("unsupported tag type");
                }
            }
            return errorMessage;
        }

        public void RefreshTag(Protocol connection, Meter m, DataTag vtag, bool canUseCache, bool transitional, int? ownAdr, int? devAdr)
        {
            RefreshTags(connection, m, new[] { vtag }, canUseCache, transitional, ownAdr, devAdr);
        }

        public void RefreshTags(Protocol connection, Meter m, DataTag[] vtags, bool canUseCache, bool transitional, int? ownAdr, int? devAdr)
        {
            // A null connection returns at once and leaves the tags unchanged, and so does a meter
            // of none of the three types.
            if (connection != null)
            {
                lock (this)
                {
                    // Two attempts: a communication exception on the first attempt is swallowed
                    // and the whole read is repeated, while on the second it becomes a
                    // connection-lost exception. Any other exception is at once replaced by a
                    // generic read-error exception, and the original is not kept as the inner
                    // exception.
                    for (int i = 0; i < 2; i++)
                    {
                        try
                        {
                            if (m is Galsanor4L)
                                updateTags4L(vtags, canUseCache, connection as M4Protocol, transitional, ownAdr, devAdr); //<---только чтение т.к. теги уже получены!
                            else if (m is Galsanor4M)
                                updateTags4M(vtags, connection as M4Protocol, m, transitional, ownAdr, devAdr);//<---только чтение т.к. теги уже получены!
                            else if (m is Galsanor6)
                                updateTags6(vtags, connection as SPBusProtocol, transitional, ownAdr, devAdr);
                            return;
                        }
                        catch (Exception ex)
                        {
                            if (!(ex is ECommException)) throw new Exception("Ошибка при чтении тегов");
                            if (i == 1) throw new Exception("Соединение было разорвано");
                        }
                    }
                }
            }
        }

        private void updateTags4L(DataTag[] vtags, bool canUseCache, M4Protocol m4bus, bool transitional, int? ownAdr, int? devAdr)
        {
            lock (this)
            {
                // When the cache may not be used, the 4L flash cache entries for these tags are
                // invalidated before they are read.
                if (!canUseCache) m4bus.InvalidateFlashCache4L(transitional ? (byte?)devAdr : (byte)0xFF, vtags);
                m4bus.UpdateTags(transitional ? (byte?)ownAdr : null, transitional ? (byte?)devAdr : (byte)0xFF, vtags);
            }
        }

        private void updateTags4M(DataTag[] vtags, M4Protocol m4bus, Meter m, bool transitional, int? ownAdr, int? devAdr)
        {
            List<int> channels = new List<int>();
            List<int> idxs = new List<int>();
            for (int i = 0; i < vtags.Length; i++)
            {
                DataTag tag = vtags[i];
                channels.Add(tag.Channel.No);
                idxs.Add(tag.Ordinal);

                // A batch is sent when it holds MAX_TAGS_AT_ONCE tags or when the last tag is
                // reached; an empty array sends nothing.
                if (idxs.Count == MAX_TAGS_AT_ONCE || i == vtags.Length - 1)
                {
                    object[] values = null;
                    bool[] oper = null;
                    lock (this)
                        values = m4bus.readTagsM4(m as Galsanor4M, transitional ? (byte?)devAdr : (byte)0xFF, channels.ToArray(), idxs.ToArray(), out oper);
                    for (int j = 0; j < idxs.Count; j++)
                    {
                        // Maps the batch position back to the input array: with 40 tags, the
                        // second batch is sent at i = 39 with 8 entries, so j = 0 lands on
                        // vtags[32].
                        DataTag paramTag = vtags[i + 1 - idxs.Count + j];
                        paramTag.Value = values[j];
                        paramTag.Oper = oper[j];
                        paramTag.TimeStamp = DateTime.Now;
                    }
                    channels.Clear(); idxs.Clear();
                }
            }
        }

        /// <summary>
        /// Expects tags of one channel and ordinal with consecutive, ascending indices, as
        /// updateTags6 builds them; the list is cleared afterwards so the caller can keep filling
        /// it.
        /// </summary>
        private void updIdxTags6(List<DataTag> iTags, SPBusProtocol spbus, bool transitional, int? ownAdr, int? devAdr)
        {
            DataTag firstIndexed = iTags[0];
            DataTag lastIndexed = iTags[iTags.Count - 1];
            lock (this)
            {
                string[] values, eus;
                spbus.readIndexTags(transitional ? ownAdr : null, transitional ? devAdr : null, "",
                    firstIndexed.Channel.No, firstIndexed.Ordinal, firstIndexed.Index.Value, lastIndexed.Index.Value - firstIndexed.Index.Value + 1, out values, out eus);
                for (int i = 0; i < iTags.Count; i++)
                {
                    iTags[i].Value = values[i];
                    iTags[i].EU = eus[i];
                    iTags[i].TimeStamp = DateTime.Now;
                }
            }
            iTags.Clear();
        }

        private void updStdTags6(List<DataTag> tags, SPBusProtocol spbus, bool transitional, int? ownAdr, int? devAdr)
        {
            int[] channels = new int[tags.Count];
            int[] ordinals = new int[tags.Count];
            for (int i = 0; i < tags.Count; i++)
            {
                channels[i] = tags[i].Channel.No;
                ordinals[i] = tags[i].Ordinal;
            }

            lock (this)
            {
                string[] values, eus;
                // All collected tags go in one readTags request, and the results are matched to
                // the tags by position.
                spbus.readTags(transitional ? ownAdr : null, transitional ? devAdr : null, "", channels, ordinals, out values, out eus);
                for (int i = 0; i < ordinals.Length; i++)
                {
                    tags[i].Value = values[i];
                    tags[i].EU = eus[i];
                    tags[i].TimeStamp = DateTime.Now;
                }
            }
            tags.Clear();
        }

        /// <summary>
        /// Splits the tags, in input order, into runs and reads each run in one request. Indexed
        /// tags stay in one run while the channel and ordinal are unchanged, each index is one more
        /// than the last, and the run is under the limit. Switching between indexed and plain tags
        /// sends the pending run, so indexed A[0], A[1], A[3] give two requests, [0..1] and [3].
        /// </summary>
        private void updateTags6(DataTag[] vtags, SPBusProtocol spbus, bool transitional, int? ownAdr, int? devAdr)
        {
            List<DataTag> dataTags = new List<DataTag>();
            List<DataTag> indxTags = new List<DataTag>();
            for (int i = 0; i < vtags.Length; i++)
            {
                DataTag tag = vtags[i];
                if (tag.Index.HasValue) // у переиндексированных тегов есть индекс, для параметрических тегов - нет
                {
                    if (dataTags.Count > 0) updStdTags6(dataTags, spbus,transitional, ownAdr, devAdr);
                    if (indxTags.Count == 0) indxTags.Add(tag);
                    else if (tag.Ordinal == indxTags[0].Ordinal && tag.Channel.No == indxTags[0].Channel.No && tag.Index.Value == indxTags[indxTags.Count - 1].Index.Value + 1
                        && indxTags.Count < MAX_TAGS_AT_ONCE)
                    {
                        indxTags.Add(tag);
                    }
                    else
                    {
                        updIdxTags6(indxTags, spbus, transitional, ownAdr, devAdr);
                        indxTags.Add(tag);
                    }
                }
                else // параметрические теги
                {
                    if (indxTags.Count > 0) updIdxTags6(indxTags, spbus, transitional, ownAdr, devAdr);
                    // Sending the batch before adding the tag keeps a plain batch at
                    // MAX_TAGS_AT_ONCE tags or fewer.
                    if (dataTags.Count >= MAX_TAGS_AT_ONCE) updStdTags6(dataTags, spbus,transitional, ownAdr, devAdr);
                    dataTags.Add(tag);
                }

                // After the last tag, any run still pending is read.
                if (i == vtags.Length - 1)
                {
                    if (indxTags.Count > 0) updIdxTags6(indxTags, spbus, transitional, ownAdr, devAdr);
                    if (dataTags.Count > 0) updStdTags6(dataTags, spbus, transitional, ownAdr, devAdr);
                }
            }
            return;
        }
    }
}
