using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Galsanor.Meters;

namespace Galsanor.Config
{
    /// <summary>
    /// The server's configuration: the root of the tree of buses, meters, channels and tags, kept in
    /// an XML file. Load warnings (an unknown model or tag) go to the message callback as entity,
    /// message and details; the node is left out.
    /// </summary>
    public class CConfig : CNode
    {
        readonly Action<string, string, string> message;
        bool loading;

        public CConfig(Action<string, string, string> message) : base("Конфигурация", true)
        {
            this.message = message;
            FileName = "";
        }

        public CConfig(string fileName, Action<string, string, string> message) : this(message)
        {
            XElement root;
            try
            {
                root = XDocument.Load(fileName).Root;
            }
            catch (Exception e)
            {
                throw new Exception("ошибка чтения файла " + fileName, e);
            }
            if (root?.Name != nameof(CConfig)) throw new Exception("файл " + fileName + " не является конфигурацией сервера");
            loading = true;
            try
            {
                FromXml(root);
                foreach (var b in root.Elements()) load(this, b);
            }
            finally
            {
                loading = false;
            }
            FileName = Path.GetFullPath(fileName);
            Modified = false;
        }

        public string FileName { get; private set; }
        public bool Modified { get; private set; }
        public override NodeType NodeType => NodeType.Config;
        public override string BitmapName => "server";
        public override string Key => "";
        public override bool Unique => true;
        public override CNode CreateCopy(CNode newParent) => null;

        public void NodePropertiesChanged()
        {
            if (!loading) Modified = true;
        }

        public void Clear()
        {
            while (Leafs.Count > 0) Leafs.RemoveAt(0);
        }

        public void Save(string fileName)
        {
            new XDocument(ToXml()).Save(fileName);
            FileName = Path.GetFullPath(fileName);
            Modified = false;
        }

        void warn(XElement e, string text)
        {
            message?.Invoke((string) e.Attribute("Name") ?? e.Name.LocalName, text, e.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Adds the node an element describes under parent, the way the reference lets it go there.
        /// </summary>
        void load(CNode parent, XElement e)
        {
            CNode node = null;
            switch (e.Name.LocalName)
            {
                case nameof(CBus4): node = new CBus4(); break;
                case nameof(CBus6): node = new CBus6(); break;
                case nameof(CDevice):
                    var meter = Meter.All().FirstOrDefault(m => m.Caption == (string) e.Attribute("Model"));
                    if (meter != null) node = new CDevice(meter).CreateCopy(parent);
                    break;
                case nameof(CChannel):
                    var dev = parent as CDevice;
                    var def = dev?.Meter.Channels.FirstOrDefault(c => c.Prefix == (string) e.Attribute("Key"));
                    int no = (int?) e.Attribute("No") ?? -1;
                    if (def != null && no >= def.Start && no < def.Start + def.Count) node = new CChannel(def, no);
                    break;
                case nameof(CItem):
                case nameof(CItem4M):
                    var ch = parent as CChannel;
                    var tag = ch?.Ancestor<CDevice>().Meter.Tags.Find(ch.Key, (string) e.Attribute("Key"));
                    if (tag != null) node = new CItem(tag).CreateCopy(parent);
                    break;
            }
            if (node == null)
            {
                warn(e, "элемент не поддерживается и пропущен");
                return;
            }
            node.FromXml(e);
            parent.Leafs.Add(node);
            if (node.Leafs != null) foreach (var c in e.Elements()) load(node, c);
        }
    }

    /// <summary>
    /// The templates a configuration is built from, made from the meter catalogue and found by key
    /// path: the buses under the root, the models of its family under each bus, the channels of the
    /// model under each meter, the channel's tags under each channel.
    /// </summary>
    public static class ReferenceConfig
    {
        public static readonly Dictionary<string, CNode> Items = build();

        static Dictionary<string, CNode> build()
        {
            var root = new CConfig(null);
            var meters = Meter.All().ToArray();
            foreach (var bus in new CBus[] { new CBus4(), new CBus6() })
            {
                root.Leafs.Add(bus);
                foreach (var m in meters.Where(bus.Carries))
                {
                    var dev = new CDevice(m);
                    bus.Leafs.Add(dev);
                    foreach (var cd in m.Channels)
                    {
                        var ch = new CChannel(cd, cd.Start);
                        dev.Leafs.Add(ch);
                        foreach (var t in m.Tags.All.Where(t => t.ChannelDef == cd)) ch.Leafs.Add(t is TagDef4M ? new CItem4M(t) : new CItem(t));
                    }
                }
            }
            var items = new Dictionary<string, CNode>();
            void add(CNode n)
            {
                items[n.KeyPath] = n;
                if (n.Leafs != null) foreach (var l in n.Leafs) add(l);
            }
            add(root);
            return items;
        }
    }
}
