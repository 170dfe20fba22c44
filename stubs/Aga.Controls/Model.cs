// Stand-in for the Aga.Controls tree view library: the tree model (nodes with children, text, image,
// check state), node paths and the tree's event arguments.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace Aga.Controls.Tree {
	public enum TreeSelectionMode { Single, Multi }
	public enum GridLineStyle { None, Horizontal, Vertical, HorizontalAndVertical }
	public enum ImageScaleMode { Clip, Fit, ScaleDown }

	/// <summary>
	/// What a tree view shows: the top-level nodes, and a signal when anything under them changes.
	/// </summary>
	public interface ITreeModel {
		/// <summary>
		/// In this stub the view reads the top-level nodes through Roots and listens to one plain
		/// StructureChanged event. The library's ITreeModel instead has GetChildren and IsLeaf
		/// taking a TreePath, raises NodesChanged, NodesInserted and NodesRemoved events, and
		/// passes TreePathEventArgs to StructureChanged.
		/// </summary>
		IEnumerable Roots { get; }
		event EventHandler StructureChanged;
	}

	public class NodeCollection : Collection<Node> {
		readonly Node owner;
		readonly TreeModel model;

		internal NodeCollection(Node owner, TreeModel model) { this.owner = owner; this.model = model; }

		internal void changed() { (model ?? owner?.Model)?.OnStructureChanged(); }

		protected override void InsertItem(int index, Node item) {
			item.parent?.Nodes.Remove(item);
			item.parent = owner;
			item.model = model;
			base.InsertItem(index, item);
			changed();
		}

		protected override void RemoveItem(int index) {
			this[index].parent = null;
			this[index].model = null;
			base.RemoveItem(index);
			changed();
		}

		protected override void ClearItems() {
			foreach (var n in this) { n.parent = null; n.model = null; }
			base.ClearItems();
			changed();
		}

		protected override void SetItem(int index, Node item) {
			RemoveItem(index);
			InsertItem(index, item);
		}
	}

	public class Node {
		internal Node parent;
		internal TreeModel model;
		string text;
		CheckState checkState;

		public Node() { Nodes = new NodeCollection(this, null); }
		public Node(string text) : this() { this.text = text; }

		public NodeCollection Nodes { get; }
		public object Tag { get; set; }

		public virtual string Text { get { return text; } set { text = value; Model?.OnStructureChanged(); } }
		public virtual Image Image { get; set; }
		public CheckState CheckState { get { return checkState; } set { checkState = value; Model?.OnStructureChanged(); } }

		/// <summary>
		/// Setting the parent moves the node; null takes it out of the tree.
		/// </summary>
		public Node Parent {
			get { return parent; }
			set {
				if (value == parent) return;
				if (parent != null) parent.Nodes.Remove(this);
				else model?.Nodes.Remove(this);
				value?.Nodes.Add(this);
			}
		}

		internal TreeModel Model { get { return model ?? parent?.Model; } }

		public override string ToString() => Text;
	}

	public class TreeModel : ITreeModel {
		public TreeModel() { Nodes = new NodeCollection(null, this); }

		public NodeCollection Nodes { get; }
		public IEnumerable Roots => Nodes;
		public event EventHandler StructureChanged;

		internal void OnStructureChanged() { StructureChanged?.Invoke(this, EventArgs.Empty); }
	}

	/// <summary>
	/// The way from the top of the model down to a node.
	/// </summary>
	public class TreePath {
		/// <summary>
		/// This stub keeps only the one node it is given, while the library's TreePath also offers
		/// FullPath and constructors for a whole path.
		/// </summary>
		public TreePath(object node) { LastNode = node; }

		public object LastNode { get; }
	}

	public class TreeViewAdvEventArgs : EventArgs {
		public TreeViewAdvEventArgs(TreeNodeAdv node) { Node = node; }
		public TreeNodeAdv Node { get; }
	}

	public class TreeNodeAdvMouseEventArgs : MouseEventArgs {
		public TreeNodeAdvMouseEventArgs(MouseEventArgs args) : base(args.Button, args.Clicks, args.X, args.Y, args.Delta) { }
		public TreeNodeAdv Node { get; set; }
	}

	public class TreeViewRowDrawEventArgs : PaintEventArgs {
		public TreeViewRowDrawEventArgs(Graphics graphics, Rectangle clipRectangle, TreeNodeAdv node, Rectangle rowRect) : base(graphics, clipRectangle) {
			Node = node;
			RowRect = rowRect;
		}

		public TreeNodeAdv Node { get; }
		public Rectangle RowRect { get; }
	}

	public interface IToolTipProvider {
		string GetToolTip(TreeNodeAdv node, NodeControls.NodeControl nodeControl);
	}

	public class TreeColumn : System.ComponentModel.Component {
		public string Header { get; set; } = "";
		public string TooltipText { get; set; }
		public int Width { get; set; } = 50;
		public int MinColumnWidth { get; set; }
		public int MaxColumnWidth { get; set; }
		public SortOrder SortOrder { get; set; }
		public bool IsVisible { get; set; } = true;
	}
}
