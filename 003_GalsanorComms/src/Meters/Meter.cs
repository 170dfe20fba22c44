using System;
using System.Collections.Generic;
using System.Linq;

namespace Galsanor.Meters {
	/// <summary>
	/// What a tag is: a setting of the meter, a current (process) value or an archive.
	/// </summary>
	public enum TagKind { Parameter, Current, Archive }

	/// <summary>
	/// The standard quantity a tag measures, where it is one.
	/// </summary>
	public enum StdVar { none, T, P, V, Q, M }

	public class ChannelDef {
		public readonly string Prefix, Description, Kind;
		public readonly int Start, Count;

		public ChannelDef(string prefix, int start, int count, string description, string kind) {
			Prefix = prefix;
			Start = start;
			Count = count;
			Description = description;
			Kind = kind;
		}
	}

	/// <summary>
	/// One numbered instance of a channel definition, e.g. the second pipe "ТР2".
	/// </summary>
	public class Channel {
		public readonly ChannelDef def;
		public readonly int No;

		public Channel(ChannelDef def, int no) {
			this.def = def;
			No = no;
		}

		public string Name { get { return def.Count == 1 ? def.Prefix : def.Prefix + No; } }

		public string Kind { get { return def.Kind; } }
	}

	public class TagDef {
		public ChannelDef ChannelDef { get; }
		public int Ordinal { get; }
		public string Name { get; }
		public StdVar StdVar { get; }
		public string Description { get; }
		public Type ElementType { get; }
		public string Units { get; }
		public string Range { get; }
		public TagKind Kind { get; protected set; }

		protected TagDef(ChannelDef channelDef, int ordinal, string name, StdVar stdVar, string description, Type elementType, string units, string range) {
			ChannelDef = channelDef;
			Ordinal = ordinal;
			Name = name;
			StdVar = stdVar;
			Description = description;
			ElementType = elementType;
			Units = units;
			Range = range;
		}

		/// <summary>
		/// The key the tag is found by within its channel.
		/// </summary>
		public virtual string Key => Name;
	}

	public abstract class TagDef4 : TagDef {
		protected TagDef4(ChannelDef channelDef, int ordinal, string name, StdVar stdVar, string description, Type elementType, string units, TagKind kind)
			: base(channelDef, ordinal, name, stdVar, description, elementType, units, null) {
			Kind = kind;
		}
	}

	/// <summary>
	/// A tag of an older M4 meter, kept in its memory: settings as 16 bytes of text in flash, current
	/// values as a float in RAM. Each channel has its own block of the memory.
	/// </summary>
	public class TagDef4L : TagDef4 {
		public const int TEXT_SLOT = 16, FLASH_CHANNEL_BLOCK = 0x100, RAM_CHANNEL_BLOCK = 0x40;
		readonly int address;

		public TagDef4L(ChannelDef channelDef, int ordinal, string name, string description, string units, TagKind kind, int address, StdVar stdVar = StdVar.none)
			: base(channelDef, ordinal, name, stdVar, description, kind == TagKind.Parameter ? typeof(string) : typeof(float), units, kind) {
			this.address = address;
		}

		public int MemoryAddress(int channelNo) {
			return address + (channelNo - ChannelDef.Start) * (Kind == TagKind.Parameter ? FLASH_CHANNEL_BLOCK : RAM_CHANNEL_BLOCK);
		}
	}

	/// <summary>
	/// A tagged parameter of an M4 meter, read and written by channel and number.
	/// </summary>
	public class TagDef4M : TagDef4 {
		public TagDef4M(ChannelDef channelDef, int ordinal, string name, string description, Type elementType, string units, TagKind kind, StdVar stdVar = StdVar.none)
			: base(channelDef, ordinal, name, stdVar, description, elementType, units, kind) { }
	}

	/// <summary>
	/// A tag of an SPBus meter; an indexed one is one element of a group (a container).
	/// </summary>
	public class DataTagDef6 : TagDef {
		public int? Index { get; }

		public DataTagDef6(ChannelDef channelDef, int ordinal, string name, string description, string units, TagKind kind, int? index = null, StdVar stdVar = StdVar.none)
			: base(channelDef, ordinal, name, stdVar, description, typeof(string), units, null) {
			Index = index;
			Kind = kind;
		}

		public override string Key => Ordinal.ToString("000") + (Index == null ? "" : "[" + Index + "]");
	}

	public class ContainerDef {
		public readonly ChannelDef ChannelDef;
		public readonly int Ordinal;
		public readonly string Name, Description;
		public readonly Type ElementType = typeof(string);

		public ContainerDef(ChannelDef channelDef, int ordinal, string name, string description) {
			ChannelDef = channelDef;
			Ordinal = ordinal;
			Name = name;
			Description = description;
		}
	}

	public class TagDefs {
		readonly List<TagDef> defs;

		public TagDefs(IEnumerable<TagDef> defs) { this.defs = defs.ToList(); }

		public IEnumerable<TagDef> All => defs;

		/// <summary>
		/// The tag of the channel with this prefix and key, or null.
		/// </summary>
		public TagDef Find(string channelPrefix, string key) {
			return defs.FirstOrDefault(d => d.ChannelDef.Prefix == channelPrefix && d.Key == key);
		}
	}

	public class ContainerDefs {
		readonly List<ContainerDef> defs;

		public ContainerDefs(IEnumerable<ContainerDef> defs) { this.defs = defs.ToList(); }

		public IEnumerable<ContainerDef> All => defs;
	}

	/// <summary>
	/// A meter model: its channels, its tags and its groups of tags. Concrete models are named "T" and
	/// the model name with its letters in Latin (Т→T, Е→E, П→P, Г→G, С→S) and '-' as '_'.
	/// </summary>
	public abstract class Meter {
		public abstract string Caption { get; }
		public IEnumerable<ChannelDef> Channels { get; }
		public TagDefs Tags { get; }
		public ContainerDefs Containers { get; }

		protected Meter(ChannelDef[] channels, TagDef[] tags, ContainerDef[] containers = null) {
			Channels = channels;
			Tags = new TagDefs(tags);
			Containers = new ContainerDefs(containers ?? new ContainerDef[0]);
		}

		/// <summary>
		/// All meter models this library knows.
		/// </summary>
		public static IEnumerable<Meter> All() {
			return typeof(Meter).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Meter)) && !t.IsAbstract)
				.Select(t => (Meter) Activator.CreateInstance(t));
		}

		public static Meter FromTypeString(string typeName) {
			var t = typeof(Meter).Assembly.GetTypes().FirstOrDefault(x => x.Name == typeName && x.IsSubclassOf(typeof(Meter)) && !x.IsAbstract);
			if (t == null) throw new ArgumentException("неизвестный тип прибора: " + typeName);
			return (Meter) Activator.CreateInstance(t);
		}

		/// <summary>
		/// The model name as the meter reports it, in the form of a type name.
		/// </summary>
		public static string TypeStringOf(string model) {
			return "T" + model.Replace("С", "S").Replace("П", "P").Replace("Т", "T").Replace("Г", "G").Replace("Е", "E").Replace("-", "_");
		}

	}

	public class Tag {
		public TagDef def { get; }
		public Channel Channel { get; }

		public Tag(TagDef def, int channelNo) {
			this.def = def;
			Channel = new Channel(def.ChannelDef, channelNo);
		}

		public int Ordinal => def.Ordinal;
		public string Name => def.Name;

		/// <summary>
		/// The three-digit number, after the channel name unless the channel is "0", with the index
		/// of an element in brackets: "054", "т1030", "099[1]".
		/// </summary>
		public virtual string Address {
			get {
				var index = (def as DataTagDef6)?.Index;
				return (def is DataTagDef6 && Channel.Name != "0" ? Channel.Name : "") + Ordinal.ToString("000") + (index == null ? "" : "[" + index + "]");
			}
		}

	}

	public class DataTag : Tag {
		public DataTag(TagDef def) : this(def, def.ChannelDef.Start, null) { }

		public DataTag(TagDef def, int channelNo) : this(def, channelNo, null) { }

		public DataTag(TagDef def, int channelNo, object value) : base(def, channelNo) {
			Value = value;
			EU = def.Units;
		}

		public object Value { get; set; }
		public bool Oper { get; set; }
		public string EU { get; set; }
		public DateTime TimeStamp { get; set; }
		public string Description => def.Description;
		public int? Index => (def as DataTagDef6)?.Index;
	}
}
