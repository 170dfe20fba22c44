/*
 * Builds a meter's tags as one Tag array per channel. Channel definitions are first expanded into
 * numbered channels, and Galsanor6 definitions are put in a fixed prefix order before this. Each
 * channel then gets a tag for every Parameter-kind definition that shares its prefix. Indexed
 * Galsanor6 definitions of one ordinal are grouped into a single DataTag6Container. TagsCount and
 * ConvertTagsToDataTagArray flatten the per-channel arrays again, expanding each container into
 * its element tags.
 */
using Galsanor.Meters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Configurator.API
{
    static class TagListFiller
    {
        /// <summary>
        /// Comparison for List.Sort that orders Galsanor6 channel definitions by prefix in the fixed
        /// sequence below; a prefix not in the list gets IndexOf -1 and so sorts before "0".
        /// </summary>
        private static int channel6sorter(ChannelDef a, ChannelDef b)
        {
            string[] order = new[] { "0", "т", "п", "г", "к", "р" };
            int orderA = Array.IndexOf(order, a.Prefix.ToLower());
            int orderB = Array.IndexOf(order, b.Prefix.ToLower());

            return orderA - orderB;
        }

        /// <summary>
        /// Each definition yields Count channels numbered from Start, e.g. Start 1 and Count 3 give
        /// channels 1, 2 and 3, in definition order.
        /// </summary>
        private static Channel[] GetChannels(this Meter meter)
        {
            var channelDefs = meter.Channels.ToList();
            if (meter is Galsanor6)
                channelDefs.Sort(channel6sorter);

            var channels = new List<Channel>();
            foreach (var c in channelDefs)
                for (var i = c.Start; i < (c.Start + c.Count); i++)
                    channels.Add(new Channel(c, i));
            return channels.ToArray();
        }

        /// <summary>
        /// Only definitions whose Kind is in this array produce tags; any other kind is skipped.
        /// </summary>
        private static TagKind[] tagKinds = new[] { TagKind.Parameter };
        private static Tag[] FillTagList(this Meter meter, Channel channel)
        {
            List<Tag> tags = new List<Tag>();
            DataTag6Container dataTag6 = null;

            // Definitions are matched to the channel by prefix only, so every channel of one
            // definition gets the same tag set, differing only in channel number.
            var tagDefs = meter.Tags.All.Where(x => x.ChannelDef.Prefix == channel.def.Prefix).ToArray();
            var containers = meter.Containers.All.Where(x => x.ChannelDef.Prefix == channel.def.Prefix).ToArray();
            foreach (var tagDef in tagDefs)
            {
                if (tagKinds.Contains(tagDef.Kind))
                {
                    var no = channel.No;

                    // The TagDef4L and TagDef4M branches do the same work: copy Units into EU and
                    // start the timestamp at DateTime.MinValue.
                    if (tagDef is TagDef4L)
                    {
                        var tagDef4 = (TagDef4L)tagDef;
                        var tag = new DataTag(tagDef, no)
                        {
                            EU = tagDef4.Units,
                            TimeStamp = DateTime.MinValue
                        };
                        tags.Add(tag);
                    }
                    else if (tagDef is TagDef4M)
                    {
                        var tagDef4 = (TagDef4M)tagDef;
                        var tag = new DataTag(tagDef, no)
                        {
                            EU = tagDef4.Units,
                            TimeStamp = DateTime.MinValue
                        };
                        tags.Add(tag);
                    }
                    else if (tagDef is DataTagDef6)
                    {
                        var tagDef6 = (DataTagDef6)tagDef;
                        // A null Index gives a standalone tag. Index 0 creates the container. Any
                        // other Index is skipped here, as it enters through leafDefs.
                        if (tagDef6.Index != null)
                        {
                            if (tagDef6.Index == 0)
                            {
                                // Single throws if the prefix has no container with this ordinal,
                                // or more than one.
                                var container = containers.Single(x => x.Ordinal == tagDef6.Ordinal);
                                // leafDefs includes the Index 0 definition itself and is not
                                // filtered by Kind; Cast throws if a definition with this ordinal
                                // is not a DataTagDef6.
                                var leafDefs = tagDefs.Where(x => x.Ordinal == tagDef6.Ordinal).Cast<DataTagDef6>().OrderBy(x => x.Index).ToArray();
                                dataTag6 = new DataTag6Container(container, channel.No, leafDefs);
                                tags.Add(dataTag6);
                            }
                        }
                        else
                        {
                            var tag = new DataTag(tagDef, no);
                            tag.TimeStamp = DateTime.MinValue;
                            tags.Add(tag);
                        }
                    }
                }
            }
            return tags.ToArray();
        }
         
        /// <summary>
        /// Lazy: each enumeration rebuilds the channels and creates new tag objects, so two
        /// enumerations give distinct tag instances.
        /// </summary>
        public static IEnumerable<Tag[]> GetTagsIEnum(this Meter m)
        {
            var channels = m.GetChannels();
            foreach(var c in channels)
                yield return m.FillTagList(c);
        }

        /// <summary>
        /// Counts tags with each container expanded into its elements; when countContainers is true
        /// each container also counts one extra row for itself, e.g. a container of 4 elements counts 5.
        /// </summary>
        public static int TagsCount(this Tag[][] tags, bool countContainers)
        {
            int n = 0;
            foreach(var tag in tags)            
                foreach (var t in tag)
                {
                    if (t is DataTag6Container)
                    {
                        var t6 = t as DataTag6Container;
                        foreach (var dt in t6.tags)
                        {
                            n++;
                        }
                        if (countContainers)
                            n++;
                    }
                    else
                        n++;
                }                
                    
            return n;
        }

        /// <summary>
        /// Container elements are yielded in place of their container, so the flat count equals
        /// TagsCount with countContainers false; a Tag that is neither a container nor a DataTag
        /// yields null.
        /// </summary>
        private static IEnumerable<DataTag> GetTagsIEnumForTags(this IEnumerable<Tag[]> tags)
        {
            foreach (var tag in tags)
                foreach (var t in tag)
                    if(t is DataTag6Container)
                    {
                        var t6 = t as DataTag6Container;
                        foreach (var dt in t6.tags)
                            yield return dt;
                    }
                    else 
                        yield return t as DataTag;
        }

        public static DataTag[] ConvertTagsToDataTagArray(this IEnumerable<Tag[]> tags)
        {
            return tags.GetTagsIEnumForTags().ToArray();
        }
        
    }
}
