/*
 * The main configurator window. It opens a WCF channel to the server's control endpoint and loads
 * the server's current configuration (a CConfig tree of CNode elements). It mirrors that tree into
 * a TreeViewAdv model of AdvNode wrappers and lets the user edit it, with a property grid beside
 * the tree and a bounded log grid below. ShowInTree links each AdvNode and CNode through their Tag
 * fields and gives collapsed branches a placeholder child; cfgView_Expanding swaps that
 * placeholder for real children on demand. A 250 ms poll fetches server state, client counts and
 * queued log events. When the state changes, updateControls recomputes what is enabled and
 * visible. While the server runs, reads and writes are packed into IOTask objects and executed on
 * a BackgroundWorker behind a modal WaitForm, and the results are written back onto the tree
 * nodes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Configuration;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.ServiceModel;
using System.Globalization;
using System.Data;
using System.IO;

using Galsanor.Config;
using Galsanor.Core;
using Galsanor.WinUtils;
using Galsanor.Comms;
using Galsanor.Comms.Win;
using Galsanor.Meters;

using Aga.Controls.Tree;

namespace Galsanor.DAS.UI
{
    [CallbackBehavior(UseSynchronizationContext=false)]
    public partial class MainForm : Form
    {
        /// <summary>
        /// The configuration being edited. Init never leaves it null, because it falls back to an
        /// empty CConfig. Every file action replaces it, and most UI code reads FileName and
        /// Modified from it directly.
        /// </summary>
        Config.CConfig cfg;

        /// <summary>
        /// Text of the marker row that OnLogEvent puts at the top of the log once it reaches
        /// MAX_LOG_ROWS. It is also compared against row 0 so the marker is inserted only once.
        /// </summary>
        string logStrippedWarning = string.Format("показаны последние {0} событий", MAX_LOG_ROWS);

        /// <summary>
        /// The last state reported by the server poll. It starts at Диагностика, so the first poll
        /// that reports a different state counts as a change and runs updateControls. This value
        /// gates run and stop, file editing, the runtime columns, and whether closing the window
        /// hides it to the tray.
        /// </summary>
        OpcServerState lastServerState = OpcServerState.Диагностика;

        /// <summary>
        /// Recent-files list attached to the "Недавние" menu item. It is updated and written back
        /// to the app settings after each successful open, MRU load or save.
        /// </summary>
        JWC.MruStripMenu mruStripMenu;
        /// <summary>
        /// Channel to the server's control endpoint, opened in Init. When it closes or faults, this
        /// form closes. The UI thread and the IO worker thread both use it.
        /// </summary>
        internal Galsanor.Core.IServerControl srvProxy;
        /// <summary>
        /// Model bound to cfgView. ShowConfig clears and rebuilds it from cfg.
        /// </summary>
        private TreeModel treeModel;
        /// <summary>
        /// Set only after a user close is confirmed, so MainForm_Resize stops showing the tray icon
        /// while the form goes away.
        /// </summary>
        private bool formClosing = false;
        /// <summary>
        /// Property grid width captured in MainForm_Shown. While the server is stopped,
        /// updatePropertyGridVisibility uses it to give the grid its original share of the form.
        /// </summary>
        int propGridDefaultWidth;
        /// <summary>
        /// Created on the first HDA read and kept, so later HDA reads reuse the same dialog object.
        /// </summary>
        private TimeEntryForm timeEntryForm;

        /// <summary>
        /// The most recently constructed form. Static helpers such as ShowInTree use it to reach
        /// treeImageList.
        /// </summary>
        public static MainForm instance 
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds the window in a fixed order. It publishes the instance, creates designer
        /// controls, sets icons and size, and builds the log table. Init then connects to the
        /// server and loads cfg. The tree model is attached last, and ShowConfig fills it once the
        /// form is shown.
        /// </summary>
        public MainForm()
        {
            // Assigned before anything else so the static helpers can find this form even while
            // construction is still running.
            MainForm.instance = this;
            
            this.InitializeComponent();

            // The window and the tray both use the icon associated with the running executable.
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.trayIcon.Icon = this.Icon;

            this.Width = 1024;
            this.Height = 768;

            // The message pane starts collapsed. It opens on the first logged row, on server
            // start, or through actionShowLog.
            this.splitContainer_Main_Msg.Panel2Collapsed = true;

            // Places the server toolbar 10 px to the right of the tree toolbar, on the same row.
            Point serverToolLoc = new Point(toolStripTree.Location.X + toolStripTree.Size.Width+10, toolStripTree.Location.Y);
            toolStripServer.Location = serverToolLoc;

            // init log table shown in the message grid:

            logTable = new DataTable();
            // Column names are taken from each grid column's DataPropertyName (timestamp, class,
            // facility, entity, message, extinfo), so the bound grid finds them by name.
            // ConfigMessageProcessor and OnLogEvent add their value arrays in exactly this column
            // order.
            logTable.Columns.Add(this.timeColumn.DataPropertyName, typeof(DateTime));
            logTable.Columns.Add(this.msgClassColumn.DataPropertyName, typeof(string));
            logTable.Columns.Add(this.facilityColumn.DataPropertyName, typeof(string));
            logTable.Columns.Add(this.entityColumn.DataPropertyName, typeof(string));
            logTable.Columns.Add(this.messageColumn.DataPropertyName, typeof(string));
            logTable.Columns.Add(this.extInfoColumn.DataPropertyName, typeof(string));

            // Binding the grid to the table means every row added to logTable shows up at once and
            // raises dataGridView_RowsAdded.
            this.logGridView.DataSource = logTable;
            // init configuration:
            this.Init();
                        
            // The model is attached after Init, so cfg already exists when ShowConfig first reads
            // it.
            treeModel = new TreeModel();
            cfgView.Model = treeModel;

            // One tooltip provider is shared by the name and value columns. It shows the node's
            // NamePath.
            var nodeTooltip = new CNodeTooltipProvider();
            nodeName.ToolTipProvider = tagValue.ToolTipProvider = nodeTooltip;

            // The menu item for the exchange monitor shows Ctrl+Alt+M as its shortcut; CommMonitor
            // registers the key handling.
            CommMonitor.RegisterCtrlAltM();
        }

        /// <summary>
        /// Connects to the server and loads whatever configuration the server reports. Any load
        /// failure is shown to the user and replaced by an empty configuration, so the form always
        /// has a cfg afterwards. It also restores the trace toggle from the exe config.
        /// </summary>
        void Init()
        {
            var instanceContext = new InstanceContext(this);
            // The control endpoint address, as Loader builds it for the "control" service.
            string srvAddress = Loader.GetServerUri(null, "control");

            // The factory uses Loader's shared net.tcp binding. The endpoint's object-graph limit
            // is adjusted through Loader before any channel is created, so the channel gets the
            // setting.
            ChannelFactory<Galsanor.Core.IServerControl> srvFactory = new ChannelFactory<IServerControl>(Loader.netTcpBinding);
            Loader.SetMaxItemsInObjectGraph(srvFactory.Endpoint);
            // The proxy is opened explicitly here. If the open fails, the exception leaves the
            // constructor and no form is built.
            this.srvProxy = srvFactory.CreateChannel(new EndpointAddress(srvAddress));
            ((IClientChannel)this.srvProxy).Open();

            // Polling starts right after the channel opens. Each tick brings state, client counts
            // and pending log events.
            timerPollSrvState.Enabled = true;

            ((IClientChannel)srvProxy).Closed += new EventHandler(serverChannel_Closed);
            ((IClientChannel)srvProxy).Faulted += new EventHandler(serverChannel_Faulted);
            // Registers this UI with the server before the configuration file name is requested.
            srvProxy.UI_RegisterClient();

            // load configuration:
            try
            {
                // Asks the server which file it currently uses, so the editor opens the same
                // configuration. An empty name skips loading.
                string cfgFile = this.srvProxy.CurrentConfigFile;
                if (!string.IsNullOrEmpty(cfgFile))
                    this.cfg = new Galsanor.Config.CConfig(cfgFile, this.ConfigMessageProcessor);
            }
            catch (System.Exception exception)
            {
                // The warning joins the outer message and, when present, the inner exception's
                // message on separate lines.
                string errMessage = "ошибка загрузки файла конфигурации\r\n" + exception.Message;
                if (exception.InnerException != null && !string.IsNullOrEmpty(exception.InnerException.Message))
                    errMessage += "\r\n" + exception.InnerException.Message;
                MessageBox.Show(errMessage, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.cfg = null;
            }
            // cfg is null here when the server has no file or loading failed. An empty CConfig
            // keeps every later cfg.FileName and cfg.Modified read valid.
            if (this.cfg == null)
                this.cfg = new Galsanor.Config.CConfig(this.ConfigMessageProcessor);

            // The MRU menu calls OnMruItemClick with the chosen file name.
            this.mruStripMenu = new JWC.MruStripMenu(mruListMenuItem, this.OnMruItemClick);

            // MinLogLevel is the value actionShowTrace_Execute saves. The trace check box is on
            // only if the value is exactly "Trace". If the key is missing, the action keeps its
            // designer state.
            System.Configuration.Configuration exeCfg2 = Loader.getExeConfig();
            KeyValueConfigurationCollection exeCfg2Settings = exeCfg2.AppSettings.Settings;
            if (exeCfg2Settings["MinLogLevel"] != null)
                this.actionShowTrace.Checked = exeCfg2Settings["MinLogLevel"].Value == CommsLogLevel.Trace.ToString();
        }

        /// <summary>
        /// Callback handed to every CConfig. Each configuration message becomes a Warn row with
        /// facility ЛОГИКА, stamped with the local time, in logTable's column order.
        /// </summary>
        private void ConfigMessageProcessor(string Entity, string Message, string extendedInfo)
        {
            this.logTable.Rows.Add(new object[] { DateTime.Now, CommsLogLevel.Warn, Galsanor.Core.Facilities.ЛОГИКА, Entity, Message, extendedInfo });
        }
        
        /// <summary>
        /// Decides the start-up presentation. The window hides to the tray when the server was
        /// auto-started. The "close configurator" action exists only when DasMain.serverLoadedFlag
        /// is null. The restore timer runs only when DasMain.uiLoaded exists.
        /// </summary>
        void MainForm_Load(object sender, EventArgs e)
        {
            // The balloon text is passed with a 1500 ms display time; minimizeToTray still limits
            // balloons to one per day.
            if (DasMain.autoStarted)
                this.minimizeToTray("сервер запущен", 1500);

            // Enabled and Visible get the same value, so the action's menu and tray items
            // disappear entirely when it is not allowed.
            this.actionFileExitUI.Enabled = this.actionFileExitUI.Visible = DasMain.serverLoadedFlag == null;
            // timerRestoreWatch_Tick reads DasMain.uiLoaded on every tick, so the timer must stay
            // off when that handle is null.
            timerRestoreForm.Enabled = DasMain.uiLoaded != null;
        }

        /// <summary>
        /// Runs once layout is final. It captures the grid width, builds the tree, and then
        /// computes controls and title.
        /// </summary>
        void MainForm_Shown(object sender, EventArgs e)
        {
            // Must be captured before updateControls, which calls updatePropertyGridVisibility,
            // uses this width to position the splitter.
            this.propGridDefaultWidth = propertyGrid.Width;
            this.ShowConfig();
            updateControls();
            updateTitle();
            // Sets the property grid's description area to six lines through reflection. A false
            // result is ignored and leaves the default size.
            resizePropGridDescriptionArea(ref propertyGrid, 6);
        }

        /// <summary>
        /// Hides the window to the tray and may show a balloon. A balloon appears at most once per
        /// calendar day. For example, if LastNotification holds today at 09:00, a call at 17:00
        /// shows nothing; the first call on the next day shows the balloon and stores the new time.
        /// Empty text or a negative time skips the balloon without touching the setting.
        /// </summary>
        private void minimizeToTray(string balloonText, int balloonShowTime)
        {
            // Minimizing with ShowInTaskbar off is the combination MainForm_Resize treats as "in
            // tray"; showUi undoes all three settings.
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.trayIcon.Visible = true;

            // This local cfg is the exe Configuration. It shadows the form's configuration field
            // inside this method.
            Configuration cfg = Loader.getExeConfig();
            var appSettings = cfg.AppSettings;
            KeyValueConfigurationCollection exeCfgSettings = appSettings.Settings;
            KeyValueConfigurationElement confElement = exeCfgSettings["LastNotification"];
            bool notificationShouldBeShown = true;
            // With no stored value, the balloon is allowed.
            if (confElement != null && confElement.Value != null)
            {
                // The value is parsed with the same round-trip "o" format that is written below.
                // Only its date part is compared with today's date.
                DateTime lastNotification = DateTime.ParseExact(confElement.Value, "o", CultureInfo.InvariantCulture).Date;
                notificationShouldBeShown = lastNotification != DateTime.Now.Date;
            }

            // All three conditions must hold. The timestamp is written only when a balloon was
            // actually shown.
            if (!String.IsNullOrEmpty(balloonText) && (balloonShowTime >= 0) && notificationShouldBeShown)
            {
                trayIcon.BalloonTipText = balloonText;
                trayIcon.ShowBalloonTip(balloonShowTime);

                // The key is created if missing and then set immediately, so the empty value is
                // never saved.
                if (cfg.AppSettings.Settings["LastNotification"] == null)
                {
                    cfg.AppSettings.Settings.Add("LastNotification", "");
                }
                // Stores the current local time in round-trip form and saves the exe config file
                // right away.
                cfg.AppSettings.Settings["LastNotification"].Value = DateTime.Now.ToString("o");
                cfg.Save();
            }
        }

        /// <summary>
        /// Channel events may arrive off the UI thread. BeginInvoke queues Close on the form's
        /// thread without blocking the channel.
        /// </summary>
        void serverChannel_Closed(object sender, EventArgs e)
        {
            BeginInvoke(new Action(this.Close));
        }

        /// <summary>
        /// A faulted channel cannot be used again, so the form is closed the same way as for a
        /// closed channel.
        /// </summary>
        void serverChannel_Faulted(object sender, EventArgs e)
        {
            BeginInvoke(new Action(this.Close));
        }

        /// <summary>
        /// Restores the window from the tray. With ShowInTaskbar back on, the next Resize hides the
        /// tray icon.
        /// </summary>
        void showUi(object sender, System.EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.ShowInTaskbar = true;
            this.Activate();
        }

        /// <summary>
        /// The tray icon shows only while minimized with no taskbar button and no close or dispose
        /// in progress. Minimizing with the title-bar button keeps the taskbar button, so no tray
        /// icon appears.
        /// </summary>
        void MainForm_Resize(object sender, EventArgs e)
        {
            // The IsDisposed, Disposing and formClosing checks keep the icon from reappearing
            // while the form is closing.
            trayIcon.Visible = !this.IsDisposed && !this.Disposing && !formClosing && WindowState == FormWindowState.Minimized && !ShowInTaskbar;
            // The splitter is recalculated only for visible sizes, matching the condition inside
            // updatePropertyGridVisibility.
            if (WindowState != FormWindowState.Minimized)
                this.updatePropertyGridVisibility();
        }

        /// <summary>
        /// Adds leaf under parent in the model, then looks up the TreeNodeAdv the view created for
        /// it and stores it on the leaf. ShowInTree reads leaf.TreeNodeAdv, so this call must come
        /// first.
        /// </summary>
        internal static TreeNodeAdv modelAddChildNode(TreeViewAdv trv, AdvNode parent, AdvNode leaf)
        {
            // Adding to the model is what makes the view create the row that FindNode locates
            // next.
            parent.Nodes.Add(leaf);
            // The TreePath is built from the leaf's model ancestry, so this lookup only works
            // after the Add above.
            leaf.TreeNodeAdv = trv.FindNode(leaf.TreePath);
            return leaf.TreeNodeAdv;
        }

        /// <summary>
        /// Rebuilds the whole tree from cfg. A root AdvNode wraps the configuration, its direct
        /// children are created eagerly, and deeper levels arrive through placeholders. The root
        /// and the first level are expanded, and the root is then selected so the property grid
        /// shows it.
        /// </summary>
        private void ShowConfig()
        {
            using (new WaitCursor())
            {
                // Old AdvNodes are dropped. Their CNodes are relinked when ShowInTree runs for the
                // new nodes.
                treeModel.Nodes.Clear();
                cfgView.BeginUpdate();
                var cfgRootNode = new AdvNode(this.cfg);
                treeModel.Nodes.Add(cfgRootNode);
                // The root's TreeNodeAdv is found after the model add, the same way
                // modelAddChildNode does it for children.
                cfgRootNode.TreeNodeAdv = cfgView.FindNode(new TreePath(cfgRootNode));
                ShowInTree(cfgView, cfgRootNode, false, false);
                // Replaces the root's placeholder from ShowInTree with one node per top-level
                // element. Each of those gets its own placeholder if it has leaves.
                CreateBranchSubnodes(cfgRootNode, cfgView, false, false);
                // The root's children are already real, so expanding it loads nothing further.
                cfgRootNode.TreeNodeAdv.IsExpanded = true;

                // Expanding a first-level element goes through cfgView_Expanding, which swaps that
                // element's placeholder for its real children.
                foreach (AdvNode systemElement in cfgRootNode.Nodes)
                    systemElement.TreeNodeAdv.IsExpanded = true;

                cfgView.EndUpdate();

                // Selecting the root raises SelectionChanged, which fills the property grid and
                // refreshes the controls.
                cfgView.SelectedNode = cfgRootNode.TreeNodeAdv;
            }
        }

        /// <summary>
        /// Produces "Product - [name]" with " *" appended while cfg is modified. For example, an
        /// edited unnamed configuration gives "Product - [новая конфигурация] *".
        /// </summary>
        private void updateTitle()
        {
            string configName = !string.IsNullOrEmpty(cfg.FileName) ? cfg.FileName : "новая конфигурация";
            Text = this.ProductName + " - [" + configName + "]";
            if (cfg.Modified)
                Text = Text + " *";
        }

        delegate void updateClientCountDelegate(int nDA, int nHDA);

        /// <summary>
        /// Writes the DA and HDA client counts to the status bar. If called off the UI thread, it
        /// re-queues itself with BeginInvoke and returns. From the poll timer it runs directly.
        /// </summary>
        void UpdateClientCount(int daCount, int hdaCount)
        {
            // A background caller does not wait here, because BeginInvoke returns before the
            // labels change.
            if (this.InvokeRequired)
            {
                updateClientCountDelegate d = new updateClientCountDelegate(UpdateClientCount);
                this.BeginInvoke(d, new object[] { daCount, hdaCount });
                return;
            }

            this.statusLabelDA.Text = "DA клиентов: " + daCount.ToString();
            this.statusLabelHDA.Text = "HDA клиентов: " + hdaCount.ToString();

        }

        /// <summary>
        /// Recursively copies the branch with its leafs into dst. If useCheckState is set, unchecked nodes are skipped
        /// </summary>
        /// <param name="src">source node</param>
        /// <param name="parentState">check state used when src has no tree node</param>
        /// <param name="dst">destination node</param>
        /// <param name="level">recursion depth, 0 for src itself</param>
        /// <param name="newItems">receives the copies made on the first level</param>
        /// <param name="useCheckState">skip unchecked nodes</param>
        private void copyBranch(CNode src, CheckState parentState, CNode dst, int level, List<CNode> newItems, bool useCheckState)
        {
            
            // The check state comes from the AdvNode linked through src.Tag. A CNode with no tree
            // node inherits its parent's state, so an unexpanded branch follows its nearest shown
            // ancestor.
            CheckState curCheckState = (src.Tag is AdvNode)? ((AdvNode)src.Tag).CheckState : parentState;
            if (useCheckState && curCheckState == CheckState.Unchecked)
                return;

            // Level 0 is src itself and is never copied; only its descendants go into dst. For
            // example, if src A has child B, which has child C, then B goes under dst as B' and C
            // goes under B'.
            if (level != 0)
            {
                // A null copy skips this node and its whole subtree.
                CNode cn = src.CreateCopy(dst);
                if (cn == null)
                    return;
                // Bus copies take the source's name before uniqueness is enforced.
                if (cn is CBus4 || cn is CBus6)
                    cn.Name = src.Name;
                cn.ConstrainNameUniqueness();
                dst.Leafs.Add(cn);
                // Only level-1 copies are reported. Callers create tree nodes just for these, and
                // deeper copies appear later through placeholders.
                if (level == 1)
                    newItems.Add(cn);
                dst = cn;
            }
            if (src.Leafs != null)
            {
                foreach (CNode childCN in src.Leafs)
                {
                    copyBranch(childCN, curCheckState, dst, level + 1, newItems, useCheckState);
                }
            }
        }

        /// <summary>
        /// Builds the "add element" drop-down from the reference configuration's template at the
        /// selected node's KeyPath. Each template child becomes a menu item tagged with that
        /// template CNode, and clicking it runs addTagClick. With no single selection, no linked
        /// CNode, or no template children, the previous items stay.
        /// </summary>
        private void addElement_Opening(object sender, EventArgs e)
        {
            if (cfgView.SelectedNodes.Count != 1)
                return;
            AdvNode mn;
            mn = this.cfgView.SelectedNodes[0].Tag as AdvNode;
            if (mn == null || mn.CfgNode == null)
                return;

            // Templates are looked up by the selected node's KeyPath, so every node with the same
            // key path offers the same choices.
            CNode cn = Galsanor.Config.ReferenceConfig.Items[mn.CfgNode.KeyPath];

            if (cn.Leafs == null)
                return;

            List<ToolStripItem> toolItems = new List<ToolStripItem>();

            // The list is rebuilt on every opening and replaces whatever the drop-down held
            // before, including the designer's placeholder separator.
            foreach (CNode childCN in cn.Leafs)
            {
                ToolStripItem newItem = new ToolStripMenuItem(childCN.Name);
                newItem.Tag = childCN;
                newItem.Click += new EventHandler(this.addTagClick);
                newItem.ToolTipText = childCN.Description;
                // The icon is looked up by BitmapName in treeImageList. A missing key gives a null
                // image and a text-only item.
                newItem.Image = treeImageList.Images[childCN.BitmapName];
                toolItems.Add(newItem);
            }

            // The sender is matched on its exact type because the same handler serves toolbar
            // drop-down buttons and menu items.
            if (sender.GetType() == typeof(ToolStripDropDownButton))
            {
                ((ToolStripDropDownButton)sender).DropDownItems.Clear();
                ((ToolStripDropDownButton)sender).DropDownItems.AddRange(toolItems.ToArray());
            }
            else if (sender.GetType() == typeof(ToolStripMenuItem))
            {
                ((ToolStripMenuItem)sender).DropDownItems.Clear();
                ((ToolStripMenuItem)sender).DropDownItems.AddRange(toolItems.ToArray());
            }

        }

        /// <summary>
        /// Copies the clicked template under the selected node. The new CNode goes into the
        /// configuration first, then a new AdvNode is linked into the model and selected, and
        /// controls and title are refreshed. A null copy changes nothing.
        /// </summary>
        private void addTagClick(object sender, EventArgs e)
        {
            if (this.cfgView.SelectedNodes.Count != 1)
                return;
            TreeNodeAdv tn = this.cfgView.SelectedNodes[0];
            if (tn == null || !(tn.Tag is AdvNode))
                return;

            ToolStripItem toolItem = sender as ToolStripItem;
            AdvNode parentMn = (AdvNode)tn.Tag;

            CNode srcCN = (CNode) toolItem.Tag;

            CNode curCN = ((AdvNode)tn.Tag).CfgNode;

            // The copy is made against curCN, the node it will be added under.
            CNode newCN = srcCN.CreateCopy(curCN);

            if (newCN != null)
            {
                if (newCN is CBus4 || newCN is CBus6)
                    newCN.Name = srcCN.Name;

                // Expanding first turns a placeholder into the real children through
                // cfgView_Expanding, so the new node is appended beside real siblings.
                if (!tn.IsExpanded)
                    tn.IsExpanded = true;
                // Uniqueness is enforced before the Add, so the name is settled when the node
                // joins Leafs.
                newCN.ConstrainNameUniqueness();
                // The configuration tree is changed before the model, so ShowInTree sees the new
                // CNode's final state.
                curCN.Leafs.Add(newCN);
                AdvNode mn = new AdvNode(newCN);
                modelAddChildNode(cfgView, parentMn, mn);
                ShowInTree(cfgView, mn, false, false);
                cfgView.ClearSelection();
                mn.TreeNodeAdv.IsSelected = true;
                updateControls();
                updateTitle();
            }
        }

        /// <summary>
        /// Returns true when the caller may discard or replace the current configuration. That
        /// happens when nothing is modified, when the user chooses No, or when the user chooses Yes
        /// and the save cleared Modified. Cancel returns false.
        /// </summary>
        private bool AskSaveConfig()
        {
            if (cfg.Modified)
            {
                DialogResult res = MessageBox.Show("Конфигурация сервера не сохранена\r\nCохранить изменения?", 
                    Application.ProductName, 
                    MessageBoxButtons.YesNoCancel, 
                    MessageBoxIcon.Question);
                // Yes on an unnamed configuration goes through Save As. If that dialog is
                // dismissed, Modified stays set and the method returns false.
                if (res == DialogResult.Yes)
                {
                    this.actionFileSave_Execute(null, null);
                    // The result depends on whether the save actually happened, not just on the
                    // user's answer.
                    return !cfg.Modified;
                }
                else if (res == DialogResult.No)
                    return true;
                else if (res == DialogResult.Cancel)
                    return false;
            }
            // Also reached for any other dialog result while modified.
            return true;
        }


        /// <summary>
        /// Refreshes an AdvNode from its CNode and links the two through their Tag fields. It sets
        /// the text (a channel shows its Key in reference view, otherwise the Name) and the image,
        /// with a "blank" fallback. A collapsed node's children are replaced by at most one
        /// placeholder, AdvNode(null). node.TreeNodeAdv must already be set.
        /// </summary>
        internal static void ShowInTree(TreeViewAdv trv, AdvNode node, bool AddFakeLeaf, bool RefView)
        {
            CNode cn = node.CfgNode;
            // RefView is the reference view: there a channel is labelled by its key, while the
            // main tree always shows names.
            node.Text = RefView && cn is CChannel ? cn.Key : cn.Name;
            string imgKey;
            // In the main tree a bus's icon key is its connection type's name; keys with no image
            // fall back to blank below.
            if (cn.NodeType == NodeType.Bus && !RefView)
                imgKey = (cn as CBus).ConnectionType.ToString(); 
            else
                imgKey = cn.BitmapName; 

            // Any key missing from treeImageList falls back to "blank", so every node has a valid
            // image key.
            if (!instance.treeImageList.Images.ContainsKey(imgKey))
                imgKey = "blank";

            node.ImageKey = imgKey;
            // This two-way link is what the property grid handler, tooltips and copyBranch use to
            // go from CNode to AdvNode and back.
            node.Tag = cn;
            cn.Tag = node;

            //handle faked leaf node (i.e. node with subnodes that are to be filled on node expansion)
            if (!node.TreeNodeAdv.IsExpanded)
            {
                // Clearing drops any children loaded earlier, so the branch is rebuilt from the
                // CNode the next time it expands. For example, a collapsed node with three leaves
                // ends up with one placeholder, and expanding it creates three nodes.
                node.Nodes.Clear();
                int leafCount = 0;
                if (cn.Leafs != null)
                    leafCount = cn.Leafs.Count;
                // && binds before ||. A placeholder is added when the CNode has leaves, or when
                // AddFakeLeaf is set and the node is not a tag.
                if (leafCount > 0 || AddFakeLeaf && cn.NodeType != NodeType.Tag)
                {
                    AdvNode mnFake = new AdvNode(null);
                    node.Nodes.Add(mnFake);
                    mnFake.ImageKey = "blank";
                }
            }
        }

        /// <summary>
        /// Replaces node's children with one AdvNode per CNode leaf. Each is linked, given its own
        /// placeholder when it has leaves, and given the parent's check state. BeginUpdate and
        /// EndUpdate group the changes into one repaint.
        /// </summary>
        internal static void CreateBranchSubnodes(AdvNode node, TreeViewAdv trv, bool AddFakeLeaf, bool RefView)
        {
            trv.BeginUpdate();
            node.Nodes.Clear();
            // Leafs is read without a null check, so callers only pass nodes whose CNode has a
            // leaf list.
            if (node.CfgNode.Leafs.Count > 0)
            {
                foreach (CNode leafCn in node.CfgNode.Leafs)
                {
                    AdvNode leafMN = new AdvNode(leafCn);
                    modelAddChildNode(trv, node, leafMN);
                    ShowInTree(trv, leafMN, AddFakeLeaf, RefView);
                    // Children inherit the parent's check state, so an unchecked branch shows
                    // every loaded child unchecked as well.
                    leafMN.CheckState = node.CheckState;
                }
            }
            trv.EndUpdate();
        }

        /// <summary>
        /// Handles only user closes; other close reasons pass through unchanged.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closes triggered by Close() and by actionFileExitUI reach here and get the same save
            // prompt.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Choosing Cancel at the save prompt keeps the window open.
                if (!this.AskSaveConfig())
                    e.Cancel = true;

                // While the server runs, the window goes to the tray instead of closing, even
                // after the save prompt was answered.
                if (lastServerState == OpcServerState.Выполнение)
                {
                    this.minimizeToTray("сервер выполняется в фоновом режиме", 1500);
                    e.Cancel = true;
                }

                // Only a confirmed close sets formClosing and stops the communication monitor.
                if (!e.Cancel)
                {
                    formClosing = true;
                    CommMonitor.Stop();
                }
            }
        }

        /// <summary>
        /// Removes the selected element from its parent's Leafs and detaches its AdvNode from the
        /// model. The root has no parent, so nothing happens for it. A failed removal is reported
        /// in a warning box.
        /// </summary>
        private void actionEditDelete_Execute(object sender, EventArgs e)
        {
            // The Enabled check is repeated here because the Delete shortcut and direct calls
            // reach this method too.
            if (!actionEditDelete.Enabled || cfgView.SelectedNodes.Count != 1)
                return;
            AdvNode mn = cfgView.SelectedNode.Tag as AdvNode;
            if (mn == null)
                return;
            try
            {
                CNode cn = mn.CfgNode;
                // The configuration root has no Parent and cannot be deleted.
                if (cn.Parent != null)
                {
                    if (!cn.Parent.Leafs.Remove(cn))
                        throw new Exception("ошибка при удалении");
                    // Clearing Parent removes the AdvNode from the model, and with it the row in
                    // cfgView.
                    mn.Parent = null;
                    this.updateControls();
                    this.updateTitle();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks to save, clears the old configuration, then starts an empty one and rebuilds the
        /// tree.
        /// </summary>
        private void actionFileNew_Execute(object sender, EventArgs e)
        {
            if (!AskSaveConfig())
                return;
            // Clear runs on the old object before the field is replaced.
            cfg.Clear();
            cfg = new Galsanor.Config.CConfig(this.ConfigMessageProcessor);
            this.ShowConfig();
            updateControls();
            updateTitle();
        }

        /// <summary>
        /// Loads a recent file after the save prompt. If the load fails, the error is shown, the
        /// file is removed from the list, the list is saved, and the current cfg is kept.
        /// </summary>
        private void OnMruItemClick(int ordinal, string filename)
        {
            if (!AskSaveConfig()) return;

            try
            {
                using (new WaitCursor())
                {
                    cfg = new Galsanor.Config.CConfig(filename, this.ConfigMessageProcessor);
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A file that cannot be loaded leaves the recent list permanently.
                this.mruStripMenu.RemoveFile(filename);
                this.mruStripMenu.SaveToAppSettings();
                return;
            }
            
            this.ShowConfig();
            mruStripMenu.AddFile(cfg.FileName);
            mruStripMenu.SaveToAppSettings();
            updateControls();
            updateTitle();
        }

        /// <summary>
        /// Opens a configuration through the file dialog after the save prompt. On load failure the
        /// error is shown and cfg keeps its previous object, because the assignment happens only
        /// after the constructor returns.
        /// </summary>
        private void actionFileOpen_Execute(object sender, EventArgs e)
        {
            if (!AskSaveConfig()) return;

            // The dialog starts in the current file's folder, or in the Documents folder for an
            // unnamed configuration.
            if (!string.IsNullOrEmpty(cfg.FileName.Trim()))
                openFileDialog.InitialDirectory = Path.GetDirectoryName(cfg.FileName);
            else
                openFileDialog.InitialDirectory = 
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // Cancelling the dialog leaves everything unchanged.
            if (this.openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    using (new WaitCursor())
                    {
                        this.cfg = new Galsanor.Config.CConfig(openFileDialog.FileName, this.ConfigMessageProcessor);
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                this.ShowConfig();
                mruStripMenu.AddFile(openFileDialog.FileName);
                mruStripMenu.SaveToAppSettings();                
                updateControls();
                updateTitle();
            }
        }

        /// <summary>
        /// Saves to the current file, or falls through to Save As when the configuration has no
        /// file name yet.
        /// </summary>
        private void actionFileSave_Execute(object sender, EventArgs e)
        {
            // A name made only of spaces counts as no name.
            if (string.IsNullOrEmpty(cfg.FileName.Trim()))
            {
                actionFileSaveAs_Execute(sender, e);
                return;
            }
            using (new WaitCursor()) { saveConfig(cfg.FileName); }
        }

        /// <summary>
        /// Asks for a file name, starting in the current folder (or Documents) with cfg.Name as the
        /// suggested name. Saves only when the dialog returns OK.
        /// </summary>
        private void actionFileSaveAs_Execute(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(cfg.FileName.Trim()))
                this.saveFileDialog.InitialDirectory = Path.GetDirectoryName(cfg.FileName);
            else
                this.saveFileDialog.InitialDirectory = 
                    Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            // The suggested name is the configuration's Name, not the current file name.
            this.saveFileDialog.FileName = cfg.Name;
            if (this.saveFileDialog.ShowDialog() == DialogResult.OK)
                saveConfig(this.saveFileDialog.FileName);
        }

        /// <summary>
        /// Saves cfg, records it in the recent list, and makes the server use this file. Controls
        /// and title are refreshed, which clears the " *" when Save resets Modified. If Save
        /// throws, the exception leaves this method before the list or the server is touched.
        /// </summary>
        private void saveConfig(string filename)
        {
            // The MRU list and the server both read cfg.FileName afterwards, so the recorded name
            // comes from the saved configuration.
            using (new WaitCursor()) { cfg.Save(filename); }
            mruStripMenu.AddFile(cfg.FileName);
            mruStripMenu.SaveToAppSettings();
            // Pointing the server at the saved file is what makes the next Start run the edited
            // configuration.
            this.srvProxy.CurrentConfigFile = this.cfg.FileName;
            updateControls();
            updateTitle();
        }

        /// <summary>
        /// Close goes through MainForm_FormClosing, so it gets the save prompt and the tray
        /// redirect while the server runs.
        /// </summary>
        private void actionFileExit_Execute(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Adds a chosen branch under the selected node. AddBranchForm offers a checkable tree for
        /// the node's KeyPath. On OK, copyBranch copies the checked part of the form's root under
        /// the selected CNode. Tree nodes are made only for the first-level copies, with
        /// placeholders where they have children.
        /// </summary>
        private void actionEditAddBranch_Execute(object sender, EventArgs e)
        {
            if (cfgView.SelectedNodes.Count != 1)
                return;
            TreeNodeAdv tn = cfgView.SelectedNodes[0];
            if (tn == null || !(tn.Tag is AdvNode))
                return;
            AdvNode parentMn = (AdvNode)tn.Tag;
            // The form is built for the selected node's KeyPath and disposed when the using block
            // ends.
            using (AddBranchForm f = new AddBranchForm(parentMn.CfgNode.KeyPath))
            {
                if (f.ShowDialog() == DialogResult.OK)
                {
                    Cursor = Cursors.WaitCursor;
                    cfgView.BeginUpdate();
                    // Expanded first so any placeholder becomes real children before the new nodes
                    // are appended.
                    tn.IsExpanded = true;
                    CNode curCN = ((AdvNode)tn.Tag).CfgNode;

                    try
                    {
                        // An unchecked root means nothing was chosen. The return still runs the
                        // finally block, which restores the view and cursor.
                        if (f.treeModel.Nodes[0].CheckState == CheckState.Unchecked)
                            return;

                        Aga.Controls.Tree.Node srcAdvNode = f.treeModel.Nodes[0];
                        CNode src = srcAdvNode.Tag as CNode;

                        List<CNode> addedNodes = new List<CNode>();
                        // Level 0 with useCheckState true copies only checked descendants.
                        // Unchecked subtrees are skipped whole.
                        copyBranch(src, srcAdvNode.CheckState, curCN, 0, addedNodes, true);
                        // Only first-level copies get AdvNodes here. Deeper copies appear when
                        // their parents expand.
                        foreach (CNode srcNode in addedNodes)
                        {
                            AdvNode mn = new AdvNode(srcNode);
                            modelAddChildNode(cfgView, parentMn, mn);
                            // The placeholder flag depends on whether the copy has children, so
                            // those branches can expand.
                            ShowInTree(cfgView, mn, srcNode.Leafs != null && srcNode.Leafs.Count > 0, false);
                        }
                        updateTitle();
                        updateControls();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    finally
                    {
                        cfgView.EndUpdate();
                        Cursor = Cursors.Default;
                    }

                }
            }
        }



        /// <summary>
        /// Recursively clears Value, Quality and Timestamp on this node and every loaded
        /// descendant, placeholders included. Branches never loaded hold no values.
        /// </summary>
        private void clearNodeValues(AdvNode mn)
        {
            cfgView.BeginUpdate();

            // The chained assignment sets all three properties to null.
            mn.Value = mn.Quality = mn.Timestamp = null;

            foreach (Aga.Controls.Tree.Node leaf in mn.Nodes)
            {
                clearNodeValues((AdvNode)leaf);
            }
            cfgView.EndUpdate();
        }

        /// <summary>
        /// Shows an exception's full text, stack included. From a background thread it uses Invoke,
        /// which blocks the caller until the box is dismissed. doBackgroundIoTask relies on this
        /// before it sets its result.
        /// </summary>
        void ShowException(Exception e)
        {
            // Invoke, unlike BeginInvoke, keeps the worker waiting for the user.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<Exception>(ShowException), new object[] { e });
                return;
            }
            MessageBox.Show(
                e.ToString(),
                Application.ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        
        /// <summary>
        /// Starts the server after offering to save. saveConfig points the server at the saved
        /// file. Stale readings are cleared from the tree before the call. The new state shows up
        /// on the next poll, not here.
        /// </summary>
        private void actionServerRun_Execute(object sender, EventArgs e)
        {

            // Cancelling the save prompt cancels the start.
            if (!this.AskSaveConfig())
                return;

            using (new WaitCursor())
            {

                // Readings from the previous run are removed before the server starts again.
                foreach (Aga.Controls.Tree.Node rootNode in treeModel.Nodes)
                {
                    this.clearNodeValues((AdvNode)rootNode);
                }

                using (new RemoteCallGuard())
                {
                    try
                    {
                        // Any failure is shown in a message box; state and controls are left as
                        // they are.
                        srvProxy.Start("по команде пользователя");
                    }
                    catch (Exception x)
                    {
                        ShowException(x);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the server. If DA or HDA clients are connected, the user must confirm with OK.
        /// Nothing happens unless the channel is open.
        /// </summary>
        private void actionServerStop_Execute(object sender, EventArgs e)
        {
            // A closed or faulted channel skips the whole action, including the client-count
            // queries.
            if (((IClientChannel)this.srvProxy).State == CommunicationState.Opened)
            {
                // Вывод сообщения о том, что останов прекратит доступ клиентов
                if (this.srvProxy.DaClientCount > 0 || this.srvProxy.HdaClientCount > 0)                
                {
                    // Only OK continues; any other answer leaves the server running.
                    if (MessageBox.Show("Останов сервера прекратит обслуживание подключенных OPC клиентов.\r\nОстановить сервер?",
                        this.ProductName,
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Warning) != DialogResult.OK)
                        return;
                }
                using (new WaitCursor())
                {
                    // Clearing autoStarted before Stop records that this stop came from the user.
                    DasMain.autoStarted = false;
                    using (new RemoteCallGuard())
                    {
                        try
                        {
                            srvProxy.Stop("по команде пользователя");
                        }
                        catch (Exception x)
                        {
                            ShowException(x);
                        }
                    }
                }
            }
        }

        private void helpAboutAction_Execute(object sender, EventArgs e)
        {
            using (AboutBox frm = new AboutBox())
                frm.ShowDialog();
        }

        delegate void UpdateControlsDelegate();
        /// <summary>
        /// The one place that derives UI state from lastServerState and the selection. It sets
        /// action enablement, property grid access, runtime columns, selection mode and grid lines,
        /// and then the splitter. Anything that changes the state, selection or cfg.Modified ends
        /// by calling it.
        /// </summary>
        private void updateControls()
        {
            // Run needs ВРежимеОстанова and Stop needs Выполнение. In any other state both are
            // disabled.
            this.actionServerRun.Enabled = lastServerState == OpcServerState.ВРежимеОстанова;
            this.actionServerStop.Enabled = lastServerState == OpcServerState.Выполнение;

            // Editing and file actions are allowed only when stopped or when there is no
            // configuration.
            bool allowFileOp = lastServerState == OpcServerState.ВРежимеОстанова 
                || lastServerState == OpcServerState.НетКонфигурации;

            CNode cn = null;
            if (this.cfgView.SelectedNodes.Count > 0)
                cn = (this.cfgView.SelectedNode.Tag as AdvNode).CfgNode;

            // Add and add-branch need a selected non-tag node, because tags cannot hold children.
            this.actionEditAdd.Enabled = allowFileOp && cn != null && cn.NodeType != NodeType.Tag;
            this.actionEditAddBranch.Enabled = allowFileOp && cn != null && cn.NodeType != NodeType.Tag;
            this.actionEditDelete.Enabled = allowFileOp;
            this.actionFileNew.Enabled = allowFileOp;
            this.actionFileOpen.Enabled = allowFileOp;
            // Save is offered only when there is something unsaved; Save As is always offered
            // while editing is allowed.
            this.actionFileSave.Enabled = allowFileOp && cfg.Modified;
            this.actionFileSaveAs.Enabled = allowFileOp;
            this.propertyGrid.Enabled = allowFileOp;
            this.mruListMenuItem.Enabled = this.actionFileOpen.Enabled;

            bool runtimeServerState = lastServerState == OpcServerState.Выполнение;

            this.cfgView.UseColumns = true;
            // Multi-select is on only while running, so several tags can be read in one request.
            this.cfgView.SelectionMode = runtimeServerState ? TreeSelectionMode.Multi : TreeSelectionMode.Single;

            // The value, units, IO, quality and time columns exist only for live data, so they are
            // hidden unless the server runs.
            treeColumnValue.IsVisible = runtimeServerState;
            treeColumnEU.IsVisible = runtimeServerState;
            treeColumnIO.IsVisible = runtimeServerState;
            treeColumnQuality.IsVisible = runtimeServerState;
            treeColumnTimestamp.IsVisible = runtimeServerState;

            bool canReadTag = false;
            bool canReadHDA = false;
            bool canReadUnknown = false;
            // Classifies the selection. Archive items count as HDA, other items as DA. Any
            // non-item marks the selection as unknown and ends the scan; such a node can still be
            // read through its descendant items.
            if (runtimeServerState && cfgView.SelectedNodes.Count > 0) // server 'start' state
            {
                foreach (TreeNodeAdv tn in cfgView.SelectedNodes)
                {
                    if (tn.Tag is AdvNode)
                    {
                        AdvNode n = tn.Tag as AdvNode;

                        if (n.CfgNode is CItem)
                        {
                            // For example, selecting one archive item and one plain item sets both
                            // canReadHDA and canReadTag; actionRead later reads only the DA tags.
                            if ((n.CfgNode as CItem).IsArchive)
                                canReadHDA = true;
                            else
                                canReadTag = true;
                        }
                        else
                        {
                            // A non-item alone is enough to enable Read, so the scan stops here.
                            canReadUnknown = true;
                            break;
                        }
                    }
                }
            }
            // Read is enabled as soon as any category is present.
            actionRead.Enabled = canReadTag || canReadHDA || canReadUnknown;
            // Write needs exactly one selected item that is not an archive and not ReadOnly.
            // canReadTag with a single selection already implies a non-archive item.
            actionWrite.Enabled = canReadTag && cfgView.SelectedNodes.Count == 1 && (cfgView.SelectedNode.Tag as AdvNode).CfgNode as CItem != null &&
                ((cfgView.SelectedNode.Tag as AdvNode).CfgNode as CItem).accessRights != OPCAccess.ReadOnly;

            // Grid lines are drawn only while the runtime columns are visible.
            cfgView.GridLineStyle = runtimeServerState ? GridLineStyle.HorizontalAndVertical : GridLineStyle.None;

            // Cloning is allowed only outside the running state, for a single node that is not
            // marked Unique.
            if (!runtimeServerState && cfgView.SelectedNodes.Count == 1)
            {
                CNode cn1 = ((AdvNode)cfgView.SelectedNode.Tag).CfgNode;
                this.actionClone.Enabled = !cn1.Unique;
            }
            else
                this.actionClone.Enabled = false;

            this.updatePropertyGridVisibility();
        }

        /// <summary>
        /// Places the tree/grid splitter. When stopped, the grid gets its captured width; otherwise
        /// it is squeezed to about 10 px. For example, with a form width of 1024 and a captured
        /// width of 281, the splitter goes to 743 when stopped and to 1014 otherwise. Minimized,
        /// hidden or disposed forms are skipped.
        /// </summary>
        private void updatePropertyGridVisibility()
        {
            if (!this.IsDisposed && !this.Disposing && this.Visible && WindowState != FormWindowState.Minimized)
            {
                bool stopped = lastServerState == OpcServerState.ВРежимеОстанова;
                // Math.Max keeps the distance at least 1 px when the form is narrower than the
                // grid.
                int newSplitterVal = Math.Max(1, stopped ? this.Width - propGridDefaultWidth : this.Width - 10);
                this.splitContainer_Tree_Properties.SplitterDistance = newSplitterVal;
            }
        }

        /// <summary>
        /// The help file name has no folder, so the file is looked up relative to the process.
        /// </summary>
        private void actionHelpContents_Execute(object sender, EventArgs e)
        {
            Help.ShowHelp(this, "GalsanorOPCHelp.chm");
        }

        /// <summary>
        /// Tooltips show the node's full NamePath. Archive items whose value holds an HDA series
        /// also get a hint to press Enter or double-click. Nodes without an AdvNode tag get no
        /// tooltip.
        /// </summary>
        internal class CNodeTooltipProvider : Aga.Controls.Tree.IToolTipProvider
        {
            public string GetToolTip(Aga.Controls.Tree.TreeNodeAdv node, Aga.Controls.Tree.NodeControls.NodeControl nodeControl)
            {
                if (node.Tag is AdvNode)
                {
                    AdvNode n = node.Tag as AdvNode;
                    CNode cn = (node.Tag as AdvNode).CfgNode;
                    string itemName = cn.NamePath;
                    // The hint appears only after a successful HDA read has stored a MyHDASeries
                    // in Value.
                    if (cn is CItem && ((CItem)cn).IsArchive && n.Value is MyHDASeries)
                        itemName += "\r\n'Enter'/двойной клик для просмотра результатов";
                    return itemName;
                }
                return null;
            }
        }



        /// <summary>
        /// Loads a branch on demand. A node whose only child has a null CfgNode carries the
        /// placeholder from ShowInTree, and that placeholder is replaced by real children. Already
        /// loaded nodes are left alone.
        /// </summary>
        private void cfgView_Expanding(object sender, TreeViewAdvEventArgs e)
        {
            if (!(e.Node.Tag is AdvNode))
                return;
            AdvNode nd = e.Node.Tag as AdvNode;
            // The placeholder is recognised by its null CfgNode, the only AdvNode created without
            // a CNode.
            if (nd.Nodes.Count == 1 && ((AdvNode)nd.Nodes[0]).CfgNode == null)
                CreateBranchSubnodes(nd, sender as TreeViewAdv, false, false);
        }

        /// <summary>
        /// Shows a single selected, linked CNode in the property grid. Any other selection keeps
        /// the previous object in the grid. Controls are refreshed in every case.
        /// </summary>
        private void cfgView_SelectionChanged(object sender, EventArgs e)
        {
            if (this.cfgView.SelectedNodes.Count == 1 && this.cfgView.SelectedNodes[0].Tag is AdvNode)
            {
                CNode cn = (this.cfgView.SelectedNodes[0].Tag as AdvNode).CfgNode;
                // A null Tag means the CNode has no tree node, so it is not shown in the grid.
                if (cn != null && cn.Tag != null)
                    this.propertyGrid.SelectedObject = cn;
            }
            // Runs even when the grid is not updated, so action enablement follows every selection
            // change.
            updateControls();
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Copies the selected log rows in the grid's clipboard format. An empty selection
            // gives null and the clipboard is left alone.
            DataObject data = logGridView.GetClipboardContent();
            if (data != null)
                Clipboard.SetDataObject(data);
        }

        private void contextMenuLogWindow_Opening(object sender, CancelEventArgs e)
        {

        }

        /// <summary>
        /// Toggles the message pane.
        /// </summary>
        private void actionServerMessages_Execute(object sender, EventArgs e)
        {
            splitContainer_Main_Msg.Panel2Collapsed = !splitContainer_Main_Msg.Panel2Collapsed;
        }

        /// <summary>
        /// Walks a TreeNodeAdv subtree, loaded children only, and collects non-archive items keyed
        /// by NamePath. A key already present is skipped, so overlapping selections such as a
        /// parent and its child read each tag once.
        /// </summary>
        private void addWithSubitems(TreeNodeAdv tn, Dictionary<string, TreeNodeAdv> da_list)
        {
            AdvNode n = tn.Tag as AdvNode;
            CItem it = n.CfgNode as CItem;
            // Archive items are excluded here; actionRead collects them separately from the direct
            // selection.
            if (it != null && !it.IsArchive && !da_list.ContainsKey(it.NamePath))
                da_list.Add(it.NamePath, tn);
            // Only children that exist in the view are visited, which is why actionRead expands
            // the selection first.
            if (tn.Children.Count > 0)
            {
                foreach (TreeNodeAdv child in tn.Children)
                    addWithSubitems(child, da_list);
            }
        }

        /// <summary>
        /// Base of one UI request. tags and errors are index-aligned, and subclasses add arrays at
        /// the same indexes. doBackgroundIoTask fills the outputs through out parameters of the
        /// server call.
        /// </summary>
        internal abstract class IOTask
        {
            internal string[] tags;
            internal Int32[] errors;
            
            protected IOTask()
            {
                
            }
        }

        /// <summary>
        /// Outputs of a DA read, one entry per tag at the same index as tags.
        /// </summary>
        internal class IOTaskReadDA : IOTask
        {
            internal object[] Values;
            internal string[] EUs;
            internal OPCQuality[] Qualities;
            internal DateTime[] Timestamps;
            internal string[] Formats;

            public IOTaskReadDA() { }
        }

        /// <summary>
        /// Write of one string value to tags[0]; errors has a single slot.
        /// </summary>
        internal class IOTaskWriteDA : IOTask
        {
            internal String value;

            public IOTaskWriteDA() { }
        }

        /// <summary>
        /// HDA read range and outputs. The display treats start or end equal to DateTime.MinValue
        /// as open and numValues of 0 as no count. result and EUs align with tags.
        /// </summary>
        internal class IOTaskReadHDA : IOTask
        {
            internal DateTime start;
            internal DateTime end;
            internal int numValues;
            internal bool includeBounds;
            internal HistoricalSeries[] result;
            internal string[] EUs;

            public IOTaskReadHDA() { }
        }

        /// <summary>
        /// Reads values for the selection. Direct archive selections collect HDA tags; every
        /// selected subtree, fully expanded, collects DA tags. If any DA tags exist, only they are
        /// read. HDA reads first ask for a time range. The request runs through
        /// processUIDataExchange, and the results are written onto the matching tree nodes.
        /// </summary>
        private void actionRead_Execute(object sender, EventArgs e)
        {
            
            // Both maps are keyed by NamePath. The tags array and the result loop both enumerate
            // the same chosen map with no change in between, so result index i lines up with the
            // i-th node.
            Dictionary<string, TreeNodeAdv> da_tags = new Dictionary<string,TreeNodeAdv>();
            Dictionary<string, TreeNodeAdv> hda_tags = new Dictionary<string,TreeNodeAdv>();

            this.cfgView.BeginUpdate();

            List<TreeNodeAdv> selNodes = new List<TreeNodeAdv>();
            // The selection is copied to a list before the expansion loop.
            foreach (TreeNodeAdv nd in cfgView.SelectedNodes)
            {
                selNodes.Add(nd);
                CItem cn = (nd.Tag as AdvNode).CfgNode as CItem;

                if (cn != null && cn.IsArchive)
                    hda_tags.Add(cn.NamePath, nd);

            }
            // Uses the copied list while ExpandAll loads lazy branches, so addWithSubitems sees
            // every descendant.
            for (int tnIndex = 0; tnIndex < selNodes.Count; tnIndex++ )
            {
                TreeNodeAdv treeNode = selNodes[tnIndex];
                // ExpandAll forces placeholders to load, so addWithSubitems finds items that were
                // never shown.
                treeNode.ExpandAll();
                addWithSubitems(treeNode, da_tags);
            }

            this.cfgView.EndUpdate();

            // DA takes priority: a mixed selection reads its DA tags and ignores the archive
            // items.
            if (da_tags.Count > 0)
                hda_tags.Clear(); // DA request have priority..

            IOTask ioTask = null;
                
            Dictionary<string, TreeNodeAdv> tagsToProcess = null;
            if (da_tags.Count > 0)
            {
                tagsToProcess = da_tags;
                ioTask = new IOTaskReadDA();
            }
            else if (hda_tags.Count > 0)
            {
                tagsToProcess = hda_tags;
                ioTask = new IOTaskReadHDA();
            } else
            {
                MessageBox.Show("теги не выбраны", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Keys are copied in enumeration order, so tags[i] corresponds to the i-th node of
            // tagsToProcess.Values.
            ioTask.tags = new string[tagsToProcess.Count];
            int i = 0;
            foreach (KeyValuePair<string, TreeNodeAdv> kv in tagsToProcess)
                ioTask.tags[i++] = kv.Key;

            // After the clear above, hda_tags is non-empty only when this is an HDA task.
            if (hda_tags.Count > 0)
            {
                // The dialog is created once and kept in timeEntryForm.
                if (this.timeEntryForm == null)
                    this.timeEntryForm = new TimeEntryForm();
                if (this.timeEntryForm.ShowDialog() == DialogResult.OK)
                {
                    (ioTask as IOTaskReadHDA).start = this.timeEntryForm.Start;
                    (ioTask as IOTaskReadHDA).end = this.timeEntryForm.End;
                    (ioTask as IOTaskReadHDA).numValues = this.timeEntryForm.NumValues;
                    (ioTask as IOTaskReadHDA).includeBounds = this.timeEntryForm.IncludeBounds;
                }
                else
                    tagsToProcess.Clear();
            }
            
            // Cancelling the time dialog leaves nothing to process.
            if (tagsToProcess.Count == 0)
                return;

            object ioResult;
            DialogResult dlgRes = DialogResult.OK;

            // Blocks behind the modal WaitForm until the worker finishes or the user cancels.
            processUIDataExchange(ioTask, out ioResult, out dlgRes);
            // An exception result was already shown in full by doBackgroundIoTask; here only its
            // message is shown again.
            if (ioResult is Exception)
            {
                MessageBox.Show(
                    (ioResult as Exception).Message,
                    Application.ProductName, 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);
                return;
            }
            // A cancelled exchange leaves every node unchanged.
            if (dlgRes == DialogResult.OK) // if user not pressed ESCape
            {
                // The overall HRESULT must succeed as well as the per-tag code before a value is
                // shown.
                bool mainCommOk = ioResult is Int32 && HRESULTS.Succeeded((Int32)ioResult);
                
                this.cfgView.BeginUpdate();
                int selElemIdx = -1;
                foreach (TreeNodeAdv node in tagsToProcess.Values)
                {
                    // The index advances before the null check, so skipped nodes keep later
                    // results aligned.
                    selElemIdx++; // incrementing of index on every operation - for both main commErr and particular errors

                    AdvNode n = node.Tag as AdvNode;
                    CItem cn = n.CfgNode as CItem;
                    
                    if (cn == null)
                        continue;

                    if (ioTask is IOTaskReadDA)
                    {
                        IOTaskReadDA readTask = (ioTask as IOTaskReadDA);
                        if (mainCommOk && HRESULTS.Succeeded(readTask.errors[selElemIdx]))
                        {
                            // A CItem4M whose Key is "КСБД" uses Utils.getKSBDdisplayValue; every
                            // other value is formatted from value, quality and format string.
                            if (n.CfgNode is CItem4M && n.CfgNode.Key == "КСБД")
                                n.Value = Utils.getKSBDdisplayValue(readTask.Values[selElemIdx]);
                            else
                                n.Value = Utils.opcValueToString(readTask.Values[selElemIdx], readTask.Qualities[selElemIdx], readTask.Formats[selElemIdx]);

                            n.EU = readTask.EUs[selElemIdx];
                        }
                        else
                        {
                            n.Value = "";
                            n.EU = "";
                        }
                        // Quality and timestamp are written even when the value was blanked. The
                        // timestamp is shown in local time.
                        n.Quality = readTask.Qualities[selElemIdx].ToString();
                        n.Timestamp = readTask.Timestamps[selElemIdx].ToLocalTime().ToString();
                    }
                    else if (ioTask is IOTaskReadHDA)
                    {
                        IOTaskReadHDA hist_task = (IOTaskReadHDA)ioTask;
                        HistoricalSeries series = hist_task.result[selElemIdx];
                        // Sample timestamps are converted to local time in place, before the
                        // series is stored or viewed.
                        for (int idx = 0; idx < series.Data.Count; idx++)
                            series.Data[idx].Timestamp = series.Data[idx].Timestamp.ToLocalTime();
                        string qualityStr;
                        // Known codes get their names. Any other code is shown as hex; for
                        // example, -1 becomes "0xFFFFFFFF".
                        switch (hist_task.errors[selElemIdx])
                        {
                            case HRESULTS.E_FAIL: qualityStr = "E_FAIL"; break;
                            case HRESULTS.S_OK: qualityStr = "S_OK"; break;
                            case HRESULTS.S_FALSE: qualityStr = "S_FALSE"; break;
                            case HRESULTS.OPC_S_NODATA: qualityStr = "OPC_S_NODATA"; break;
                            default: qualityStr = "0x" + hist_task.errors[selElemIdx].ToString("X8"); break;
                        }
                        if (mainCommOk && HRESULTS.Succeeded(hist_task.errors[selElemIdx]))
                        {
                            n.Value = new MyHDASeries(hist_task.result[selElemIdx]);
                            n.EU = hist_task.EUs[selElemIdx];
                        }
                        else
                        {
                            n.Value = "";
                            n.EU = "";
                        }
                        n.Quality = qualityStr;
                        // The time column shows the requested range. For example, an open start,
                        // 10 values and a set end give "<-- [10] " followed by the end time.
                        string dateTimeStr = string.Format("{0} {1} {2}",
                    (((IOTaskReadHDA)ioTask).start != DateTime.MinValue ? hist_task.start.ToString() : "<--"),
                                    (hist_task.numValues > 0 ? "[" + hist_task.numValues.ToString() + "]" : ".."),
                                    (hist_task.end != DateTime.MinValue ? hist_task.end.ToString() : "-->"));
                        n.Timestamp = dateTimeStr;
                    }
                }
                this.cfgView.EndUpdate();
            }
        }

        /// <summary>
        /// Called from the WaitForm's cancel path. It asks the server to abort the request in
        /// progress.
        /// </summary>
        private void UI_IO_Cancelled(object sender, EventArgs e)
        {
            srvProxy.UI_CancelIO();
        }

        /// <summary>
        /// Result of the current exchange, written only by workerCompleted for the current worker.
        /// </summary>
        private Object uiResult;
        /// <summary>
        /// The wait dialog of the current exchange. workerCompleted closes it by setting
        /// DialogResult.
        /// </summary>
        private WaitForm waitForm;
        /// <summary>
        /// Identifies the current exchange, so a late completion from an older worker is ignored.
        /// </summary>
        private BackgroundWorker uiWorker;
        /// <summary>
        /// The worker was started from the UI thread, so this runs there. Setting DialogResult ends
        /// the modal ShowDialog in processUIDataExchange. A worker of a cancelled exchange that ends
        /// after a newer one began is not the current worker and is ignored.
        /// </summary>
        private void workerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (sender != uiWorker)
                return;
            uiResult = e.Result;
            waitForm.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Runs the remote call on a BackgroundWorker while a modal WaitForm blocks this thread.
        /// workerCompleted closes the form with OK. On the form's cancel path, UI_CancelIO is
        /// called and the result is not OK. ioResult comes from uiResult, which is cleared here and
        /// written only on this exchange's completion, so callers must check dialogRes before
        /// relying on it.
        /// </summary>
        private void processUIDataExchange(IOTask ioTask, out Object ioResult, out DialogResult dialogRes)
        {
            BackgroundWorker backgroundWorker1 = new BackgroundWorker();

            backgroundWorker1.DoWork +=
                new DoWorkEventHandler(doBackgroundIoTask);
            backgroundWorker1.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(workerCompleted);
 
            this.waitForm =  new WaitForm(UI_IO_Cancelled);
            // uiWorker and uiResult are set before the worker starts, so its completion is
            // recognised and cannot see an older result.
            this.uiWorker = backgroundWorker1;
            this.uiResult = null;

            backgroundWorker1.RunWorkerAsync(ioTask);

            // ShowDialog pumps messages, so RunWorkerCompleted runs on this thread while the
            // dialog is open and closes it.
            dialogRes = this.waitForm.ShowDialog(this);
            // Disposing the worker does not stop DoWork. A cancelled task keeps running, and its
            // late completion is ignored because uiWorker changes on the next exchange.
            backgroundWorker1.Dispose();
            ioResult = uiResult;
            this.waitForm.Dispose();

            //user pressed cancel or IO is complete
        }

        /// <summary>
        /// Runs on the worker thread. It calls the server method for the task's type, and the out
        /// parameters fill the task's arrays directly. e.Result carries the call's return value, or
        /// the exception after ShowException has shown it.
        /// </summary>
        private void doBackgroundIoTask(object sender,
            DoWorkEventArgs e)
        {

            IOTask ioTask = e.Argument as IOTask;
            try
            {
                // The task type selects one of three server calls; any other type leaves e.Result
                // null.
                if (ioTask is IOTaskReadDA)
                {
                    IOTaskReadDA readTask = ioTask as IOTaskReadDA;
                    using (new RemoteCallGuard())
                        e.Result = srvProxy.UI_ReadDA(readTask.tags, out readTask.Values, out readTask.EUs, out readTask.Qualities, out readTask.Timestamps, out readTask.Formats, out readTask.errors);
                }
                else if (ioTask is IOTaskWriteDA)
                {
                    // Gives the out argument a slot to write the single write error into.
                    ioTask.errors = new Int32[1];

                    using (new RemoteCallGuard())
                        e.Result = srvProxy.UI_WriteDA(ioTask.tags[0],
                            (ioTask as IOTaskWriteDA).value,
                            out ioTask.errors[0]);
                }
                else if (ioTask is IOTaskReadHDA)
                {
                    IOTaskReadHDA readTask = ioTask as IOTaskReadHDA;
                    using (new RemoteCallGuard())
                        e.Result = srvProxy.UI_ReadHDA(readTask.tags, readTask.start, readTask.end, readTask.numValues,
                            readTask.includeBounds, out readTask.result, out readTask.EUs, out readTask.errors);
                }
            }
            catch (Exception ex)
            {
                this.ShowException(ex);
                e.Result = ex;
            }
        }

        /// <summary>
        /// Writes one value. Exactly one selection is required; otherwise the selection is cleared.
        /// Only non-archive items are written. The dialog is prefilled with the value on screen.
        /// After a successful write, a new read refreshes the node; a per-tag failure shows a
        /// message box instead.
        /// </summary>
        private void actionWrite_Execute(object sender, EventArgs e)
        {
            // With several rows selected, the selection is cleared and nothing is written.
            if (this.cfgView.SelectedNodes.Count != 1)
            {
                this.cfgView.ClearSelection();
                return;
            }
            AdvNode n = (AdvNode)this.cfgView.SelectedNode.Tag;
            CNode cn = n.CfgNode;
            // Archive items and non-items are ignored without a message.
            if (!(cn is CItem) || (cn as CItem).IsArchive)
                return;

            WriteValueForm f = new WriteValueForm(cn.NamePath);
            // A node that was never read starts the dialog empty.
            f.Value = n.Value == null ? "" : n.Value.ToString();
            if (f.ShowDialog() != DialogResult.OK)
            {
                f.Dispose();
                return;
            }
            string valToWrite = f.Value;
            f.Dispose();

            object ioResult;
            DialogResult dlgRes;
            IOTaskWriteDA ioTask = new IOTaskWriteDA();
            ioTask.tags = new string[] { cn.NamePath };
            ioTask.value = valToWrite;
            ioTask.errors = new Int32[1];
            
            processUIDataExchange(ioTask, out ioResult, out dlgRes);
            // A cancelled or failed overall call ends silently; only per-tag errors are reported.
            if (dlgRes == DialogResult.OK && ioResult is Int32 && HRESULTS.Succeeded((Int32)ioResult))
            {
                if (!HRESULTS.Succeeded(ioTask.errors[0]))
                {
                    string s = "ошибка записи";
                    switch (ioTask.errors[0])
                    {
                        // E_FAIL keeps the plain text with no suffix.
                        case HRESULTS.E_FAIL: break;
                        case HRESULTS.OPC_E_BADRIGHTS: s += ": защита"; break;
                        case HRESULTS.OPC_E_RANGE: s += ": недопустимое значение"; break;
                        default: s += " 0x" + ioTask.errors[0].ToString("X8"); break;
                    }
                    MessageBox.Show(s, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                // The re-read uses the current selection, which is this single item.
                this.actionRead_Execute(null, null);
            }

        }

        /// <summary>
        /// Opens the HDA viewer for an archive item that already holds a series from a read. Other
        /// nodes, or right-button clicks, do nothing.
        /// </summary>
        private void cfgView_NodeMouseDoubleClick(object sender, TreeNodeAdvMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;
            AdvNode n = (AdvNode)e.Node.Tag;

            CItem cn = n.CfgNode as CItem;

            if (cn != null && cn.IsArchive)
            {
                // Until an HDA read succeeds, Value is null or a string and the viewer is not
                // opened.
                if (!(n.Value is HistoricalSeries))
                    return;
                HistoricalSeries hs = n.Value as HistoricalSeries;
                string title = cn.NamePath;
                if (!string.IsNullOrEmpty(cn.Description))
                    title += " - " + cn.Description;
                ViewHDAResults frm = new ViewHDAResults(title, hs);
                frm.ShowDialog();
                frm.Dispose();
            }
            
            
        }

        /// <summary>
        /// Enter on a single selection behaves like a left double-click on that node.
        /// </summary>
        private void cfgView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && cfgView.SelectedNodes.Count == 1)
            {
                // The synthetic event carries only the left button and the selected node, which is
                // all the handler reads.
                cfgView_NodeMouseDoubleClick(sender, new TreeNodeAdvMouseEventArgs(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)){ Node = cfgView.SelectedNode});
            }
        }
        
        /// <summary>
        /// Two clickable areas drawn in the IO column: Write on the left and Read on the right,
        /// each as wide as actionWrite's image.
        /// </summary>
        enum IoButton
        {
            Write,
            Read
        }
        
        /// <summary>
        /// Current hover target. Both are null when the mouse is outside the IO areas.
        /// </summary>
        IoButton? hoveredButton = null;
        TreeNodeAdv hoveredNode = null;
        /// <summary>
        /// Shared by every form and created once, on the first hover paint.
        /// </summary>
        static SolidBrush ioBrush1 = null;
        static SolidBrush ioBrush2 = null;
        /// <summary>
        /// Selects the pressed fill colour while the left button is held over an area.
        /// </summary>
        bool hoveredButtonMouseDown = false;

        /// <summary>
        /// A left press over a hovered area switches it to the pressed look.
        /// </summary>
        private void cfgView_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;
            if (hoveredNode != null)
            {
                hoveredButtonMouseDown = true;
                cfgView.Refresh();
            }
        }

        /// <summary>
        /// Releasing over an area runs its action on cfgView's current selection, not on
        /// hoveredNode.
        /// </summary>
        private void cfgView_MouseUp(object sender, MouseEventArgs e)
        {
            if (hoveredNode != null && hoveredButton.HasValue)
            {
                switch (hoveredButton)
                {
                    case IoButton.Write:
                        actionWrite_Execute(null, null);
                        break;
                    case IoButton.Read:
                        actionRead_Execute(null, null);
                        break;
                }
                // The pressed look is cleared only when an action ran; otherwise it stays until
                // the next release over an area.
                hoveredButtonMouseDown = false;
                cfgView.Refresh();
            }
        }

        /// <summary>
        /// Paints the hovered area on its row. The X position comes from the IO column's left edge,
        /// shifted one button width for Read. For example, with the column at 400 and 16 px images,
        /// Write spans 400 to 415 and Read spans 416 to 431.
        /// </summary>
        private void cfgView_RowDraw(object sender, TreeViewRowDrawEventArgs e)
        {
            if (hoveredButton.HasValue && e.Node == hoveredNode)
            {
                int lineWidth = cfgView.GetColumnX(treeColumnIO);
                int btnWidth = actionWrite.Image.Width;

                Color brCl1 = Color.FromArgb(153, 204, 255);
                Color brCl2 = Color.FromArgb(194, 224, 255);

                // The rectangle is one pixel smaller in each direction, so DrawRectangle's outline
                // stays inside the area.
                Rectangle focusRect = 
                    new Rectangle(lineWidth + (hoveredButton == IoButton.Read ? btnWidth : 0), e.RowRect.Top, btnWidth-1, e.RowRect.Height-1);

                if (ioBrush1 == null)
                {
                    ioBrush1 = new SolidBrush(brCl1);
                    ioBrush2 = new SolidBrush(brCl2);
                }

                // The darker brush while the button is pressed, the lighter one while only
                // hovered.
                SolidBrush brush = 
                    hoveredButtonMouseDown ? ioBrush1 : ioBrush2;

                e.Graphics.FillRectangle(brush, focusRect);
                e.Graphics.DrawRectangle(SystemPens.Highlight, focusRect);
            }
        }

        /// <summary>
        /// Hit-tests the mouse against the two IO areas of an item row and updates the hover state.
        /// </summary>
        private void cfgView_MouseMove(object sender, MouseEventArgs e)
        {
            TreeNodeAdv nd = cfgView.GetNodeAt(e.Location);
            TreeColumn col = cfgView.GetColumnAt(e.Location, true);

            
            // Only item rows in the IO column can be hovered.
            if (col == treeColumnIO && nd != null && nd.Tag is AdvNode && (nd.Tag as AdvNode).CfgNode is CItem)
            {
                CItem cn = (nd.Tag as AdvNode).CfgNode as CItem;

                int lineWidth = cfgView.GetColumnX(treeColumnIO);
                int btnWidth = actionWrite.Image.Width;

                // Write is offered only for non-archive items with ReadWrite or WriteOnly access.
                // The bounds are strict, so with the column at 400 and 16 px images, X from 401 to
                // 415 hits Write.
                if (e.Location.X > lineWidth && e.Location.X < lineWidth + btnWidth && !cn.IsArchive && (cn.accessRights == OPCAccess.ReadWrite || cn.accessRights == OPCAccess.WriteOnly))
                {
                    hoverChange(nd, IoButton.Write);
                    return;
                }

                // Read is offered for any item, archive included. The same example gives X from
                // 417 to 431; X of 416 hits neither area.
                if (e.Location.X > lineWidth + btnWidth && e.Location.X < lineWidth + 2 * btnWidth)
                {
                    hoverChange(nd, IoButton.Read);
                    return;
                }
                
            }
            // Anything else clears the hover.
            hoverChange(null, null);
        }

        /// <summary>
        /// Repaints only when the hovered node or area actually changes, so mouse moves within one
        /// area do not redraw the tree.
        /// </summary>
        private void hoverChange(TreeNodeAdv node, IoButton? btn)
        {
            if (hoveredNode != node || hoveredButton != btn)
            {
                hoveredNode = node;
                hoveredButton = btn;
                cfgView.Refresh();
            }
        }

        private void autoScrollMenuItem_Click(object sender, EventArgs e)
        {
            // The item is not CheckOnClick, so its state is flipped here. dataGridView_RowsAdded
            // reads it.
            autoScrollMenuItem.Checked = !autoScrollMenuItem.Checked;
        }

        /// <summary>
        /// Reflects a property edit in the tree. The edited node is re-rendered. Changes to
        /// TranslateNames or GeneratePrefix rebuild the whole tree, and a ConnectionType change
        /// reruns selection handling. The configuration is then told its nodes changed, and
        /// controls and title are refreshed.
        /// </summary>
        private void propertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // Refreshes the grid so its display catches up with the edited object.
            this.propertyGrid.Refresh();

            CNode cn = (CNode)this.propertyGrid.SelectedObject;
            // Only CNodes linked to a row of this form's tree are handled.
            if (cn != null && cn.Tag != null && (cn.Tag as AdvNode).TreeNodeAdv.Tree == this.cfgView)
            {
                ShowInTree(this.cfgView, cn.Tag as AdvNode, false, false);
                // These two properties are rebuilt through a full ShowConfig, which also collapses
                // everything below the first level.
                if (e.ChangedItem.PropertyDescriptor.Name == "TranslateNames" || e.ChangedItem.PropertyDescriptor.Name == "GeneratePrefix")
                {
                    this.ShowConfig();
                }
                else if (e.ChangedItem.PropertyDescriptor.Name == "ConnectionType")
                {
                    // Reruns selection handling, which re-selects the CNode in the grid and
                    // refreshes controls; the icon was already updated by ShowInTree above.
                    cfgView_SelectionChanged(null, null);
                }
                // Runs for every change, after the tree updates, before title and controls are
                // recalculated.
                cn.OwnerConfig.NodePropertiesChanged();
                this.updateControls();
                this.updateTitle();
            }
        }

        /// <summary>
        /// Duplicates the selected element as a sibling under the same parent, with all its
        /// descendants regardless of check state. A new tree node is added for the copy, with a
        /// placeholder when it has children. A null copy changes nothing.
        /// </summary>
        private void actionClone_Execute(object sender, EventArgs e)
        {
            if (this.cfgView.SelectedNodes.Count != 1)
                return;
            CNode src = ((AdvNode)this.cfgView.SelectedNode.Tag).CfgNode;
            if (src == null)
                return;
            // The parent's AdvNode supplies the CNode the copy is added under.
            TreeNodeAdv parentNode = this.cfgView.SelectedNode.Parent;
            CNode curCN = ((AdvNode)parentNode.Tag).CfgNode;
            this.cfgView.BeginUpdate();
            try
            {
                // The copy is made against the parent, like a freshly added template.
                CNode newCN = src.CreateCopy(curCN);
                if (newCN != null)
                {
                    if (newCN is CBus4 || newCN is CBus6)
                        newCN.Name = src.Name;
                    newCN.ConstrainNameUniqueness();
                    curCN.Leafs.Add(newCN);
                    List<CNode> addedNodes = new List<CNode>();
                    // Level 0 skips src itself, so this copies only src's children into the clone
                    // already created above.
                    copyBranch(src, CheckState.Checked, newCN, 0, addedNodes, false);
                    // add to form TreeView
                    AdvNode mn = new AdvNode(newCN);
                    modelAddChildNode(this.cfgView, (AdvNode)parentNode.Tag, mn);
                    // The clone's descendants get tree nodes later, through the placeholder.
                    ShowInTree(this.cfgView, mn, newCN.Leafs != null && newCN.Leafs.Count > 0, false);
                    this.updateTitle();
                    this.updateControls();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally
            {
                this.cfgView.EndUpdate();
            }
        }

        /// <summary>
        /// Draws the message-class column as an icon from logImageList, keyed by the cell text
        /// (Trace through Fatal), centred in the cell. Other columns paint normally.
        /// </summary>
        private void dataGridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Header cells have a negative row index and keep default painting.
            if (e.RowIndex < 0)
                return;
            if (logGridView.Columns[e.ColumnIndex].Name == msgClassColumn.Name)
            {
                e.Handled = true;
                e.PaintBackground(e.CellBounds, false);

                // Centring example: a 40x18 cell at (0,0) with a 16x16 image draws at (12,1).
                int x = e.CellBounds.X + e.CellBounds.Width / 2 - logImageList.ImageSize.Width / 2;
                int y = e.CellBounds.Y + e.CellBounds.Height / 2 - logImageList.ImageSize.Height / 2;
                // An unknown key leaves the cell with only its background.
                if (logImageList.Images.ContainsKey(e.Value.ToString()))
                {
                    e.Graphics.DrawImageUnscaled(logImageList.Images[e.Value.ToString()], new Point(x,y));
                }
            }
        }

        /// <summary>
        /// Opens the message pane for the first row ever added, then follows the newest row while
        /// auto-scroll is on.
        /// </summary>
        private void dataGridView_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            // The automatic opening happens once per form. If the user collapses the pane later,
            // new rows keep it closed.
            if (!logPopupHappened && splitContainer_Main_Msg.Panel2Collapsed)
            {
                splitContainer_Main_Msg.Panel2Collapsed = false;
                logPopupHappened = true;
            }

            // Making the last row's first cell current scrolls it into view.
            if (autoScrollMenuItem.Checked)
                logGridView.CurrentCell = logGridView[0, logGridView.Rows.Count - 1];
        }

        /// <summary>
        /// Becomes true the first time dataGridView_RowsAdded opens the pane and is never reset.
        /// </summary>
        bool logPopupHappened = false;

        private void actionClearLog_Execute(object sender, EventArgs e)
        {
            // Removes every row, including the marker added by OnLogEvent.
            logTable.Clear();
        }

        /// <summary>
        /// Unloads the server. The tray icon is hidden first and messages are pumped, so the icon
        /// is removed before the call. Any exception from the call is ignored.
        /// </summary>
        private void actionShutdown_Execute(object sender, EventArgs e)
        {
            using (new RemoteCallGuard())
            {
                try
                {
                    // Hiding the icon before the call means it is already gone if the process ends
                    // during the call.
                    trayIcon.Visible = false;
                    Application.DoEvents();
                    // When the channel then closes or faults, its handlers close this form.
                    this.srvProxy.Shutdown("по команде пользователя");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Log rows in the grid. The constructor builds it and the poll adds to it, both on the UI
        /// thread.
        /// </summary>
        DataTable logTable;
        /// <summary>
        /// Maximum number of event rows kept, not counting the marker row.
        /// </summary>
        private const int MAX_LOG_ROWS = 500;

        /// <summary>
        /// Appends one server event and keeps the table bounded. At the cap, the marker row sits at
        /// index 0 and the oldest real row, at index 1, is removed before each add. For example,
        /// 500 rows without a marker become 501 with it, then 500, then 501 after the add. After
        /// that the table stays at 501: the marker plus 500 events.
        /// </summary>
        public void OnLogEvent(Galsanor.Core.ServerEvent Event)
        {
            logTable.BeginLoadData();
            
            // The cap is checked against the count before the marker is inserted.
            bool atMaxRows = logTable.Rows.Count >= MAX_LOG_ROWS;
            // The marker is inserted only if row 0 is not already the marker.
            if (atMaxRows && logTable.Rows.Count > 0 && logTable.Rows[0]["message"].ToString() != logStrippedWarning)
            {
                DataRow row1 = logTable.NewRow();
                row1.ItemArray = new object[] { DateTime.Now, CommsLogLevel.Info, Galsanor.Core.Facilities.ЛОГИКА, "Log", logStrippedWarning, "полная версия журнала доступна в файле протокола" };
                logTable.Rows.InsertAt(row1, 0);
            }

            // Removing index 1 keeps the marker and drops the oldest event.
            if (atMaxRows && logTable.Rows.Count > 1)
                logTable.Rows.RemoveAt(1);

            // Values follow the table's column order: time, class, facility, entity, message,
            // extended info.
            logTable.Rows.Add(new object[] { Event.TimeStamp, Event.Class, Event.Facility, Event.Entity, Event.Message, Event.ExtendedInfo });

            logTable.EndLoadData();
        }

        /// <summary>
        /// Every 300 ms, checks the uiLoaded handle without waiting. When it is signalled, the
        /// handle is reset and the window is restored, so each signal shows the UI once.
        /// </summary>
        private void timerRestoreWatch_Tick(object sender, EventArgs e)
        {
            // WaitOne(0) returns immediately, so the tick never blocks the UI thread.
            if (DasMain.uiLoaded.WaitOne(0))
            {
                DasMain.uiLoaded.Reset();
                this.showUi(this, null);
            }
        }

        /// <summary>
        /// Polls the server. Queued log events are appended and client counts updated. Only when
        /// the state changes does it update the status text, open the message pane on Выполнение,
        /// and recompute controls. Any exception turns polling off, and nothing here turns it back
        /// on.
        /// </summary>
        private void timerPollSrvState_Tick(object sender, EventArgs e)
        {
            try
            {
                OpcServerState state;
                int daCount;
                int hdaCount;

                // One call returns the state, both client counts and any events queued since the
                // last call.
                ServerEvent[] events = this.srvProxy.UI_GetServerState(out state, out daCount, out hdaCount);

                // Load mode is held for the whole batch of events.
                logTable.BeginLoadData();
                foreach (ServerEvent Event in events)
                    OnLogEvent(Event);
                logTable.EndLoadData();

                UpdateClientCount(daCount, hdaCount);
                
                // Controls are recalculated only on a state change. Selection changes trigger
                // their own update.
                if (state != lastServerState)
                {
                    string ts;
                    switch (state)
                    {
                        case OpcServerState.Выполнение: 
                            ts = "выполняется"; break;
                        case OpcServerState.ВРежимеОстанова: 
                            ts = "остановлен"; break;
                        default:
                            ts = state.ToString(); break;
                    }
                    this.statusLabelOpc.Text = "OPC сервер: " + ts;
                    
                    // to automatically open messages on server start
                    if (state == OpcServerState.Выполнение)
                        this.splitContainer_Main_Msg.Panel2Collapsed = false;

                    // Stored before updateControls, which reads it.
                    lastServerState = state;
                    updateControls();
                }
            }
            catch 
            {
               // Polling stops on any exception, including channel loss.
               timerPollSrvState.Enabled = false;
            }
        }

        /// <summary>
        /// A right-click on a node opens the tree context menu at the click point. The selection is
        /// reduced to that node unless it was already part of the selection.
        /// </summary>
        private void cfgView_NodeMouseClick(object sender, TreeNodeAdvMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                if (e.Node == null) return;
                // Right-clicking inside a multi-selection keeps it, so menu actions apply to all
                // selected nodes.
                if (!cfgView.SelectedNodes.Contains(e.Node))
                {
                    cfgView.ClearSelection();
                    cfgView.SelectedNode = e.Node;
                }
                // The event coordinates are in tree control space and are converted to screen
                // coordinates for the menu.
                contextMenuTree.Show((cfgView).PointToScreen(new Point(e.X,e.Y)));
            }
        }

        /// <summary>
        /// The exchange monitor item is shown only when Ctrl and Shift are both held as the menu
        /// opens, or when a debugger is attached.
        /// </summary>
        private void serverToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // & on two booleans gives the same result as &&, with both sides evaluated.
            bool monitorAvailable = (ModifierKeys.HasFlag(Keys.Control) & ModifierKeys.HasFlag(Keys.Shift))
                || System.Diagnostics.Debugger.IsAttached;
            monToolStripSeparator.Visible = monitorAvailable;
            monToolStripMenuItem.Visible = monitorAvailable;
        }

        private void monToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Starts the exchange monitor; FormClosing stops it on a confirmed close.
            CommMonitor.Start();
        }

        /// <summary>
        /// Expands every selected node fully. ExpandAll loads each placeholder branch it reaches,
        /// so deep trees can take a while.
        /// </summary>
        private void expandAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            cfgView.BeginUpdate(); // for performance
            // Only selected nodes and their descendants are affected.
            foreach (var selNode in cfgView.SelectedNodes)
                selNode.ExpandAll();
            cfgView.EndUpdate();
        }

        private void collapseAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            cfgView.BeginUpdate(); // for performance
            foreach (var selNode in cfgView.SelectedNodes)
                selNode.CollapseAll();
            cfgView.EndUpdate();
        }

        /// <summary>
        /// Uses reflection on PropertyGrid internals. It finds the child control whose type is
        /// named DocComment, sets its Lines, and sets its base type's private userSized field; it
        /// then calls OnLayoutInternal to relayout the grid. If any member is missing, the null or
        /// exception ends in the catch and returns false.
        /// </summary>
        private bool resizePropGridDescriptionArea(ref PropertyGrid grid, int nNumLines)
        {
            try
            {
                // The grid's own Controls property is read through reflection, and each child
                // control's type name is checked.
                foreach (Control c in (Control.ControlCollection) grid.GetType().GetProperty("Controls").GetValue(grid, null))
                {
                    Type ctlType = c.GetType();
                    if (ctlType.Name == "DocComment")
                    {
                        // Set # of lines displayed in the Description area
                        ctlType.GetProperty("Lines").SetValue(c, nNumLines, null);
                        // Signal that the User has adjusted the Description area size
                        ctlType.BaseType.GetField("userSized",
                            BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, true);
                    }
                }
                // Force Property Grid to repaint itself
                grid.GetType().InvokeMember("OnLayoutInternal",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod, null, grid, new object[] { false });
                // True means the code reached OnLayoutInternal without an exception, even if no
                // DocComment control was found.
                return true;
            }
            catch (System.Exception)
            {
                // False leaves the description area at its default size.
                return false;
            }
        }

        /// <summary>
        /// Sends the chosen minimum log level to the server and saves it as MinLogLevel in the exe
        /// config. Init reads that setting back on the next start. Checked means Trace; unchecked
        /// means Debug.
        /// </summary>
        private void actionShowTrace_Execute(object sender, EventArgs e)
        {
            // CheckOnClick has already flipped Checked before this handler runs, so the new state
            // is read here.
            Galsanor.Comms.CommsLogLevel minLogLevel = actionShowTrace.Checked ? CommsLogLevel.Trace : CommsLogLevel.Debug;
            this.srvProxy.SetMinLogLevel(minLogLevel);
            Configuration exeCfg = Loader.getExeConfig();
            KeyValueConfigurationCollection exeCfgSettings = exeCfg.AppSettings.Settings;
            // A missing key is created empty and then set at once, so the file always gets the new
            // level.
            if (exeCfgSettings["MinLogLevel"] == null)
                exeCfgSettings.Add("MinLogLevel", "");
            exeCfgSettings["MinLogLevel"].Value = minLogLevel.ToString();
            exeCfg.Save();
        }
    }
}
