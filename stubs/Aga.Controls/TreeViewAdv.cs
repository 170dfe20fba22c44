// Stand-in for the Aga.Controls tree view: shows the model's nodes in rows with columns, a node
// control per column drawing a property of the node, expands on demand (raising Expanding first),
// selects one or several nodes, and raises the mouse and row-draw events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree {
	/// <summary>
	/// A model node as the view shows it.
	/// </summary>
	public class TreeNodeAdv {
		bool expanded;

		internal TreeNodeAdv(TreeViewAdv tree, Node node) {
			Tree = tree;
			Tag = node;
		}

		public TreeViewAdv Tree { get; }
		public object Tag { get; }
		internal Node Node => (Node) Tag;
		public TreeNodeAdv Parent => Node.Parent == null ? null : Tree.viewNode(Node.Parent);
		public ReadOnlyCollection<TreeNodeAdv> Children => Node.Nodes.Select(Tree.viewNode).ToList().AsReadOnly();

		internal int Level {
			get { int l = 0; for (var n = Node.Parent; n != null; n = n.Parent) l++; return l; }
		}

		/// <summary>
		/// Only Expanding is raised here, before the flag changes, while the library also raises
		/// Expanded, Collapsing and Collapsed.
		/// </summary>
		public bool IsExpanded {
			get { return expanded; }
			set {
				if (value == expanded) return;
				if (value) Tree.OnExpanding(this);
				expanded = value;
				Tree.changed();
			}
		}

		public bool IsSelected {
			get { return Tree.selection.Contains(this); }
			set { Tree.select(this, value); }
		}

		public void ExpandAll() {
			IsExpanded = true;
			foreach (var c in Children) c.ExpandAll();
		}

		public void CollapseAll() {
			foreach (var c in Children) c.CollapseAll();
			IsExpanded = false;
		}
	}

	public class TreeViewAdv : Control {
		const int INDENT = 16;
		ITreeModel model;
		readonly Dictionary<Node, TreeNodeAdv> viewNodes = new Dictionary<Node, TreeNodeAdv>();
		internal readonly List<TreeNodeAdv> selection = new List<TreeNodeAdv>();
		List<TreeNodeAdv> rows = new List<TreeNodeAdv>();
		int updating, scrollTop;
		/// <summary>
		/// This stub has only a vertical scroll bar, while the library also scrolls horizontally.
		/// </summary>
		readonly VScrollBar scroll = new VScrollBar { Dock = DockStyle.Right };
		readonly ToolTip toolTip = new ToolTip();
		string lastToolTip;

		public TreeViewAdv() {
			DoubleBuffered = true;
			Columns = new Collection<TreeColumn>();
			NodeControls = new Collection<NodeControl>();
			Controls.Add(scroll);
			scroll.ValueChanged += (s, e) => { scrollTop = scroll.Value; Invalidate(); };
			SetStyle(ControlStyles.Selectable, true);
		}

		public Collection<TreeColumn> Columns { get; }
		public Collection<NodeControl> NodeControls { get; }
		public int RowHeight { get; set; } = 16;
		public bool UseColumns { get; set; }
		public bool FullRowSelect { get; set; }
		public bool ShowNodeToolTips { get; set; }
		public Color LineColor { get; set; } = SystemColors.ControlDark;
		public Color DragDropMarkColor { get; set; }
		public IToolTipProvider DefaultToolTipProvider { get; set; }
		public TreeSelectionMode SelectionMode { get; set; }
		public GridLineStyle GridLineStyle { get; set; }
		public event EventHandler<TreeNodeAdvMouseEventArgs> NodeMouseClick, NodeMouseDoubleClick;
		public event EventHandler SelectionChanged;
		public event EventHandler<TreeViewAdvEventArgs> Expanding;
		public event EventHandler<TreeViewRowDrawEventArgs> RowDraw;

		public ITreeModel Model {
			get { return model; }
			set {
				if (model != null) model.StructureChanged -= structureChanged;
				model = value;
				if (model != null) model.StructureChanged += structureChanged;
				viewNodes.Clear();
				selection.Clear();
				changed();
			}
		}

		void structureChanged(object sender, EventArgs e) { changed(); }

		internal TreeNodeAdv viewNode(Node n) {
			if (!viewNodes.TryGetValue(n, out TreeNodeAdv t)) viewNodes[n] = t = new TreeNodeAdv(this, n);
			return t;
		}

		internal void OnExpanding(TreeNodeAdv node) { Expanding?.Invoke(this, new TreeViewAdvEventArgs(node)); }

		/// <summary>
		/// Lays out the visible rows again (once the update ends, when inside one).
		/// </summary>
		internal void changed() {
			if (updating > 0) return;
			rows = new List<TreeNodeAdv>();
			if (model != null) foreach (Node n in model.Roots) addRows(n);
			selection.RemoveAll(t => !inModel(t.Node));
			int headerRows = UseColumns ? 1 : 0;
			scroll.Maximum = Math.Max(0, rows.Count + headerRows);
			scroll.LargeChange = Math.Max(1, Height / RowHeight);
			Invalidate();
		}

		bool inModel(Node n) {
			for (; n.Parent != null; n = n.Parent) if (!n.Parent.Nodes.Contains(n)) return false;
			return model != null && model.Roots.Cast<Node>().Contains(n);
		}

		void addRows(Node n) {
			var t = viewNode(n);
			rows.Add(t);
			if (t.IsExpanded) foreach (var c in n.Nodes.ToList()) addRows(c);
		}

		public void BeginUpdate() { updating++; }

		public void EndUpdate() {
			if (updating > 0) updating--;
			if (updating == 0) changed();
		}

		/// <summary>
		/// Only LastNode is used here, while the library follows the path's FullPath down from the
		/// root.
		/// </summary>
		public TreeNodeAdv FindNode(TreePath path) {
			return path.LastNode is Node n && inModel(n) ? viewNode(n) : null;
		}

		public ReadOnlyCollection<TreeNodeAdv> SelectedNodes => selection.AsReadOnly();

		public TreeNodeAdv SelectedNode {
			get { return selection.Count > 0 ? selection[0] : null; }
			set {
				selection.Clear();
				if (value != null) selection.Add(value);
				Invalidate();
				SelectionChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		internal void select(TreeNodeAdv node, bool on) {
			if (on && !selection.Contains(node)) {
				if (SelectionMode == TreeSelectionMode.Single) selection.Clear();
				selection.Add(node);
			} else if (!on) {
				selection.Remove(node);
			}
			Invalidate();
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		public void ClearSelection() {
			selection.Clear();
			Invalidate();
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		IEnumerable<TreeColumn> visibleColumns => UseColumns ? Columns.Where(c => c.IsVisible) : Columns.Take(1);

		int columnWidth(TreeColumn c) => UseColumns ? c.Width : ClientSize.Width;

		public int GetColumnX(TreeColumn column) {
			int x = 0;
			foreach (var c in visibleColumns) {
				if (c == column) return x;
				x += columnWidth(c);
			}
			return -1;
		}

		/// <summary>
		/// The column under the point, in the header or (rowsArea) in the rows.
		/// </summary>
		public TreeColumn GetColumnAt(Point p, bool rowsArea) {
			bool inHeader = UseColumns && p.Y < RowHeight;
			if (inHeader == rowsArea) return null;
			return visibleColumns.FirstOrDefault(c => p.X >= GetColumnX(c) && p.X < GetColumnX(c) + columnWidth(c));
		}

		int rowTop(int row) => ((UseColumns ? 1 : 0) + row - scrollTop) * RowHeight;

		public TreeNodeAdv GetNodeAt(Point p) {
			int row = p.Y / RowHeight - (UseColumns ? 1 : 0) + scrollTop;
			return p.Y >= (UseColumns ? RowHeight : 0) && row >= 0 && row < rows.Count ? rows[row] : null;
		}

		Rectangle controlBounds(TreeNodeAdv node, NodeControl nc, int top) {
			var col = nc.ParentColumn ?? Columns.FirstOrDefault();
			int x = GetColumnX(col), w = columnWidth(col);
			if (col == Columns.FirstOrDefault()) {
				int indent = (node.Level + 1) * INDENT;
				x += indent;
				w -= indent;
			}
			foreach (var before in NodeControls.TakeWhile(c => c != nc).Where(c => c.ParentColumn == nc.ParentColumn)) {
				int bw = before.MeasureWidth(node);
				x += bw + before.LeftMargin;
				w -= bw + before.LeftMargin;
			}
			return new Rectangle(x + nc.LeftMargin, top, Math.Max(0, w - nc.LeftMargin), RowHeight);
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			changed();
		}

		protected override void OnPaint(PaintEventArgs e) {
			var g = e.Graphics;
			g.Clear(BackColor);
			if (UseColumns) {
				foreach (var c in visibleColumns) {
					var r = new Rectangle(GetColumnX(c), 0, columnWidth(c), RowHeight);
					g.FillRectangle(SystemBrushes.Control, r);
					g.DrawRectangle(SystemPens.ControlDark, r);
					TextRenderer.DrawText(g, c.Header, Font, r, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
				}
			}
			for (int i = scrollTop; i < rows.Count; i++) {
				int top = rowTop(i);
				if (top > ClientSize.Height) break;
				var node = rows[i];
				var rowRect = new Rectangle(0, top, ClientSize.Width, RowHeight);
				if (node.IsSelected) g.FillRectangle(Focused ? SystemBrushes.Highlight : SystemBrushes.ControlLight, rowRect);
				RowDraw?.Invoke(this, new TreeViewRowDrawEventArgs(g, rowRect, node, rowRect));
				if (node.Node.Nodes.Count > 0) {
					var box = new Rectangle(GetColumnX(Columns.FirstOrDefault()) + node.Level * INDENT + 4, top + RowHeight / 2 - 4, 8, 8);
					g.DrawRectangle(SystemPens.ControlDarkDark, box);
					g.DrawLine(SystemPens.ControlText, box.Left + 2, box.Top + 4, box.Right - 2, box.Top + 4);
					if (!node.IsExpanded) g.DrawLine(SystemPens.ControlText, box.Left + 4, box.Top + 2, box.Left + 4, box.Bottom - 2);
				}
				foreach (var nc in NodeControls.Where(c => c.ParentColumn == null || visibleColumns.Contains(c.ParentColumn))) {
					nc.Draw(node, g, controlBounds(node, nc, top), node.IsSelected && Focused);
				}
				if (GridLineStyle != GridLineStyle.None) g.DrawLine(SystemPens.ControlLight, 0, top + RowHeight - 1, ClientSize.Width, top + RowHeight - 1);
			}
			if (GridLineStyle == GridLineStyle.HorizontalAndVertical || GridLineStyle == GridLineStyle.Vertical) {
				foreach (var c in visibleColumns) g.DrawLine(SystemPens.ControlLight, GetColumnX(c) + columnWidth(c) - 1, 0, GetColumnX(c) + columnWidth(c) - 1, ClientSize.Height);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			Focus();
			var node = GetNodeAt(e.Location);
			if (node != null && e.Button == MouseButtons.Left) {
				int boxX = GetColumnX(Columns.FirstOrDefault()) + node.Level * INDENT;
				if (e.X >= boxX && e.X < boxX + INDENT && node.Node.Nodes.Count > 0) {
					node.IsExpanded = !node.IsExpanded;
				} else {
					var control = NodeControls.FirstOrDefault(nc => controlBounds(node, nc, 0).Contains(e.X, 1));
					control?.MouseDown(node);
					if (SelectionMode == TreeSelectionMode.Multi && (ModifierKeys & Keys.Control) != 0) select(node, !node.IsSelected);
					else SelectedNode = node;
				}
			}
			base.OnMouseDown(e);
			if (node != null) NodeMouseClick?.Invoke(this, new TreeNodeAdvMouseEventArgs(e) { Node = node });
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e) {
			base.OnMouseDoubleClick(e);
			var node = GetNodeAt(e.Location);
			if (node != null) NodeMouseDoubleClick?.Invoke(this, new TreeNodeAdvMouseEventArgs(e) { Node = node });
		}

		protected override void OnMouseWheel(MouseEventArgs e) {
			scroll.Value = Math.Max(0, Math.Min(Math.Max(0, scroll.Maximum - scroll.LargeChange + 1), scroll.Value - e.Delta / 40));
			base.OnMouseWheel(e);
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			if (!ShowNodeToolTips) return;
			var node = GetNodeAt(e.Location);
			var control = node == null ? null : NodeControls.FirstOrDefault(nc => controlBounds(node, nc, 0).Contains(e.X, 1));
			string tip = control == null ? null : (control.ToolTipProvider ?? DefaultToolTipProvider)?.GetToolTip(node, control);
			if (tip != lastToolTip) toolTip.SetToolTip(this, lastToolTip = tip);
		}

		protected override bool IsInputKey(Keys keyData) {
			return keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			int i = SelectedNode == null ? -1 : rows.IndexOf(SelectedNode);
			if (e.KeyCode == Keys.Down && i + 1 < rows.Count) SelectedNode = rows[i + 1];
			else if (e.KeyCode == Keys.Up && i > 0) SelectedNode = rows[i - 1];
			else if (e.KeyCode == Keys.Right && SelectedNode != null) SelectedNode.IsExpanded = true;
			else if (e.KeyCode == Keys.Left && SelectedNode != null) SelectedNode.IsExpanded = false;
			base.OnKeyDown(e);
		}
	}
}
