/*
 * Presents a container definition as a tag definition, reusing its channel, ordinal, name,
 * description and element type.
 */
using Galsanor.Meters;

namespace Galsanor.Meters
{
    /// <summary>
    /// Контейнер, от которого порождена DataTag
    /// </summary>
    internal class PseudoTagDef6ForContainers : TagDef
    {
        public PseudoTagDef6ForContainers(ContainerDef cd) : base(cd.ChannelDef, cd.Ordinal, cd.Name,
            default(StdVar), cd.Description, cd.ElementType, "", null)
        { }

        /// <summary>
        /// Every container pseudo-definition reports the same key.
        /// </summary>
        public override string Key => "-";
    }
}
