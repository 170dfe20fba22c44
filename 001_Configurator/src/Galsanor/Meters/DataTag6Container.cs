using Galsanor;

namespace Galsanor.Meters
{
    [System.Diagnostics.DebuggerDisplay("{ToString()}")]
    public class DataTag6Container: Tag
    {
        /// <summary>
        /// Общий контейнер
        /// </summary>
        public ContainerDef def { get; private set; }
        /// <summary>
        /// Номер канала (для генерации имени тэга)
        /// </summary>
        public int chNo { get; private set; }

        /// <summary>
        /// Перечень параметров, образующих этот контейнер
        /// </summary>
        public readonly DataTag[] tags;

        /// <param name="cdef">Общий контейнер</param>
        /// <param name="channelNo">Номер канала (для генерации имени тэга)</param>
        /// <param name="leafs">Перечень параметров, образующих этот контейнер</param>
        public DataTag6Container(ContainerDef cdef, int channelNo, DataTagDef6[] leafs) : base(new PseudoTagDef6ForContainers(cdef), channelNo)
        {
            // The container and channel number are kept on their own so that Address and ToString
            // can be built from the container's ordinal and channel prefix.
            def = cdef;
            chNo = channelNo;

            // One DataTag is created per leaf definition, in the same order, all bound to the same
            // channel number; an empty leafs array gives an empty tags array.
            tags = new DataTag[leafs.Length];
            for (int i = 0; i < leafs.Length; i++)
            {
                tags[i] = new DataTag(leafs[i], channelNo, null); 
            }
        }

        /// <summary>
        /// The address is the container ordinal padded to three digits, so ordinal 7 becomes "007".
        /// </summary>
        public override string Address => def.Ordinal.ToString("000");


        /// <summary>
        /// This gives prefix, three-digit ordinal and description, for example "T.012
        /// (description)" for ordinal 12 on a channel with prefix "T".
        /// </summary>
        public override string ToString() => $"{def.ChannelDef.Prefix}.{def.Ordinal:D3} ({def.Description})";
    }
}
