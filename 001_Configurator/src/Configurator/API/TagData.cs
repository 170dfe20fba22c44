/*
 * Groups one tag with its value string, operator flag and unit.
 */
using Galsanor.Meters;

namespace Configurator.API
{
    class TagData
    {
        public Tag tag { get; set; }
        public string value { get; set; }
        public bool oper { get; set; }
        public string eu { get; set; }
    }
}
