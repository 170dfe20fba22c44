/*
 * Drives the server's main window inside the test process against the shared DasFixture server.
 * Its private fields and event handlers are reached through the WinForms helpers instead of the
 * mouse. Dialogs are answered by registering a reply for a form type before the handler that opens
 * them runs, and message boxes through a function that gives back their text. The constructor
 * stops the server and reloads the fixture configuration, so every test opens a stopped window on
 * the same two buses.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Galsanor.Comms.Win;
using Galsanor.Config;
using Galsanor.Core;
using Galsanor.DAS.UI;
using Xunit;
using static Galsanor.Tests.WinForms;

namespace Galsanor.Tests {
	/// <summary>
	/// The server's window in this process, against the data server of DasFixture, driven through its
	/// own handlers.
	/// </summary>
	[Collection("modem")]
	public sealed class MainFormTests : IDisposable {
		readonly DasFixture das;
		readonly MainForm form;

		public MainFormTests(DasFixture das) {
			this.das = das;
			MeterLines.SetLines(das.Lines);
			// Stopping first means the window starts out showing a stopped server, which the
			// status test checks on entry.
			das.Server.Stop("тест");
			if (das.Server.CurrentConfigFile != Path.GetFullPath(das.ConfigFile)) das.Server.CurrentConfigFile = das.ConfigFile;
			form = new MainForm();
			form.Show();
			// Pump processes the pending window messages. One poll tick then brings the state and
			// the status labels up to date.
			Pump();
			tick();
		}

		public void Dispose() {
			das.Server.Stop("тест");
			// Hides the tray icon, which minimizeToTray may have shown, before the form is
			// disposed.
			Field<NotifyIcon>(form, "trayIcon").Visible = false;
			form.Dispose();
			// Window parts left to the finalizer would reach for the display after it is gone.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// Runs the poll timer's handler at once, so state and events show without waiting for the
		/// timer.
		/// </summary>
		void tick() { Handler(form, "timerPollSrvState_Tick"); }
		CConfig cfg => Field<CConfig>(form, "cfg");
		TreeViewAdv view => Field<TreeViewAdv>(form, "cfgView");
		string status(string label) => Field<ToolStripStatusLabel>(form, label).Text;
		AdvNode root => (AdvNode) Field<TreeModel>(form, "treeModel").Nodes[0];

		/// <summary>
		/// The node shown for the configuration node at the item id, building the branches on the way.
		/// </summary>
		AdvNode node(string namePath) {
			// Expanding everything from the root makes a shown node exist for every configuration
			// node. The search then walks depth first and gives null when no node has that
			// NamePath.
			view.SelectedNode = root.TreeNodeAdv;
			Handler(form, "expandAllToolStripMenuItem_Click");
			AdvNode find(AdvNode n) => n.CfgNode?.NamePath == namePath ? n : n.Nodes.Cast<AdvNode>().Select(find).FirstOrDefault(x => x != null);
			return find(root);
		}

		/// <summary>
		/// Texts of the recent files menu, each a number and a path, with the latest save first, as
		/// the files test shows.
		/// </summary>
		string[] recent() => Field<ToolStripMenuItem>(form, "mruListMenuItem").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();

		void select(params AdvNode[] nodes) {
			view.ClearSelection();
			// The read, write, clone and delete actions act on the selection set here.
			foreach (var n in nodes) n.TreeNodeAdv.IsSelected = true;
		}

		void run() {
			// Runs the start action, then a tick so the status bar shows the new state.
			Handler(form, "actionServerRun_Execute");
			tick();
		}

		[Fact]
		public void FilesNewSaveAsRecentOpenAndTheUnsavedQuestion() {
			Assert.Equal(Path.GetFullPath(das.ConfigFile), cfg.FileName);
			// New clears the file name and the tree. Adding the M4 bus under the root then marks
			// the configuration modified and puts * at the end of the title.
			Handler(form, "actionFileNew_Execute");
			Assert.Equal("", cfg.FileName);
			Assert.Empty(root.Nodes);

			view.SelectedNode = root.TreeNodeAdv;
			Call(form, "addTagClick", new ToolStripMenuItem { Tag = ReferenceConfig.Items["M4"] }, EventArgs.Empty);
			Assert.True(cfg.Modified);
			Assert.EndsWith("*", form.Text);

			// Cancel to the unsaved question leaves the configuration and its modified mark as
			// they were.
			var question = AnswerMessage(DialogResult.Cancel);
			Handler(form, "actionFileNew_Execute");
			Assert.Equal("Конфигурация сервера не сохранена\r\nCохранить изменения?", question());
			Assert.True(cfg.Modified);

			// The dialog offers the configuration's name in the user's folder.
			cfg.Name = "das-saved-" + Guid.NewGuid().ToString("N");
			string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), cfg.Name + ".ocf");
			// The save dialog is answered with its Save button. The file then becomes the server's
			// current file, the first recent entry and MruFile1 of the program's config.
			Answer("DialogForm", f => All(f).OfType<Button>().First(b => b.Text == "Save").PerformClick());
			Handler(form, "actionFileSaveAs_Execute");
			Assert.Equal(file, cfg.FileName);
			Assert.False(cfg.Modified);
			Assert.Equal(file, das.Server.CurrentConfigFile);
			Assert.Equal("1 " + file, recent()[0]);
			Assert.Equal(file, System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).AppSettings.Settings["MruFile1"].Value);

			// Opening from the recent list by number loads the fixture file with its two buses. A
			// file that cannot be read gives a message starting "ошибка чтения файла" and is
			// dropped from the list.
			Call(form, "OnMruItemClick", 2, das.ConfigFile);
			Assert.Equal(Path.GetFullPath(das.ConfigFile), cfg.FileName);
			Assert.Equal(2, root.Nodes.Count);
			var failed = AnswerMessage(DialogResult.OK);
			Call(form, "OnMruItemClick", 1, "/tmp/no-such-config.xml");
			Assert.StartsWith("ошибка чтения файла", failed());
			Assert.DoesNotContain(recent(), r => r.EndsWith("/tmp/no-such-config.xml"));

			// Opening a file that is no configuration tells so and keeps the current one.
			File.WriteAllText(file, "not a configuration");
			Field<OpenFileDialog>(form, "openFileDialog").FileName = file;
			failed = AnswerMessage(DialogResult.OK);
			Answer("DialogForm", f => All(f).OfType<Button>().First(b => b.Text == "Open").PerformClick());
			Handler(form, "actionFileOpen_Execute");
			Assert.StartsWith("ошибка чтения файла", failed());
			Assert.Equal(Path.GetFullPath(das.ConfigFile), cfg.FileName);
			File.Delete(file);
		}

		[Fact]
		public void TreeEditsAddBranchDeleteCloneAndProperties() {
			// The grid's selected entry is walked up to its top to reach the categories. For the
			// M4 bus, Модем holds exactly the modem name and the phone number.
			var bus = node("Шина M4");
			select(bus);
			var grid = Field<PropertyGrid>(form, "propertyGrid").SelectedGridItem;
			while (grid.Parent != null) grid = grid.Parent;
			var modem = grid.GridItems.Cast<GridItem>().Single(c => c.Label == "Модем");
			Assert.Equal(new[] { "Имя модема", "Номер телефона" }, modem.GridItems.Cast<GridItem>().Select(i => i.Label));
			// In the add branch dialog every device but ТЕП-40 is unchecked. The added device gets
			// one channel per meter channel, and each channel has items.
			Answer("AddBranchForm", f => {
				var model = Field<TreeModel>(f, "treeModel");
				var tep = model.Nodes[0].Nodes.Cast<AdvNode>().Single(n => n.CfgNode.Key == "ТЕП-40");
				foreach (AdvNode other in model.Nodes[0].Nodes) if (other != tep) other.CheckState = CheckState.Unchecked;
				f.DialogResult = DialogResult.OK;
			});
			Handler(form, "actionEditAddBranch_Execute");
			var added = (CDevice) bus.CfgNode.Leafs.Last();
			Assert.Equal("ТЕП-40", added.Name);
			Assert.Equal(added.Meter.Channels.Count(), added.Leafs.Count);
			Assert.True(added.Leafs.All(c => c.Leafs.Count > 0));

			var device = node("Шина M4.ТЕП-40");
			select(device);
			// Clone puts a copy with the suffix _2 after the original, with as many channels, and
			// Delete then takes it out.
			Handler(form, "actionClone_Execute");
			Assert.Equal("ТЕП-40_2", bus.CfgNode.Leafs.Last().Name);
			Assert.Equal(added.Leafs.Count, bus.CfgNode.Leafs.Last().Leafs.Count);

			select(node("Шина M4.ТЕП-40_2"));
			Handler(form, "actionEditDelete_Execute");
			Assert.DoesNotContain(bus.CfgNode.Leafs, l => l.Name == "ТЕП-40_2");

			// The value is set on the object, and the grid's change handler is called by hand with
			// ChangedItem naming the property. After that the item appears as ТР1_Т and the
			// configuration is modified.
			select(device);
			((CDevice) device.CfgNode).GeneratePrefix = true;
			Call(form, "propertyGrid_PropertyValueChanged", null, new PropertyValueChangedEventArgs(new ChangedItem("GeneratePrefix"), false));
			Assert.NotNull(node("Шина M4.ТЕП-40.ТР1.ТР1_Т"));
			Assert.True(cfg.Modified);

			select(root);
			Handler(form, "collapseAllToolStripMenuItem_Click");
			Assert.False(root.TreeNodeAdv.IsExpanded);
		}

		/// <summary>
		/// A property grid entry for the handler that reacts to a property's name.
		/// </summary>
		class ChangedItem : GridItem {
			readonly string name;
			public ChangedItem(string name) { this.name = name; }
			public override GridItemCollection GridItems => null;
			public override GridItemType GridItemType => GridItemType.Property;
			public override string Label => name;
			public override GridItem Parent => null;
			/// <summary>
			/// The descriptor is looked up on CDevice by the given name. The other members give
			/// only null or fixed values.
			/// </summary>
			public override System.ComponentModel.PropertyDescriptor PropertyDescriptor => System.ComponentModel.TypeDescriptor.GetProperties(typeof(CDevice))[name];
			public override object Value => null;
			public override bool Select() => true;
		}

		[Fact]
		public void RunStopAndShutdownShowInTheStatusBar() {
			// File open is disabled while the server runs, and the stop shows after a tick.
			// Shutdown from the window passes its own reason to ShutdownHandler, which is waited
			// for by pumping messages for up to 2 seconds.
			Assert.Equal("OPC сервер: остановлен", status("statusLabelOpc"));
			run();
			Assert.Equal("OPC сервер: выполняется", status("statusLabelOpc"));
			Assert.Equal("DA клиентов: 0", status("statusLabelDA"));
			Assert.False(Field<Crad.Windows.Forms.Actions.Action>(form, "actionFileOpen").Enabled);
			Handler(form, "actionServerStop_Execute");
			tick();
			Assert.Equal("OPC сервер: остановлен", status("statusLabelOpc"));
			string reason = null;
			DataServer.ShutdownHandler = r => reason = r;
			Handler(form, "actionShutdown_Execute");
			for (int i = 0; i < 20 && reason == null; i++) Pump(100);
			Assert.Equal("по команде пользователя", reason);
		}

		[Fact]
		public void ReadsSelectedItemsAndWritesOne() {
			run();
			var t = node("Шина M4.ПЕТ-45.ТР1.Т");
			var du = node("Шина СПСеть.ГЕТ-60.т1.ду");
			select(t, du);
			Handler(form, "actionRead_Execute");
			// A read of both selected nodes shows GOOD and the unit for T and 50 for ду. The write
			// dialog's value 7 is then written and shown on the node.
			Assert.Equal("GOOD", t.Quality);
			Assert.Equal("°C", t.EU);
			Assert.Equal("50", du.Value);

			var hour = node("Шина M4.ПЕТ-45.ОБЩ.ЧР");
			select(hour);
			Answer("WriteValueForm", f => { ((WriteValueForm) f).Value = "7"; f.DialogResult = DialogResult.OK; });
			Handler(form, "actionWrite_Execute");
			Assert.Equal("7", hour.Value);

			// 31 is out of range for ЧР and serial is protected. Each refusal is shown in a
			// message box whose text is checked.
			Answer("WriteValueForm", f => { ((WriteValueForm) f).Value = "31"; f.DialogResult = DialogResult.OK; });
			var refused = AnswerMessage(DialogResult.OK);
			Handler(form, "actionWrite_Execute");
			Assert.Equal("ошибка записи: недопустимое значение", refused());
			select(node("Шина M4.ПЕТ-45.ОБЩ.serial"));
			Answer("WriteValueForm", f => f.DialogResult = DialogResult.OK);
			refused = AnswerMessage(DialogResult.OK);
			Handler(form, "actionWrite_Execute");
			Assert.Equal("ошибка записи: защита", refused());
		}

		[Fact]
		public void ReadsAnArchiveForAnIntervalAndShowsIt() {
			run();
			var archive = node("Шина СПСеть.ГЕТ-60.т1.АЧ");
			select(archive);
			var now = DateTime.Now;
			// The interval runs from three hours back to now, off the hour bounds, so three hourly
			// records fall inside. With now at 14:20, the interval 11:20 to 14:20 holds 12:00,
			// 13:00 and 14:00.
			Answer("TimeEntryForm", f => {
				var bounds = All(f).OfType<DateTimePicker>().ToArray();
				bounds[0].Value = now.AddHours(-3);
				bounds[1].Value = now;
				f.DialogResult = DialogResult.OK;
			});
			Handler(form, "actionRead_Execute");
			Assert.Equal("S_OK", archive.Quality);
			// The node's value is the whole series, and its text gives the record count.
			var series = Assert.IsType<MyHDASeries>(archive.Value);
			Assert.Equal(3, series.Data.Count);
			Assert.Equal("[3 значений]", archive.Value.ToString());

			int rows = -1;
			Answer("ViewHDAResults", f => { rows = All(f).OfType<DataGridView>().Single().Rows.Count; f.Close(); });
			// A double click on the archive node opens the results view, whose grid has one row
			// per record.
			Call(form, "cfgView_NodeMouseDoubleClick", view, new TreeNodeAdvMouseEventArgs(new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)) { Node = archive.TreeNodeAdv });
			Assert.Equal(3, rows);
		}

		[Fact]
		public void MessageLogShowsEventsKeepsItsCapAndTheTraceSetting() {
			run();
			var log = Field<System.Data.DataTable>(form, "logTable");
			// The start is logged with the window's own reason. Copy puts the selected rows on the
			// clipboard, and Clear empties the table.
			Assert.Contains(log.Rows.Cast<System.Data.DataRow>(), r => (string) r["message"] == "сервер запущен по команде пользователя");
			var grid = Field<DataGridView>(form, "logGridView");
			grid.SelectAll();
			Handler(form, "copyToolStripMenuItem_Click");
			Assert.Contains("сервер запущен по команде пользователя", Clipboard.GetText());
			Handler(form, "actionClearLog_Execute");
			Assert.Equal(0, log.Rows.Count);

			// 510 events go into a log capped at 500. The oldest ten, e0 to e9, are dropped and a
			// first row says that only the last 500 are shown, so row 1 holds e10 and the count is
			// 501.
			for (int i = 0; i < 510; i++) form.OnLogEvent(new ServerEvent { TimeStamp = DateTime.Now, Message = "e" + i, Entity = "", ExtendedInfo = "" });
			Assert.Equal(501, log.Rows.Count);
			Assert.Equal("показаны последние 500 событий", log.Rows[0]["message"]);
			Assert.Equal("e10", log.Rows[1]["message"]);

			var trace = Field<Crad.Windows.Forms.Actions.Action>(form, "actionShowTrace");
			// The trace action saves MinLogLevel as Trace when checked and as Debug when
			// unchecked.
			trace.Checked = true;
			Handler(form, "actionShowTrace_Execute");
			Assert.Equal("Trace", Loader.getExeConfig().AppSettings.Settings["MinLogLevel"].Value);
			trace.Checked = false;
			Handler(form, "actionShowTrace_Execute");
			Assert.Equal("Debug", Loader.getExeConfig().AppSettings.Settings["MinLogLevel"].Value);
		}

		[Fact]
		public void TrayNoticeOncePerDayRestoreAndAbout() {
			var exe = Loader.getExeConfig();
			// With no LastNotification saved, the first minimize stores today's date in round-trip
			// form. A second minimize on the same day leaves the stored value unchanged.
			exe.AppSettings.Settings.Remove("LastNotification");
			exe.Save();
			Call(form, "minimizeToTray", "сервер запущен", 100);
			Assert.True(Field<NotifyIcon>(form, "trayIcon").Visible);
			Assert.False(form.ShowInTaskbar);
			var shown = Loader.getExeConfig().AppSettings.Settings["LastNotification"].Value;
			Assert.Equal(DateTime.Now.Date, DateTime.Parse(shown, null, System.Globalization.DateTimeStyles.RoundtripKind).Date);
			Call(form, "minimizeToTray", "снова", 100);
			Assert.Equal(shown, Loader.getExeConfig().AppSettings.Settings["LastNotification"].Value);
			// showUi brings the window back from minimized and into the taskbar. The about box's
			// first label holds the product name.
			Handler(form, "showUi");
			Assert.NotEqual(FormWindowState.Minimized, form.WindowState);
			Assert.True(form.ShowInTaskbar);

			string product = null;
			Answer("AboutBox", f => { product = All(f).First(c => c is Label).Text; f.DialogResult = DialogResult.OK; });
			Handler(form, "helpAboutAction_Execute");
			Assert.Equal(Application.ProductName, product);
			// The window's own program shows its version as it is set, with no source revision.
			Assert.Equal("1.0.0", System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(typeof(MainForm).Assembly).InformationalVersion);
		}

		[Fact]
		public void CommMonitorListsFramesFiltersAndDecodes() {
			run();
			// Start opens a MonitorForm, and the finally block stops the monitor even when an
			// assertion fails.
			CommMonitor.Start();
			try {
				var monitor = Application.OpenForms.OfType<MonitorForm>().Single();
				select(node("Шина СПСеть.ГЕТ-60.т1.ду"), node("Шина M4.ПЕТ-45.ОБЩ.ИД"));
				Handler(form, "actionRead_Execute");
				// Two timer ticks around a 400 ms pump collect the frames sent and received during
				// the read. Rows with an empty dataLen are not frames.
				Handler(monitor, "timer_Tick");
				Pump(400);
				Handler(monitor, "timer_Tick");
				var table = Field<System.Data.DataTable>(monitor, "eventsTable");
				var frames = table.DefaultView.Cast<System.Data.DataRowView>().Where(r => r["dataLen"] as string != "").ToList();
				Assert.Contains(frames, r => ((Galsanor.Comms.Connections.Connection.MonitorEvent) r[0]).evtType == Galsanor.Comms.Connections.Connection.MonitorEventType.EVT_TX);
				Assert.Contains(frames, r => ((Galsanor.Comms.Connections.Connection.MonitorEvent) r[0]).evtType == Galsanor.Comms.Connections.Connection.MonitorEventType.EVT_RX);

				string titles = string.Join("|", frames.Select(r => {
					// interpretPacket is private and returns a title and details through its
					// second and third arguments. " crc" is added when the details show a CRC16
					// value. Both protocols' frames must therefore decode with a CRC, and no title
					// may contain FAIL.
					var args = new object[] { r, null, null };
					monitor.GetType().GetMethod("interpretPacket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(monitor, args);
					return (string) args[1] + (((string) args[2]).Contains("CRC16 0x") || ((string) args[2]).Contains("CRC16: 0x") ? " crc" : "");
				}));
				Assert.Contains("--- магистральный протокол СПСеть --- crc", titles);
				Assert.Contains("--- протокол M4 --- crc", titles);
				Assert.DoesNotContain("FAIL", titles);

				var combo = Field<ToolStripComboBox>(monitor, "filterComboBox");
				// Dropping down the filter fills its list with three entries. Choosing the second
				// keeps only the rows whose address equals its text.
				Call(combo, "OnDropDown", EventArgs.Empty);
				Assert.Equal(3, combo.Items.Count);
				combo.SelectedIndex = 1;
				Assert.True(table.DefaultView.Count < table.Rows.Count);
				Assert.All(table.DefaultView.Cast<System.Data.DataRowView>(), r => Assert.Equal(combo.Text, r["address"]));
			} finally {
				CommMonitor.Stop();
			}
		}
	}
}
