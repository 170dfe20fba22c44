// Stand-in for the Aga.Controls node controls: each draws one property of a node (named by
// DataPropertyName) in its column: text, an icon, or a check box the user can click.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Aga.Controls.Tree.NodeControls {
	public abstract class NodeControl : Component {
		public TreeColumn ParentColumn { get; set; }
		public int LeftMargin { get; set; }
		public IToolTipProvider ToolTipProvider { get; set; }
		public string DataPropertyName { get; set; }

		protected object GetValue(TreeNodeAdv node) {
			var p = node.Tag?.GetType().GetProperty(DataPropertyName ?? "");
			return p?.GetValue(node.Tag, null);
		}

		internal virtual int MeasureWidth(TreeNodeAdv node) { return 16; }
		internal abstract void Draw(TreeNodeAdv node, Graphics g, Rectangle bounds, bool selected);
		internal virtual void MouseDown(TreeNodeAdv node) { }
	}

	public class NodeTextBox : NodeControl {
		public Font Font { get; set; } = Control.DefaultFont;
		public bool IncrementalSearchEnabled { get; set; }
		public HorizontalAlignment TextAlign { get; set; }
		public StringTrimming Trimming { get; set; }
		public bool TrimMultiLine { get; set; }

		internal override int MeasureWidth(TreeNodeAdv node) {
			return TextRenderer.MeasureText(System.Convert.ToString(GetValue(node)), Font).Width;
		}

		internal override void Draw(TreeNodeAdv node, Graphics g, Rectangle bounds, bool selected) {
			var text = System.Convert.ToString(GetValue(node));
			if (TrimMultiLine && text.Contains("\n")) text = text.Split('\n')[0] + "...";
			var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine
				| (TextAlign == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter : TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : 0);
			TextRenderer.DrawText(g, text, Font, bounds, selected ? SystemColors.HighlightText : SystemColors.ControlText, flags);
		}
	}

	public class NodeIcon : NodeControl {
		public ImageScaleMode ScaleMode { get; set; }

		internal override void Draw(TreeNodeAdv node, Graphics g, Rectangle bounds, bool selected) {
			if (GetValue(node) is Image img) g.DrawImage(img, new Rectangle(bounds.X, bounds.Y + (bounds.Height - img.Height) / 2, img.Width, img.Height));
		}
	}

	public class NodeStateIcon : NodeIcon { }

	/// <summary>
	/// A check box; a click turns the node and the children shown under it on or off together.
	/// </summary>
	public class NodeCheckBox : NodeControl {
		public NodeCheckBox() { DataPropertyName = "CheckState"; }

		internal override void Draw(TreeNodeAdv node, Graphics g, Rectangle bounds, bool selected) {
			var state = node.Tag is Node n ? n.CheckState : CheckState.Unchecked;
			CheckBoxRenderer.DrawCheckBox(g, new Point(bounds.X, bounds.Y + 1),
				state == CheckState.Checked ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
				: state == CheckState.Indeterminate ? System.Windows.Forms.VisualStyles.CheckBoxState.MixedNormal
				: System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
		}

		/// <summary>
		/// Unlike the library's NodeCheckBox, which sets only the clicked node's value through its
		/// data property, this stub casts the tag to Node and sets the same state on the whole
		/// subtree, ignoring DataPropertyName.
		/// </summary>
		internal override void MouseDown(TreeNodeAdv node) {
			var n = (Node) node.Tag;
			set(n, n.CheckState == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked);
		}

		static void set(Node n, CheckState s) {
			n.CheckState = s;
			foreach (var c in n.Nodes) set(c, s);
		}
	}
}
