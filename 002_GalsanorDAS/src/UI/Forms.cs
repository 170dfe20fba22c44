/*
 * Dialogs of the control window. A base class lays out OK and Cancel at the bottom and places
 * child controls. Forms built on it ask for a branch to add, an archive interval or a value to
 * write, and the caller reads the answers back through their properties or treeModel. Other forms
 * show a wait notice that can cancel the server's exchange, the records of an archive read in a
 * grid, and the program's details.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using Galsanor.Config;
using Galsanor.Core;

namespace Galsanor.DAS.UI
{
    /// <summary>
    /// A dialog with OK and Cancel buttons at the bottom.
    /// </summary>
    public class DialogForm : Form
    {
        /// <summary>
        /// Each button's DialogResult closes the dialog with that result when clicked, and the
        /// anchoring keeps both buttons at the bottom right on resize.
        /// </summary>
        protected readonly Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        protected readonly Button cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

        protected DialogForm(string title, int width, int height)
        {
            Text = title;
            ClientSize = new Size(width, height);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            // Positions count back from the right edge: a width of 480 puts OK at x 310 and Cancel
            // at 395, both 32 pixels above the bottom.
            ok.Location = new Point(width - 170, height - 32);
            cancel.Location = new Point(width - 85, height - 32);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Returns the control itself, so a field can be set from the call; a height of 0 leaves
        /// the control's default height.
        /// </summary>
        protected T add<T>(T c, int x, int y, int w, int h = 0) where T : Control
        {
            c.Location = new Point(x, y);
            c.Width = w;
            if (h > 0) c.Height = h;
            Controls.Add(c);
            return c;
        }
    }

    /// <summary>
    /// The reference branch under a node, as a check-box tree: what is checked is added.
    /// </summary>
    public class AddBranchForm : DialogForm
    {
        internal readonly TreeModel treeModel = new TreeModel();
        readonly TreeViewAdv trv = new TreeViewAdv { RowHeight = 18, Dock = DockStyle.Top, Height = 400 };

        public AddBranchForm(string keyPath) : base("Добавить ветвь", 480, 440)
        {
            var root = ReferenceConfig.Items[keyPath];
            clearTags(root);
            trv.NodeControls.Add(new NodeCheckBox { LeftMargin = 1 });
            trv.NodeControls.Add(new NodeStateIcon { DataPropertyName = "Image", LeftMargin = 1 });
            trv.NodeControls.Add(new NodeTextBox { DataPropertyName = "Text", LeftMargin = 3 });
            trv.Columns.Add(new TreeColumn { Width = 460 });
            trv.Model = treeModel;
            // A node whose single child has no CfgNode has not been filled yet; expanding it
            // builds its real subnodes at that point.
            trv.Expanding += (s, e) =>
            {
                var nd = (AdvNode) e.Node.Tag;
                if (nd.Nodes.Count == 1 && ((AdvNode) nd.Nodes[0]).CfgNode == null) MainForm.CreateBranchSubnodes(nd, trv, true, true);
            };
            Controls.Add(trv);
            // The root starts checked.
            var rootNode = new AdvNode(root) { CheckState = CheckState.Checked };
            treeModel.Nodes.Add(rootNode);
            // The TreeNodeAdv can be looked up only after the node has been added to the model.
            rootNode.TreeNodeAdv = trv.FindNode(rootNode.TreePath);
            MainForm.ShowInTree(trv, rootNode, false, true);
            MainForm.CreateBranchSubnodes(rootNode, trv, true, true);
            // Expanded after its first level is built, so the dialog opens with that level
            // showing.
            rootNode.TreeNodeAdv.IsExpanded = true;
        }

        /// <summary>
        /// Templates keep the tree node of the last dialog that showed them; a new dialog starts clean.
        /// </summary>
        static void clearTags(CNode n)
        {
            n.Tag = null;
            if (n.Leafs != null) foreach (var l in n.Leafs) clearTags(l);
        }
    }

    /// <summary>
    /// The interval of an archive read: an unchecked bound is open (DateTime.MinValue); 0 values
    /// means no limit.
    /// </summary>
    public class TimeEntryForm : DialogForm
    {
        readonly DateTimePicker start, end;
        readonly NumericUpDown numValues;
        readonly CheckBox includeBounds;

        public TimeEntryForm() : base("Интервал архива", 360, 170)
        {
            add(new Label { Text = "Начало" }, 10, 14, 90);
            // Start defaults to today at midnight and End to now; both have check boxes, and an
            // unchecked one reads as MinValue below.
            start = add(new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", ShowCheckBox = true, Value = DateTime.Now.Date }, 110, 10, 230);
            add(new Label { Text = "Конец" }, 10, 44, 90);
            end = add(new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", ShowCheckBox = true, Value = DateTime.Now }, 110, 40, 230);
            add(new Label { Text = "Не более значений" }, 10, 74, 120);
            // The minimum stays at the default 0, which means no limit; at most 100000 values can
            // be asked for.
            numValues = add(new NumericUpDown { Maximum = 100000 }, 140, 70, 80);
            includeBounds = add(new CheckBox { Text = "включая границы", Checked = true }, 10, 100, 200);
        }

        /// <summary>
        /// MinValue is the open bound that UI_ReadHDA replaces with its own early start or with the
        /// current time.
        /// </summary>
        public DateTime Start => start.Checked ? start.Value : DateTime.MinValue;
        public DateTime End => end.Checked ? end.Value : DateTime.MinValue;
        public int NumValues => (int) numValues.Value;
        public bool IncludeBounds => includeBounds.Checked;
    }

    /// <summary>
    /// Shown while the server reads or writes; Cancel (or Esc) asks it to abandon the exchange.
    /// </summary>
    public class WaitForm : Form
    {
        public WaitForm(EventHandler onCancel)
        {
            Text = Application.ProductName;
            ClientSize = new Size(300, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            // With no control box, the Cancel button is the way out for the user.
            ControlBox = false;
            ShowInTaskbar = false;
            Controls.Add(new Label { Text = "идёт обмен с приборами...", Location = new Point(10, 15), Width = 280 });
            var cancel = new Button { Text = "Прервать", Location = new Point(110, 50) };
            cancel.Click += (s, e) =>
            {
                // The callback runs before the dialog closes, so the server is asked to cancel
                // while the form is still shown.
                onCancel?.Invoke(this, EventArgs.Empty);
                DialogResult = DialogResult.Cancel;
            };
            Controls.Add(cancel);
            CancelButton = cancel;
        }
    }

    /// <summary>
    /// A single-line box for the value to write, under a label naming the item; Value reads and
    /// sets its text.
    /// </summary>
    public class WriteValueForm : DialogForm
    {
        readonly TextBox value;

        public WriteValueForm(string namePath) : base("Запись значения", 400, 110)
        {
            add(new Label { Text = namePath }, 10, 10, 380);
            value = add(new TextBox(), 10, 36, 380);
        }

        public string Value { get { return value.Text; } set { this.value.Text = value; } }
    }

    /// <summary>
    /// The records of an archive read: time, value, quality.
    /// </summary>
    public class ViewHDAResults : Form
    {
        public ViewHDAResults(string title, HistoricalSeries series)
        {
            Text = title;
            ClientSize = new Size(480, 400);
            StartPosition = FormStartPosition.CenterParent;
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            grid.Columns.Add("time", "Время");
            grid.Columns.Add("value", "Значение");
            grid.Columns.Add("quality", "Качество");
            // Timestamps are shown as stored, in UTC as UI_ReadHDA returns them, in the current
            // culture's format.
            foreach (var v in series.Data) grid.Rows.Add(v.Timestamp.ToString(), Convert.ToString(v.Value), v.Quality.ToString());
            Controls.Add(grid);
        }
    }

    public class AboutBox : DialogForm
    {
        public AboutBox() : base("О программе", 360, 150)
        {
            // Only OK remains visible.
            cancel.Visible = false;
            // GetEntryAssembly is null when the process was not started from a managed entry
            // point; this assembly is used then.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var description = asm.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false).Cast<AssemblyDescriptionAttribute>().FirstOrDefault()?.Description;
            add(new Label { Text = Application.ProductName, Font = new Font(Font, FontStyle.Bold) }, 10, 10, 340);
            add(new Label { Text = "версия " + Application.ProductVersion }, 10, 36, 340);
            // Without an AssemblyDescription attribute the label stays blank.
            add(new Label { Text = description }, 10, 60, 340);
        }
    }
}
