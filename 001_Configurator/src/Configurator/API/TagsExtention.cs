using Galsanor.Meters;
using System.Collections.Generic;

namespace Configurator.API
{
    public static class TagsExtention
    {
        /// <summary>
        /// Produces one table row per tag; for Galsanor4 meters every tag is mapped straight to
        /// DataRow4 without container expansion.
        /// </summary>
        public static IEnumerable<DataRow> GetEnumRows(this IEnumerable<Tag[]> tags, Meter m)
        {
            foreach(var tag in tags)
            {
                foreach (var t in tag)
                {
                    if (m is Galsanor4)
                    {
                        // A tag that is not a DataTag reaches DataRow4 as null.
                        yield return new DataRow4(m, t as DataTag);
                    }
                    else if (t is DataTag6Container)
                    {
                        // Galsanor6 containers give one row per element and no row for the container
                        // itself, unlike TagsCount with countContainers set.
                        var t6 = t as DataTag6Container;
                        foreach(var tt6 in t6.tags)
                            yield return new DataRow6(m, tt6);
                    }
                    else
                    {
                        yield return new DataRow6(m, t as DataTag);
                    }
                }
            }
        }
    }
}
