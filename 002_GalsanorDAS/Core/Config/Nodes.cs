/*
 * Builds the configuration tree of buses, meters, channels and tags that the data server exposes.
 * Each node type decides in CreateCopy where a copy may go: a bus only under the configuration
 * root, a meter only under a bus that carries its model, a channel only under a meter of that
 * model and with a free number, a tag only once under its own channel; any other place gets null.
 * Each type adds its own settings as XML attributes in ToXml and reads them back in FromXml, while
 * the model, channel or tag definition comes in only through the constructor. Property setters
 * store the value and then call changed().
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Galsanor.Core;
using Galsanor.Meters;

namespace Galsanor.Config
{
    /// <summary>
    /// How a bus reaches its meters; the names are the tree's icon keys.
    /// </summary>
    public enum BusConnectionType { modem, radius }

    /// <summary>
    /// A bus: its meters share one line, a modem call or a bus of the remote bus server.
    /// </summary>
    public abstract class CBus : CNode
    {
        BusConnectionType connectionType;
        string modemName = "", phoneNumber = "", radiusHost = "localhost", radiusUser = "", radiusPassword = "", radiusAdapter = "";
        int radiusPort = 8740, radiusLine = 1, readTimeout = 3000;

        protected CBus(string name) : base(name, true) { }

        public override NodeType NodeType => NodeType.Bus;
        public override string BitmapName => "bus";

        [Category("Связь"), DisplayName("Тип связи")]
        public BusConnectionType ConnectionType { get { return connectionType; } set { connectionType = value; changed(); } }
        [Category("Связь"), DisplayName("Таймаут ответа, мс")]
        public int ReadTimeout { get { return readTimeout; } set { readTimeout = value; changed(); } }
        [Category("Модем"), DisplayName("Имя модема")]
        public string ModemName { get { return modemName; } set { modemName = value; changed(); } }
        [Category("Модем"), DisplayName("Номер телефона")]
        public string PhoneNumber { get { return phoneNumber; } set { phoneNumber = value; changed(); } }
        [Category("Сервер шин"), DisplayName("Адрес сервера")]
        public string RadiusHost { get { return radiusHost; } set { radiusHost = value; changed(); } }
        [Category("Сервер шин"), DisplayName("Порт сервера")]
        public int RadiusPort { get { return radiusPort; } set { radiusPort = value; changed(); } }
        [Category("Сервер шин"), DisplayName("Пользователь")]
        public string RadiusUser { get { return radiusUser; } set { radiusUser = value; changed(); } }
        [Category("Сервер шин"), DisplayName("Пароль"), PasswordPropertyText(true)]
        public string RadiusPassword { get { return radiusPassword; } set { radiusPassword = value; changed(); } }
        [Category("Сервер шин"), DisplayName("Адаптер")]
        public string RadiusAdapter { get { return radiusAdapter; } set { radiusAdapter = value; changed(); } }
        [Category("Сервер шин"), DisplayName("Линия адаптера")]
        public int RadiusLine { get { return radiusLine; } set { radiusLine = value; changed(); } }

        /// <summary>
        /// Whether a meter of this model can be on this bus.
        /// </summary>
        public abstract bool Carries(Meter m);

        /// <summary>
        /// Shared by the subclasses' CreateCopy: fills the given new bus with this bus's link
        /// settings and hangs it under newParent, or returns null, leaving the copy unused, when
        /// the parent is not a CConfig. Subclass fields such as CBus6's OwnAddress are copied by
        /// the caller.
        /// </summary>
        protected CNode copyTo(CBus copy, CNode newParent)
        {
            if (!(newParent is CConfig)) return null;
            copy.connectionType = connectionType;
            copy.readTimeout = readTimeout;
            copy.modemName = modemName;
            copy.phoneNumber = phoneNumber;
            copy.radiusHost = radiusHost;
            copy.radiusPort = radiusPort;
            copy.radiusUser = radiusUser;
            copy.radiusPassword = radiusPassword;
            copy.radiusAdapter = radiusAdapter;
            copy.radiusLine = radiusLine;
            copy.Parent = newParent;
            return copy;
        }

        internal override XElement ToXml()
        {
            var e = base.ToXml();
            e.Add(new XAttribute("ConnectionType", connectionType), new XAttribute("ReadTimeout", readTimeout),
                new XAttribute("ModemName", modemName), new XAttribute("PhoneNumber", phoneNumber),
                new XAttribute("RadiusHost", radiusHost), new XAttribute("RadiusPort", radiusPort), new XAttribute("RadiusUser", radiusUser),
                new XAttribute("RadiusPassword", radiusPassword), new XAttribute("RadiusAdapter", radiusAdapter), new XAttribute("RadiusLine", radiusLine));
            return e;
        }

        internal override void FromXml(XElement e)
        {
            base.FromXml(e);
            // A missing attribute makes Enum.Parse and the int casts below throw, while the string
            // casts just yield null.
            connectionType = (BusConnectionType) Enum.Parse(typeof(BusConnectionType), (string) e.Attribute("ConnectionType"));
            readTimeout = (int) e.Attribute("ReadTimeout");
            modemName = (string) e.Attribute("ModemName");
            phoneNumber = (string) e.Attribute("PhoneNumber");
            radiusHost = (string) e.Attribute("RadiusHost");
            radiusPort = (int) e.Attribute("RadiusPort");
            radiusUser = (string) e.Attribute("RadiusUser");
            radiusPassword = (string) e.Attribute("RadiusPassword");
            radiusAdapter = (string) e.Attribute("RadiusAdapter");
            radiusLine = (int) e.Attribute("RadiusLine");
        }
    }

    /// <summary>
    /// An M4 bus.
    /// </summary>
    public class CBus4 : CBus
    {
        public CBus4() : base("Шина M4") { }
        public override string Key => "M4";
        public override string Description => "магистраль M4";
        /// <summary>
        /// Only Galsanor4 models; CDevice.CreateCopy asks this before a meter is put under a bus.
        /// </summary>
        public override bool Carries(Meter m) => m is Galsanor4;
        public override CNode CreateCopy(CNode newParent) => copyTo(new CBus4(), newParent);
    }

    /// <summary>
    /// An SPBus bus; the computer takes the address OwnAddress on it.
    /// </summary>
    public class CBus6 : CBus
    {
        byte ownAddress;

        public CBus6() : base("Шина СПСеть") { }
        public override string Key => "SPBus";
        public override string Description => "магистраль СПСеть";
        public override bool Carries(Meter m) => m is Galsanor6;

        [Category("Связь"), DisplayName("Адрес компьютера")]
        public byte OwnAddress { get { return ownAddress; } set { ownAddress = value; changed(); } }

        public override CNode CreateCopy(CNode newParent)
        {
            // The cast holds because copyTo returns the very CBus6 it was given, or null.
            var c = (CBus6) copyTo(new CBus6(), newParent);
            // copyTo returns null when the parent is not a configuration root, so the address is
            // copied only onto a real copy.
            if (c != null) c.ownAddress = ownAddress;
            return c;
        }

        internal override XElement ToXml() { var e = base.ToXml(); e.Add(new XAttribute("OwnAddress", ownAddress)); return e; }
        /// <summary>
        /// The address is read as an int and then narrowed to byte.
        /// </summary>
        internal override void FromXml(XElement e) { base.FromXml(e); ownAddress = (byte) (int) e.Attribute("OwnAddress"); }
    }

    /// <summary>
    /// A meter on a bus, of a model of the catalogue, at its address.
    /// </summary>
    public class CDevice : CNode
    {
        /// <summary>
        /// New meters start at bus address 1.
        /// </summary>
        byte address = 1;
        bool translateNames, generatePrefix;

        public CDevice(Meter meter) : base(meter.Caption, true) { Meter = meter; }

        [Browsable(false)] public Meter Meter { get; }
        public override NodeType NodeType => NodeType.Device;
        public override string BitmapName => "heat";
        public override string Key => Meter.Caption;
        public override string Description => "прибор " + Meter.Caption;

        [Category("Прибор"), DisplayName("Адрес на шине")]
        public byte Address { get { return address; } set { address = value; changed(); } }

        [Category("Имена тегов"), DisplayName("Латинские имена"), Description("имена тегов прибора латинскими буквами")]
        public bool TranslateNames { get { return translateNames; } set { translateNames = value; changed(); } }

        [Category("Имена тегов"), DisplayName("Префикс канала"), Description("имя канала перед именем тега")]
        public bool GeneratePrefix { get { return generatePrefix; } set { generatePrefix = value; changed(); } }

        public override CNode CreateCopy(CNode newParent)
        {
            // The copy shares the same Meter model object and takes its address and name settings;
            // this method copies no channels or tags below it.
            if (!(newParent is CBus bus) || !bus.Carries(Meter)) return null;
            return new CDevice(Meter) { address = address, translateNames = translateNames, generatePrefix = generatePrefix, Parent = newParent };
        }

        internal override XElement ToXml()
        {
            var e = base.ToXml();
            // Model is written with the caption, but FromXml does not read it: the meter model
            // comes only through the constructor.
            e.Add(new XAttribute("Model", Meter.Caption), new XAttribute("Address", address),
                new XAttribute("TranslateNames", translateNames), new XAttribute("GeneratePrefix", generatePrefix));
            return e;
        }

        internal override void FromXml(XElement e)
        {
            base.FromXml(e);
            // Each attribute must be present, since the int and bool casts throw on a missing one.
            address = (byte) (int) e.Attribute("Address");
            translateNames = (bool) e.Attribute("TranslateNames");
            generatePrefix = (bool) e.Attribute("GeneratePrefix");
        }
    }

    /// <summary>
    /// A numbered channel of a meter.
    /// </summary>
    public class CChannel : CNode
    {
        /// <summary>
        /// The node's name is taken from a Channel built from the same definition and number.
        /// </summary>
        public CChannel(ChannelDef def, int no) : base(new Channel(def, no).Name, true)
        {
            Def = def;
            No = no;
        }

        [Browsable(false)] public ChannelDef Def { get; }
        [Category("Канал"), DisplayName("Номер")] public int No { get; private set; }
        public override NodeType NodeType => NodeType.Channel;
        /// <summary>
        /// Single-channel definitions get the system-channel icon and, through Unique, allow just
        /// one such node per meter.
        /// </summary>
        public override string BitmapName => Def.Count == 1 ? "sys_ch" : "channel";
        public override string Key => Def.Prefix;
        public override string Description => Def.Description;
        public override bool Unique => Def.Count == 1;

        /// <summary>
        /// Under a meter of the same model, with the lowest number that meter does not use yet.
        /// </summary>
        public override CNode CreateCopy(CNode newParent)
        {
            if (!(newParent is CDevice d) || !d.Meter.Channels.Contains(Def)) return null;
            // Tries numbers Start to Start + Count − 1 in order and takes the first that no
            // channel of this definition under the meter has; with Start 1 and Count 3 and
            // channels 1 and 2 present, the copy gets 3, and with all three present the result is
            // null.
            for (int no = Def.Start; no < Def.Start + Def.Count; no++)
            {
                if (!d.Leafs.OfType<CChannel>().Any(c => c.Def == Def && c.No == no)) return new CChannel(Def, no) { Parent = newParent };
            }
            return null;
        }

        internal override XElement ToXml() { var e = base.ToXml(); e.Add(new XAttribute("Key", Key), new XAttribute("No", No)); return e; }
        /// <summary>
        /// Only the number is read back; the definition, and with it Key, comes from the
        /// constructor.
        /// </summary>
        internal override void FromXml(XElement e) { base.FromXml(e); No = (int) e.Attribute("No"); }
    }

    /// <summary>
    /// A tag of a meter's channel: a setting, a current value or an archive. Its name is the tag's
    /// name, after the channel's name with GeneratePrefix, in Latin letters with TranslateNames.
    /// </summary>
    public class CItem : CNode
    {
        public CItem(TagDef def) : base(defaultName(def), false) { Def = def; }

        static string defaultName(TagDef def)
        {
            // Only DataTagDef6 definitions can carry an Index; Name T with Index 2 gives T[2], and
            // a null Index gives the plain name.
            var index = (def as DataTagDef6)?.Index;
            return def.Name + (index == null ? "" : "[" + index + "]");
        }

        [Browsable(false)] public TagDef Def { get; }
        public override NodeType NodeType => NodeType.Tag;
        /// <summary>
        /// Archive is checked first, then current value; any other kind gets the setting icon.
        /// </summary>
        public override string BitmapName => IsArchive ? "archive" : Def.Kind == TagKind.Current ? "tagRealtime" : "tagSetting";
        public override string Key => Def.Key;
        public override string Description => Def.Description ?? Def.Name;
        public override bool Unique => true;

        [Category("Тег"), DisplayName("Архив")] public bool IsArchive => Def.Kind == TagKind.Archive;
        /// <summary>
        /// Only parameter tags may be written; current values and archives are read-only.
        /// </summary>
        [Category("Тег"), DisplayName("Доступ")] public OPCAccess accessRights => Def.Kind == TagKind.Parameter ? OPCAccess.ReadWrite : OPCAccess.ReadOnly;
        [Category("Тег"), DisplayName("Единицы")] public string Units => Def.Units;

        public override string Name
        {
            get
            {
                var d = Ancestor<CDevice>();
                string n = base.Name;
                // The stored name is only a base: with the meter's GeneratePrefix the parent
                // channel's name and an underscore go in front, and with TranslateNames the whole
                // is transliterated, so channel ТВ1 and tag ЧР with both flags give TV1_ChR. The
                // setter stores the base name, so neither change is ever saved into it.
                if (d != null && d.GeneratePrefix && Parent != null) n = Parent.Name + "_" + n;
                return d != null && d.TranslateNames ? Translit(n) : n;
            }
            set { base.Name = value; }
        }

        /// <summary>
        /// Latin spelling for each letter of the alphabet string in Translit, at the same index; Ъ
        /// and Ь map to an empty string and so vanish.
        /// </summary>
        static readonly string[] latin = { "A", "B", "V", "G", "D", "E", "E", "Zh", "Z", "I", "J", "K", "L", "M", "N", "O", "P", "R", "S", "T", "U", "F", "H", "C", "Ch", "Sh", "Sch", "", "Y", "", "E", "Ju", "Ja" };

        /// <summary>
        /// The text with Cyrillic letters written in Latin ones.
        /// </summary>
        public static string Translit(string s)
        {
            return string.Concat(s.Select(c =>
            {
                const string abc = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ";
                // Upper and lower case find the same index; a character outside the alphabet, such
                // as a digit, underscore or Latin letter, is kept as it is.
                int i = abc.IndexOf(char.ToUpper(c));
                if (i < 0) return c.ToString();
                // The case of the source letter sets the case of the output: Ч gives Ch, ч gives
                // ch.
                return char.IsUpper(c) ? latin[i] : latin[i].ToLower();
            }));
        }

        public override CNode CreateCopy(CNode newParent)
        {
            // Refused unless the new parent is a channel of this tag's channel definition that has
            // no tag of this definition yet, so a tag appears at most once per channel.
            if (!(newParent is CChannel ch) || ch.Def != Def.ChannelDef || ch.Leafs.OfType<CItem>().Any(i => i.Def == Def)) return null;
            // A TagDef4M definition always makes a CItem4M, so the subtype survives copying.
            var copy = Def is TagDef4M ? new CItem4M(Def) : new CItem(Def);
            copy.Parent = newParent;
            return copy;
        }

        internal override XElement ToXml()
        {
            // Unlike the other nodes this builds its own element instead of extending
            // base.ToXml(), writing only the stored base name, never the prefixed or
            // transliterated one, and the definition's key.
            var e = new XElement(GetType().Name, new XAttribute("Name", base.Name), new XAttribute("Key", Key));
            return e;
        }
    }

    /// <summary>
    /// A tag of an M4 meter with tagged parameters.
    /// </summary>
    public class CItem4M : CItem
    {
        public CItem4M(TagDef def) : base(def) { }
    }
}
