using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Galsanor.Config
{
    public enum NodeType { Config, Bus, Device, Channel, Tag }

    /// <summary>
    /// The children of a node: adding or removing one sets its parent and marks the configuration
    /// modified.
    /// </summary>
    public class CNodeList : Collection<CNode>
    {
        readonly CNode owner;

        public CNodeList(CNode owner) { this.owner = owner; }

        protected override void InsertItem(int index, CNode item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
            owner.changed();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
            owner.changed();
        }
    }

    /// <summary>
    /// A node of the configuration tree. Templates of the reference configuration are nodes too:
    /// CreateCopy makes a node of the same kind under another parent, or null where it may not go.
    /// </summary>
    public abstract class CNode
    {
        string name;

        protected CNode(string name, bool hasLeafs)
        {
            this.name = name;
            if (hasLeafs) Leafs = new CNodeList(this);
        }

        [Category("Общие"), DisplayName("Имя"), Description("имя элемента; из имён ветвей складывается идентификатор тега")]
        public virtual string Name
        {
            get { return name; }
            set { name = value; changed(); }
        }

        [Browsable(false)] public CNodeList Leafs { get; }
        [Browsable(false)] public CNode Parent { get; internal set; }
        [Browsable(false)] public object Tag { get; set; }
        [Browsable(false)] public abstract NodeType NodeType { get; }
        [Browsable(false)] public abstract string BitmapName { get; }

        /// <summary>
        /// What the node is in the reference configuration: a bus type, a meter model, a channel
        /// prefix, a tag key.
        /// </summary>
        [Category("Общие"), DisplayName("Ключ")]
        public abstract string Key { get; }

        [Category("Общие"), DisplayName("Описание")]
        public virtual string Description { get { return null; } }

        /// <summary>
        /// Nodes that cannot be cloned beside themselves.
        /// </summary>
        [Browsable(false)] public virtual bool Unique { get { return false; } }

        [Browsable(false)]
        public string KeyPath { get { return Parent == null ? "" : (Parent.KeyPath == "" ? "" : Parent.KeyPath + "/") + Key; } }

        /// <summary>
        /// The OPC item id: the names from the first level down, joined by '.'.
        /// </summary>
        [Category("Общие"), DisplayName("Полное имя")]
        public string NamePath { get { return Parent == null ? "" : (Parent.NamePath == "" ? "" : Parent.NamePath + ".") + Name; } }

        [Browsable(false)]
        public CConfig OwnerConfig { get { return this as CConfig ?? Parent?.OwnerConfig; } }

        internal void changed() { OwnerConfig?.NodePropertiesChanged(); }

        /// <summary>
        /// A copy of this node (without its children) to go under newParent, or null.
        /// </summary>
        public abstract CNode CreateCopy(CNode newParent);

        /// <summary>
        /// Gives the node a name none of its siblings has, adding a number where needed.
        /// </summary>
        public void ConstrainNameUniqueness()
        {
            if (Parent?.Leafs == null) return;
            string baseName = Name;
            for (int n = 2; Parent.Leafs.Any(s => s != this && s.Name == Name); n++) Name = baseName + "_" + n;
        }

        public T Ancestor<T>() where T : CNode
        {
            for (var n = Parent; n != null; n = n.Parent) if (n is T t) return t;
            return null;
        }

        /// <summary>
        /// The node's own settings as XML attributes; the element is named by its class.
        /// </summary>
        internal virtual XElement ToXml()
        {
            var e = new XElement(GetType().Name, new XAttribute("Name", name));
            if (Leafs != null) e.Add(Leafs.Select(l => l.ToXml()));
            return e;
        }

        internal virtual void FromXml(XElement e)
        {
            name = (string) e.Attribute("Name") ?? name;
        }

        public override string ToString() => Name;
    }
}
