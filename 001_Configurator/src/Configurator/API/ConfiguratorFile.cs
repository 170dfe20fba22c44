	/*
	 * Saves a meter's per-tag values, operation flags and units to an XML TagList file and reads
	 * them back. It also pulls the meter type, id and serial number from the file's root element.
	 * SaveXmlDoc zips the parallel tag arrays, then groups them by channel and by ordinal, and
	 * writes Channel elements holding Tag or TagGroup children built by CreateFileElement.
	 * ReadXmlDoc walks the same layout and maps each element back to a position in the caller's
	 * tag array. It matches by channel number, prefix and ordinal, and inside a TagGroup also by
	 * Index.
	 */
	using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;


using Galsanor.Meters;
using Galsanor;

namespace Configurator.API
{
		internal class ConfiguratorFile
		{
			/// <summary>
			/// Reads the root TagList's TargetDevice attribute and passes it to
			/// Meter.FromTypeString, so it undoes what SaveXmlDoc writes there. Any failure,
			/// including a missing element or attribute, becomes one generic exception.
			/// </summary>
			public Meter GetMeterFromFile(String name)
			{
				try
				{
					return Meter.FromTypeString(XDocument.Load(name).Element("TagList").Attribute("TargetDevice").Value);
				}
				catch
				{
					throw new Exception("Ошибка при обработке файла!");
				}
			}

			/// <summary>
			/// A missing Id or SerialNumber attribute yields an empty string, not an error. A load
			/// failure or a missing TagList root throws the generic exception, at the load or at
			/// the Id lookup, before the serial lookup runs.
			/// </summary>
			public (string id, string serial) GetIdAndSerialFromFile(string name)
		{
				string id = null;
				string serial = null;
				XDocument doc = null;
				try {
					doc = XDocument.Load(name);
			} catch {
				throw new Exception("Ошибка при обработке файла!");
			}

			try {
					var attribute = doc.Element("TagList").Attribute("Id");
					id = attribute == null ? "" : attribute.Value;
			} catch {
				throw new Exception("Ошибка при обработке файла!");
			}
			
				var serialAttribute = doc.Element("TagList").Attribute("SerialNumber"); 
				serial = serialAttribute == null ? "" : serialAttribute.Value;

			

			return (id, serial);
		}

			/// <summary>
			/// Ordinal is written when either flag is set. Index is added only for DataTagDef6
			/// definitions whose Index is non-null, and ReadXmlDoc needs it to tell TagGroup
			/// members apart.
			/// </summary>
			private XElement CreateFileElement(Tag tag, string value, bool oper, string eu, bool hasUniqueOrdinal, bool isX4)
			{
				var atlist = new List<XAttribute>();
				if (hasUniqueOrdinal | isX4)
				{
					atlist.Add(new XAttribute("Ordinal", tag.Ordinal));
				}

				if (tag.def is DataTagDef6)
				{
					if ((tag.def as DataTagDef6).Index != null)
					{
						atlist.Add(new XAttribute("Index", (tag.def as DataTagDef6).Index));
					}
				}
				atlist.Add(new XAttribute("Name", tag.Name ?? ""));
				atlist.Add(new XAttribute("Id", tag.Address));
				atlist.Add(new XAttribute("Value", value));

				if (isX4)
				{
					// Oper is written only for Galsanor4 meters and only when true; ReadXmlDoc
					// treats a missing attribute as false.
					if (oper)
					{
						atlist.Add(new XAttribute("Oper", oper));
					}
				}
				atlist.Add(new XAttribute("Eu", eu ?? ""));
				return new XElement("Tag", atlist);
			}
			/// <summary>
			/// Returns false without writing anything when the four parallel arrays differ in
			/// length. Otherwise it saves the file and returns true.
			/// </summary>
			public bool SaveXmlDoc(Meter m, Tag[] tags, string[] values, bool[] opers, string[] eus, String name, String description, String serialNumber, String Id)
			{
				// Flattens TagListFiller's nested tag sequences for this meter down to the
				// DataTag6Container entries, which supply each TagGroup's Name.
				IEnumerable<Tag> containers = TagListFiller.GetTagsIEnum(m).ToArray()
				.Select(x => x.Where(a => a is DataTag6Container))
				.SelectMany(x => x);

				if (tags.Length != values.Length || tags.Length != opers.Length || tags.Length != eus.Length)
				{
					return false;
				}

				var xDoc = new XDocument();
				var listAttribute = new List<XAttribute>();
				// Stores the meter's runtime type name, which GetMeterFromFile later turns back
				// into a Meter.
				listAttribute.Add(new XAttribute("TargetDevice", m.GetType().Name));
				listAttribute.Add(new XAttribute("Id", Id ?? ""));
				listAttribute.Add(new XAttribute("SerialNumber", serialNumber ?? ""));

				var TagListEl = new XElement("TagList", listAttribute.ToArray());

				// Pairs tags, values, opers and eus by array position and groups them by channel
				// name. Channel attributes come from each group's first tag, so every tag in the
				// group is written under that tag's channel number and prefix.
				foreach (var ChannelGroup in (tags
					.Select((a, i) => new TagData
					{
						tag = tags[i],
						value = values[i],
						oper = opers[i],
						eu = eus[i]
					}).ToArray())
					.GroupBy(x => x.tag.Channel.Name).ToArray())
				{
					var el = new XElement("Channel");
					var ch = ChannelGroup.First().tag.Channel;
					el.Add(new XAttribute("No", ch.No));
					el.Add(new XAttribute("Name", ch.Name));
					el.Add(new XAttribute("Kind", ch.Kind));
					el.Add(new XAttribute("Prefix", ch.def.Prefix));
					el.Add(new XAttribute("Description", ch.def.Description));

					// A single tag per ordinal becomes a plain Tag element. Several tags with one
					// ordinal become a TagGroup whose children carry no Ordinal but rely on Index,
					// unless the meter is Galsanor4.
					foreach (var dataTagGroup in ChannelGroup.GroupBy(x => x.tag.Ordinal))
					{
						// Single tags pass hasUniqueOrdinal as true, so their Ordinal is always
						// written, and ReadXmlDoc parses it for every plain Tag element.
						if (dataTagGroup.Count() == 1)
						{
							var single = dataTagGroup.First();
							el.Add(CreateFileElement(single.tag, single.value ?? "", single.oper, single.eu, true, m is Galsanor4));
						}
						else
						{
							// Throws if no container has this ordinal.
							var tag = containers.First(x => x.Ordinal == dataTagGroup.Key);
							XElement dataTagGroupEl = new XElement("TagGroup");
							dataTagGroupEl.Add(new XAttribute("Ordinal", dataTagGroup.Key));
							dataTagGroupEl.Add(new XAttribute("Name", tag.def.Name ?? ""));

							foreach (var x in dataTagGroup)
							{
								dataTagGroupEl.Add(CreateFileElement(x.tag, x.value ?? "", x.oper, x.eu ?? "", false, m is Galsanor4));
							}

							el.Add(dataTagGroupEl);
						}
					}

					TagListEl.Add(el);
				}

				xDoc.Add(TagListEl);

				xDoc.Save(name);

				return true;

			}
			/// <summary>
			/// Returns arrays aligned with tags that default to empty strings and false. Tags
			/// absent from the file keep those defaults, while a file element with no matching tag
			/// makes First throw.
			/// </summary>
			public (string[] values, bool[] oper, string[] eus) ReadXmlDoc(Galsanor.Meters.Tag[] tags, String name)
			{
				var meter = GetMeterFromFile(name);
				var xDoc = XDocument.Load(name);
				string[] values;
				bool[] oper;
				string[] eus;
				values = (new string[tags.Length]).Select(x => "").ToArray();
				oper = (new bool[tags.Length]).Select(x => false).ToArray();
				eus = (new string[tags.Length]).Select(x => "").ToArray();

				foreach (var channel in xDoc.Element("TagList").Elements("Channel"))
				{
					foreach (var commonTag in channel.Elements("Tag"))
					{
						var curChNo = int.Parse(channel.Attribute("No").Value);
						var curPrefix = channel.Attribute("Prefix").Value;
						var curOrdinal = int.Parse(commonTag.Attribute("Ordinal").Value);
						

						// Takes the first tag position with the same channel number, prefix and
						// ordinal. For example, No=1, Prefix=A, Ordinal=3 picks the lowest index
						// whose tag is on channel 1 with prefix A and ordinal 3.
						var index =
							(tags.Select((x, i) => (x, i))
							.Where(a => a.x.Channel.No == curChNo
							&& a.x.Ordinal == curOrdinal
							&& a.x.Channel.def.Prefix == curPrefix).Select(a => a.i)).First();


						values[index] = commonTag.Attribute("Value").Value;

						try
						{
							eus[index] = commonTag.Attribute("Eu") == null ? "" : commonTag.Attribute("Eu").Value;
						}
						catch (NullReferenceException e)
						{
							eus[index] = "";
						}
						catch
						{
							eus[index] = "";
						}
						
						// Oper is read only when the first tag is a Galsanor4 definition, so tags
						// must be non-empty here.
						if (tags.First().def is TagDef4)
						{
							try
							{
								oper[index] = commonTag.Attribute("Oper") != null && bool.Parse(commonTag.Attribute("Oper").Value);
							}
							catch (NullReferenceException e)
							{
								oper[index] = false;
							}
							catch
							{
								oper[index] = false;
							}
						}
						
					}

					foreach (var dataTagCont in channel.Elements("TagGroup"))
					{
						var curChNo = int.Parse(channel.Attribute("No").Value);
						var curPrefix = channel.Attribute("Prefix").Value;
						var curOrdinal = int.Parse(dataTagCont.Attribute("Ordinal").Value);

						foreach (var dataTag in dataTagCont.Elements("Tag"))
						{
							var curIndex = int.Parse(dataTag.Attribute("Index").Value);
							// Members of a TagGroup share one ordinal, so the Index attribute
							// written by CreateFileElement picks out which tag in the array each
							// child belongs to.
							var index =
							(tags.Select((x, i) => (x, i))
							.Where(a => a.x.Channel.No == curChNo
							&& a.x.Ordinal == curOrdinal
							&& a.x.Channel.def.Prefix == curPrefix
							&& (a.x.def as DataTagDef6).Index == curIndex).Select(a => a.i)).First();


							values[index] = dataTag.Attribute("Value").Value;

							try
							{
								eus[index] = dataTag.Attribute("Eu") == null ? "" : dataTag.Attribute("Eu").Value;
							}
							catch (NullReferenceException e)
							{
								eus[index] = "" ;
							}
							catch
							{
								eus[index] = "";
							}

							if (tags.First().def is TagDef4)
							{
								try
								{
									oper[index] = dataTag.Attribute("Oper") != null && bool.Parse(dataTag.Attribute("Oper").Value);
								}
								catch (NullReferenceException e)
								{
									oper[index] = false;
								}
								catch
								{
									oper[index] = false;
								}
							}
							
						}
					}
				}

				values = values.Select(x => !String.IsNullOrEmpty(x) ? x : "").ToArray();
				return (values, oper, eus);
			}
		}
	}
