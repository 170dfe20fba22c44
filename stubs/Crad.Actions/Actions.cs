// Stand-in for the Crad actions library: an action carries text, image, tool tip, shortcut and its
// enabled, visible and checked state to every menu item and button bound to it, and a click on any of
// them runs its Execute.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Crad.Windows.Forms.Actions {
	public class Action : Component {
		internal readonly List<ToolStripItem> targets = new List<ToolStripItem>();
		string text, toolTipText;
		Image image;
		Keys shortcutKeys;
		bool enabled = true, visible = true, isChecked;

		public event EventHandler Execute;

		public string Text { get { return text; } set { text = value; apply(); } }
		public string ToolTipText { get { return toolTipText; } set { toolTipText = value; apply(); } }
		public Image Image { get { return image; } set { image = value; apply(); } }
		public Keys ShortcutKeys { get { return shortcutKeys; } set { shortcutKeys = value; apply(); } }
		public bool Enabled { get { return enabled; } set { enabled = value; apply(); } }
		public bool Visible { get { return visible; } set { visible = value; apply(); } }
		public bool Checked { get { return isChecked; } set { isChecked = value; apply(); } }
		public bool CheckOnClick { get; set; }

		public void DoExecute() {
			if (!enabled) return;
			if (CheckOnClick) Checked = !Checked;
			Execute?.Invoke(this, EventArgs.Empty);
		}

		internal void apply() {
			foreach (var t in targets) apply(t);
		}

		internal void apply(ToolStripItem t) {
			if (text != null) t.Text = text;
			if (toolTipText != null) t.ToolTipText = toolTipText;
			if (image != null) t.Image = image;
			t.Enabled = enabled;
			t.Visible = visible;
			if (t is ToolStripMenuItem mi) {
				mi.Checked = isChecked;
				if (shortcutKeys != Keys.None && ToolStripManager.IsValidShortcut(shortcutKeys)) mi.ShortcutKeys = shortcutKeys;
			} else if (t is ToolStripButton b) {
				b.Checked = isChecked;
			}
		}
	}

	/// <summary>
	/// An action whose text is TextPrefix with the program's product name.
	/// </summary>
	public class AboutAction : Action, ISupportInitialize {
		public string TextPrefix { get; set; }
		public void BeginInit() { }
		public void EndInit() { if (TextPrefix != null) Text = string.Format(TextPrefix, Application.ProductName); }
	}

	[ProvideProperty("Action", typeof(ToolStripItem))]
	public class ActionList : Component, IExtenderProvider, ISupportInitialize {
		readonly Dictionary<ToolStripItem, Action> bound = new Dictionary<ToolStripItem, Action>();

		public Collection<Action> Actions { get; } = new Collection<Action>();
		public ContainerControl ContainerControl { get; set; }

		public bool CanExtend(object extendee) => extendee is ToolStripItem;

		public void SetAction(ToolStripItem target, Action action) {
			if (bound.TryGetValue(target, out Action old)) {
				old.targets.Remove(target);
				target.Click -= click;
			}
			bound.Remove(target);
			if (action == null) return;
			bound[target] = action;
			action.targets.Add(target);
			target.Click += click;
			action.apply(target);
		}

		void click(object sender, EventArgs e) {
			bound[(ToolStripItem) sender].DoExecute();
		}

		public void BeginInit() { }

		public void EndInit() {
			foreach (var kv in bound) kv.Value.apply(kv.Key);
		}
	}
}
