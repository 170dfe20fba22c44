namespace Galsanor.DAS.UI
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.contextMenuTree = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.addBranchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.cutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pasteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator17 = new System.Windows.Forms.ToolStripSeparator();
            this.expandAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.collapseAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.mruListMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.shutdownServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator14 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripMenuItem();
            this.serverToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.runToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.readTagMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.writeTagMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.messageLogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoScrollMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.abcToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemShowTrace = new System.Windows.Forms.ToolStripMenuItem();
            this.monToolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.monToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.справкаToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpContentsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpAboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuTray = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openUiTrayItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeUiTrayItem = new System.Windows.Forms.ToolStripMenuItem();
            this.shutdownServerTrayItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripServer = new System.Windows.Forms.ToolStrip();
            this.toolStripButton7 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton8 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton11 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton12 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton9 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton10 = new System.Windows.Forms.ToolStripButton();
            this.createConfigButton = new System.Windows.Forms.ToolStripButton();
            this.openConfigButton = new System.Windows.Forms.ToolStripButton();
            this.saveConfigButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.addLeafButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.deleteButton = new System.Windows.Forms.ToolStripButton();
            this.runButton = new System.Windows.Forms.ToolStripButton();
            this.stopButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripDropDownButton1 = new System.Windows.Forms.ToolStripDropDownButton();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.treeImageList = new System.Windows.Forms.ImageList(this.components);
            this.contextMenuLogWindow = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copyLogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cfgView = new Aga.Controls.Tree.TreeViewAdv();
            this.treeColumnName = new Aga.Controls.Tree.TreeColumn();
            this.treeColumnValue = new Aga.Controls.Tree.TreeColumn();
            this.treeColumnEU = new Aga.Controls.Tree.TreeColumn();
            this.treeColumnIO = new Aga.Controls.Tree.TreeColumn();
            this.treeColumnQuality = new Aga.Controls.Tree.TreeColumn();
            this.treeColumnTimestamp = new Aga.Controls.Tree.TreeColumn();
            this.treeColumnDescription = new Aga.Controls.Tree.TreeColumn();
            this.nodeIcon = new Aga.Controls.Tree.NodeControls.NodeStateIcon();
            this.nodeName = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.tagValue = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.tagEU = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.tagQuality = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.tagTimestamp = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.opWriteIcon = new Aga.Controls.Tree.NodeControls.NodeIcon();
            this.opReadIcon = new Aga.Controls.Tree.NodeControls.NodeIcon();
            this.nodeDescription = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.propertyGrid = new System.Windows.Forms.PropertyGrid();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabelOpc = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusLabelDA = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusLabelHDA = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripContainer1 = new System.Windows.Forms.ToolStripContainer();
            this.splitContainer_Main_Msg = new System.Windows.Forms.SplitContainer();
            this.splitContainer_Tree_Properties = new System.Windows.Forms.SplitContainer();
            this.logGridView = new System.Windows.Forms.DataGridView();
            this.timeColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.msgClassColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.facilityColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.entityColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.messageColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.extInfoColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.toolStripTree = new System.Windows.Forms.ToolStrip();
            this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton3 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton4 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator16 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton5 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator13 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton15 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator15 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton6 = new System.Windows.Forms.ToolStripButton();
            this.logImageList = new System.Windows.Forms.ImageList(this.components);
            this.timerRestoreForm = new System.Windows.Forms.Timer(this.components);
            this.timerPollSrvState = new System.Windows.Forms.Timer(this.components);
            this.actionList = new Crad.Windows.Forms.Actions.ActionList();
            this.actionServerRun = new Crad.Windows.Forms.Actions.Action();
            this.actionServerStop = new Crad.Windows.Forms.Actions.Action();
            this.actionRead = new Crad.Windows.Forms.Actions.Action();
            this.actionWrite = new Crad.Windows.Forms.Actions.Action();
            this.actionShowLog = new Crad.Windows.Forms.Actions.Action();
            this.actionClearLog = new Crad.Windows.Forms.Actions.Action();
            this.actionFileNew = new Crad.Windows.Forms.Actions.Action();
            this.actionFileOpen = new Crad.Windows.Forms.Actions.Action();
            this.actionFileSave = new Crad.Windows.Forms.Actions.Action();
            this.actionEditAddBranch = new Crad.Windows.Forms.Actions.Action();
            this.actionClone = new Crad.Windows.Forms.Actions.Action();
            this.actionEditDelete = new Crad.Windows.Forms.Actions.Action();
            this.actionFileSaveAs = new Crad.Windows.Forms.Actions.Action();
            this.actionFileExitUI = new Crad.Windows.Forms.Actions.Action();
            this.actionShutdown = new Crad.Windows.Forms.Actions.Action();
            this.actionEditAdd = new Crad.Windows.Forms.Actions.Action();
            this.actionShowTrace = new Crad.Windows.Forms.Actions.Action();
            this.actionHelpContents = new Crad.Windows.Forms.Actions.Action();
            this.actionHelpAbout = new Crad.Windows.Forms.Actions.AboutAction();
            this.contextMenuTree.SuspendLayout();
            this.menuStrip.SuspendLayout();
            this.contextMenuTray.SuspendLayout();
            this.toolStripServer.SuspendLayout();
            this.contextMenuLogWindow.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.toolStripContainer1.ContentPanel.SuspendLayout();
            this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
            this.toolStripContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer_Main_Msg)).BeginInit();
            this.splitContainer_Main_Msg.Panel1.SuspendLayout();
            this.splitContainer_Main_Msg.Panel2.SuspendLayout();
            this.splitContainer_Main_Msg.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer_Tree_Properties)).BeginInit();
            this.splitContainer_Tree_Properties.Panel1.SuspendLayout();
            this.splitContainer_Tree_Properties.Panel2.SuspendLayout();
            this.splitContainer_Tree_Properties.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.logGridView)).BeginInit();
            this.toolStripTree.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.actionList)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.actionHelpAbout)).BeginInit();
            this.SuspendLayout();
            // 
            // contextMenuTree
            // 
            this.contextMenuTree.ImageScalingSize = new System.Drawing.Size(16, 16);
            this.contextMenuTree.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addToolStripMenuItem,
            this.addBranchToolStripMenuItem,
            this.toolStripSeparator10,
            this.copyToolStripMenuItem,
            this.toolStripSeparator7,
            this.cutToolStripMenuItem,
            this.pasteToolStripMenuItem,
            this.toolStripSeparator12,
            this.deleteToolStripMenuItem,
            this.toolStripSeparator17,
            this.expandAllToolStripMenuItem,
            this.collapseAllToolStripMenuItem});
            this.contextMenuTree.Name = "contextMenuTree";
            this.contextMenuTree.Size = new System.Drawing.Size(197, 268);
            // 
            // addToolStripMenuItem
            // 
            this.actionList.SetAction(this.addToolStripMenuItem, this.actionEditAdd);
            this.addToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem2});
            this.addToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("addToolStripMenuItem.Image")));
            this.addToolStripMenuItem.Name = "addToolStripMenuItem";
            this.addToolStripMenuItem.Size = new System.Drawing.Size(196, 30);
            this.addToolStripMenuItem.Text = "Добавить элемент";
            this.addToolStripMenuItem.DropDownOpening += new System.EventHandler(this.addElement_Opening);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(57, 6);
            // 
            // addBranchToolStripMenuItem
            // 
            this.actionList.SetAction(this.addBranchToolStripMenuItem, this.actionEditAddBranch);
            this.addBranchToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("addBranchToolStripMenuItem.Image")));
            this.addBranchToolStripMenuItem.Name = "addBranchToolStripMenuItem";
            this.addBranchToolStripMenuItem.Size = new System.Drawing.Size(196, 30);
            this.addBranchToolStripMenuItem.Text = "Добавить ветвь";
            this.addBranchToolStripMenuItem.ToolTipText = "Добавить ветвь элементов";
            // 
            // toolStripSeparator10
            // 
            this.toolStripSeparator10.Name = "toolStripSeparator10";
            this.toolStripSeparator10.Size = new System.Drawing.Size(193, 6);
            // 
            // copyToolStripMenuItem
            // 
            this.actionList.SetAction(this.copyToolStripMenuItem, this.actionClone);
            this.copyToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("copyToolStripMenuItem.Image")));
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+D";
            this.copyToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.D)));
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(196, 30);
            this.copyToolStripMenuItem.Text = "Клонировать";
            this.copyToolStripMenuItem.ToolTipText = "Клонировать выделенный элемент конфигурации";
            // 
            // toolStripSeparator7
            // 
            this.toolStripSeparator7.Name = "toolStripSeparator7";
            this.toolStripSeparator7.Size = new System.Drawing.Size(193, 6);
            // 
            // cutToolStripMenuItem
            // 
            this.cutToolStripMenuItem.Enabled = false;
            this.cutToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("cutToolStripMenuItem.Image")));
            this.cutToolStripMenuItem.Name = "cutToolStripMenuItem";
            this.cutToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.X)));
            this.cutToolStripMenuItem.Size = new System.Drawing.Size(196, 30);
            this.cutToolStripMenuItem.Text = "Вырезать";
            this.cutToolStripMenuItem.Visible = false;
            // 
            // pasteToolStripMenuItem
            // 
            this.pasteToolStripMenuItem.Enabled = false;
            this.pasteToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("pasteToolStripMenuItem.Image")));
            this.pasteToolStripMenuItem.Name = "pasteToolStripMenuItem";
            this.pasteToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.V)));
            this.pasteToolStripMenuItem.Size = new System.Drawing.Size(196, 30);
            this.pasteToolStripMenuItem.Text = "Вставить";
            this.pasteToolStripMenuItem.Visible = false;
            // 
            // toolStripSeparator12
            // 
            this.toolStripSeparator12.Name = "toolStripSeparator12";
            this.toolStripSeparator12.Size = new System.Drawing.Size(193, 6);
            this.toolStripSeparator12.Visible = false;
            // 
            // deleteToolStripMenuItem
            // 
            this.actionList.SetAction(this.deleteToolStripMenuItem, this.actionEditDelete);
            this.deleteToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("deleteToolStripMenuItem.Image")));
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.ShortcutKeyDisplayString = "Del";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(196, 30);
            this.deleteToolStripMenuItem.Text = "Удалить";
            this.deleteToolStripMenuItem.ToolTipText = "Удалить выделенный элемент конфигурации";
            // 
            // toolStripSeparator17
            // 
            this.toolStripSeparator17.Name = "toolStripSeparator17";
            this.toolStripSeparator17.Size = new System.Drawing.Size(193, 6);
            // 
            // expandAllToolStripMenuItem
            // 
            this.expandAllToolStripMenuItem.Image = global::Galsanor.DAS.Properties.Resources.expand;
            this.expandAllToolStripMenuItem.Name = "expandAllToolStripMenuItem";
            this.expandAllToolStripMenuItem.Size = new System.Drawing.Size(196, 30);
            this.expandAllToolStripMenuItem.Text = "Развернуть всё";
            this.expandAllToolStripMenuItem.Click += new System.EventHandler(this.expandAllToolStripMenuItem_Click);
            // 
            // collapseAllToolStripMenuItem
            // 
            this.collapseAllToolStripMenuItem.Image = global::Galsanor.DAS.Properties.Resources.collapse;
            this.collapseAllToolStripMenuItem.Name = "collapseAllToolStripMenuItem";
            this.collapseAllToolStripMenuItem.Size = new System.Drawing.Size(196, 30);
            this.collapseAllToolStripMenuItem.Text = "Свернуть всё";
            this.collapseAllToolStripMenuItem.Click += new System.EventHandler(this.collapseAllToolStripMenuItem_Click);
            // 
            // openFileDialog
            // 
            this.openFileDialog.AddExtension = false;
            this.openFileDialog.DefaultExt = "osc";
            this.openFileDialog.Filter = "Конфигурация OPC сервера (*.ocf) | *.ocf";
            this.openFileDialog.RestoreDirectory = true;
            this.openFileDialog.ShowHelp = true;
            // 
            // menuStrip
            // 
            this.menuStrip.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.editToolStripMenuItem,
            this.serverToolStripMenuItem,
            this.справкаToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.menuStrip.Size = new System.Drawing.Size(984, 24);
            this.menuStrip.TabIndex = 0;
            this.menuStrip.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem3,
            this.openToolStripMenuItem,
            this.toolStripSeparator5,
            this.saveToolStripMenuItem,
            this.saveAsToolStripMenuItem,
            this.toolStripSeparator4,
            this.mruListMenuItem,
            this.toolStripSeparator2,
            this.exitToolStripMenuItem,
            this.shutdownServerToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(48, 20);
            this.fileToolStripMenuItem.Text = "Файл";
            // 
            // toolStripMenuItem3
            // 
            this.actionList.SetAction(this.toolStripMenuItem3, this.actionFileNew);
            this.toolStripMenuItem3.Image = ((System.Drawing.Image)(resources.GetObject("toolStripMenuItem3.Image")));
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.ShortcutKeyDisplayString = "Ctrl+N";
            this.toolStripMenuItem3.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N)));
            this.toolStripMenuItem3.Size = new System.Drawing.Size(202, 22);
            this.toolStripMenuItem3.Text = "Создать";
            // 
            // openToolStripMenuItem
            // 
            this.actionList.SetAction(this.openToolStripMenuItem, this.actionFileOpen);
            this.openToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("openToolStripMenuItem.Image")));
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
            this.openToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.openToolStripMenuItem.Text = "Открыть";
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(199, 6);
            // 
            // saveToolStripMenuItem
            // 
            this.actionList.SetAction(this.saveToolStripMenuItem, this.actionFileSave);
            this.saveToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("saveToolStripMenuItem.Image")));
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.saveToolStripMenuItem.Text = "Сохранить";
            // 
            // saveAsToolStripMenuItem
            // 
            this.actionList.SetAction(this.saveAsToolStripMenuItem, this.actionFileSaveAs);
            this.saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this.saveAsToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.saveAsToolStripMenuItem.Text = "Сохранить как...";
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(199, 6);
            // 
            // mruListMenuItem
            // 
            this.mruListMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.mruListMenuItem.Name = "mruListMenuItem";
            this.mruListMenuItem.Size = new System.Drawing.Size(202, 22);
            this.mruListMenuItem.Text = "Недавние";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(199, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.actionList.SetAction(this.exitToolStripMenuItem, this.actionFileExitUI);
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.exitToolStripMenuItem.Text = "Закрыть конфигуратор";
            // 
            // shutdownServerToolStripMenuItem
            // 
            this.actionList.SetAction(this.shutdownServerToolStripMenuItem, this.actionShutdown);
            this.shutdownServerToolStripMenuItem.Image = global::Galsanor.DAS.Properties.Resources.shutdown;
            this.shutdownServerToolStripMenuItem.Name = "shutdownServerToolStripMenuItem";
            this.shutdownServerToolStripMenuItem.Size = new System.Drawing.Size(202, 22);
            this.shutdownServerToolStripMenuItem.Text = "Выгрузить сервер";
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem4,
            this.toolStripMenuItem5,
            this.toolStripSeparator8,
            this.toolStripMenuItem8,
            this.toolStripSeparator14,
            this.toolStripMenuItem7});
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(59, 20);
            this.editToolStripMenuItem.Text = "Правка";
            // 
            // toolStripMenuItem4
            // 
            this.actionList.SetAction(this.toolStripMenuItem4, this.actionEditAdd);
            this.toolStripMenuItem4.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator6});
            this.toolStripMenuItem4.Image = ((System.Drawing.Image)(resources.GetObject("toolStripMenuItem4.Image")));
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(188, 22);
            this.toolStripMenuItem4.Text = "Добавить элемент";
            this.toolStripMenuItem4.DropDownOpening += new System.EventHandler(this.addElement_Opening);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(57, 6);
            // 
            // toolStripMenuItem5
            // 
            this.actionList.SetAction(this.toolStripMenuItem5, this.actionEditAddBranch);
            this.toolStripMenuItem5.Image = ((System.Drawing.Image)(resources.GetObject("toolStripMenuItem5.Image")));
            this.toolStripMenuItem5.Name = "toolStripMenuItem5";
            this.toolStripMenuItem5.Size = new System.Drawing.Size(188, 22);
            this.toolStripMenuItem5.Text = "Добавить ветвь";
            this.toolStripMenuItem5.ToolTipText = "Добавить ветвь элементов";
            // 
            // toolStripSeparator8
            // 
            this.toolStripSeparator8.Name = "toolStripSeparator8";
            this.toolStripSeparator8.Size = new System.Drawing.Size(185, 6);
            // 
            // toolStripMenuItem8
            // 
            this.actionList.SetAction(this.toolStripMenuItem8, this.actionClone);
            this.toolStripMenuItem8.Image = ((System.Drawing.Image)(resources.GetObject("toolStripMenuItem8.Image")));
            this.toolStripMenuItem8.Name = "toolStripMenuItem8";
            this.toolStripMenuItem8.ShortcutKeyDisplayString = "Ctrl+D";
            this.toolStripMenuItem8.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.D)));
            this.toolStripMenuItem8.Size = new System.Drawing.Size(188, 22);
            this.toolStripMenuItem8.Text = "Клонировать";
            this.toolStripMenuItem8.ToolTipText = "Клонировать выделенный элемент конфигурации";
            // 
            // toolStripSeparator14
            // 
            this.toolStripSeparator14.Name = "toolStripSeparator14";
            this.toolStripSeparator14.Size = new System.Drawing.Size(185, 6);
            // 
            // toolStripMenuItem7
            // 
            this.actionList.SetAction(this.toolStripMenuItem7, this.actionEditDelete);
            this.toolStripMenuItem7.Image = ((System.Drawing.Image)(resources.GetObject("toolStripMenuItem7.Image")));
            this.toolStripMenuItem7.Name = "toolStripMenuItem7";
            this.toolStripMenuItem7.ShortcutKeyDisplayString = "Del";
            this.toolStripMenuItem7.Size = new System.Drawing.Size(188, 22);
            this.toolStripMenuItem7.Text = "Удалить";
            this.toolStripMenuItem7.ToolTipText = "Удалить выделенный элемент конфигурации";
            // 
            // serverToolStripMenuItem
            // 
            this.serverToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.runToolStripMenuItem,
            this.stopToolStripMenuItem,
            this.toolStripSeparator3,
            this.readTagMenuItem,
            this.writeTagMenuItem,
            this.toolStripSeparator1,
            this.messageLogToolStripMenuItem,
            this.autoScrollMenuItem,
            this.abcToolStripMenuItem,
            this.menuItemShowTrace,
            this.monToolStripSeparator,
            this.monToolStripMenuItem});
            this.serverToolStripMenuItem.Name = "serverToolStripMenuItem";
            this.serverToolStripMenuItem.Size = new System.Drawing.Size(59, 20);
            this.serverToolStripMenuItem.Text = "Сервер";
            this.serverToolStripMenuItem.DropDownOpening += new System.EventHandler(this.serverToolStripMenuItem_DropDownOpening);
            // 
            // runToolStripMenuItem
            // 
            this.actionList.SetAction(this.runToolStripMenuItem, this.actionServerRun);
            this.runToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("runToolStripMenuItem.Image")));
            this.runToolStripMenuItem.Name = "runToolStripMenuItem";
            this.runToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.runToolStripMenuItem.Text = "Запуск";
            // 
            // stopToolStripMenuItem
            // 
            this.actionList.SetAction(this.stopToolStripMenuItem, this.actionServerStop);
            this.stopToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("stopToolStripMenuItem.Image")));
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.stopToolStripMenuItem.Text = "Останов";
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(286, 6);
            // 
            // readTagMenuItem
            // 
            this.actionList.SetAction(this.readTagMenuItem, this.actionRead);
            this.readTagMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("readTagMenuItem.Image")));
            this.readTagMenuItem.Name = "readTagMenuItem";
            this.readTagMenuItem.ShortcutKeyDisplayString = "Space";
            this.readTagMenuItem.Size = new System.Drawing.Size(289, 22);
            this.readTagMenuItem.Text = "Чтение";
            this.readTagMenuItem.ToolTipText = "Прочитать значение переменной (Пробел)";
            // 
            // writeTagMenuItem
            // 
            this.actionList.SetAction(this.writeTagMenuItem, this.actionWrite);
            this.writeTagMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("writeTagMenuItem.Image")));
            this.writeTagMenuItem.Name = "writeTagMenuItem";
            this.writeTagMenuItem.Size = new System.Drawing.Size(289, 22);
            this.writeTagMenuItem.Text = "Запись";
            this.writeTagMenuItem.ToolTipText = "Записать значение переменной";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(286, 6);
            // 
            // messageLogToolStripMenuItem
            // 
            this.actionList.SetAction(this.messageLogToolStripMenuItem, this.actionShowLog);
            this.messageLogToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("messageLogToolStripMenuItem.Image")));
            this.messageLogToolStripMenuItem.Name = "messageLogToolStripMenuItem";
            this.messageLogToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.messageLogToolStripMenuItem.Text = "Показать сообщения";
            // 
            // autoScrollMenuItem
            // 
            this.autoScrollMenuItem.Checked = true;
            this.autoScrollMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.autoScrollMenuItem.Name = "autoScrollMenuItem";
            this.autoScrollMenuItem.Size = new System.Drawing.Size(289, 22);
            this.autoScrollMenuItem.Text = "Авто-прокрутка сообщений";
            this.autoScrollMenuItem.Click += new System.EventHandler(this.autoScrollMenuItem_Click);
            // 
            // abcToolStripMenuItem
            // 
            this.actionList.SetAction(this.abcToolStripMenuItem, this.actionClearLog);
            this.abcToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("abcToolStripMenuItem.Image")));
            this.abcToolStripMenuItem.Name = "abcToolStripMenuItem";
            this.abcToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.abcToolStripMenuItem.Text = "Очистить окно сообщений";
            // 
            // menuItemShowTrace
            // 
            this.actionList.SetAction(this.menuItemShowTrace, this.actionShowTrace);
            this.menuItemShowTrace.CheckOnClick = true;
            this.menuItemShowTrace.Image = ((System.Drawing.Image)(resources.GetObject("menuItemShowTrace.Image")));
            this.menuItemShowTrace.Name = "menuItemShowTrace";
            this.menuItemShowTrace.Size = new System.Drawing.Size(289, 22);
            this.menuItemShowTrace.Text = "Показывать отладочную информацию";
            // 
            // monToolStripSeparator
            // 
            this.monToolStripSeparator.Name = "monToolStripSeparator";
            this.monToolStripSeparator.Size = new System.Drawing.Size(286, 6);
            this.monToolStripSeparator.Visible = false;
            // 
            // monToolStripMenuItem
            // 
            this.monToolStripMenuItem.Image = global::Galsanor.DAS.Properties.Resources.comPort;
            this.monToolStripMenuItem.Name = "monToolStripMenuItem";
            this.monToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+Alt+M";
            this.monToolStripMenuItem.Size = new System.Drawing.Size(289, 22);
            this.monToolStripMenuItem.Text = "Монитор обмена";
            this.monToolStripMenuItem.Visible = false;
            this.monToolStripMenuItem.Click += new System.EventHandler(this.monToolStripMenuItem_Click);
            // 
            // справкаToolStripMenuItem
            // 
            this.справкаToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.helpContentsToolStripMenuItem,
            this.helpAboutToolStripMenuItem});
            this.справкаToolStripMenuItem.Name = "справкаToolStripMenuItem";
            this.справкаToolStripMenuItem.Size = new System.Drawing.Size(65, 20);
            this.справкаToolStripMenuItem.Text = "Справка";
            // 
            // helpContentsToolStripMenuItem
            // 
            this.actionList.SetAction(this.helpContentsToolStripMenuItem, this.actionHelpContents);
            this.helpContentsToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("helpContentsToolStripMenuItem.Image")));
            this.helpContentsToolStripMenuItem.Name = "helpContentsToolStripMenuItem";
            this.helpContentsToolStripMenuItem.Size = new System.Drawing.Size(149, 22);
            this.helpContentsToolStripMenuItem.Text = "Справка";
            // 
            // helpAboutToolStripMenuItem
            // 
            this.actionList.SetAction(this.helpAboutToolStripMenuItem, this.actionHelpAbout);
            this.helpAboutToolStripMenuItem.Name = "helpAboutToolStripMenuItem";
            this.helpAboutToolStripMenuItem.Size = new System.Drawing.Size(149, 22);
            this.helpAboutToolStripMenuItem.Text = "О программе";
            // 
            // trayIcon
            // 
            this.trayIcon.BalloonTipTitle = "OPC сервер ЛОГИКА ";
            this.trayIcon.ContextMenuStrip = this.contextMenuTray;
            this.trayIcon.Text = "OPC сервер ЛОГИКА";
            this.trayIcon.DoubleClick += new System.EventHandler(this.showUi);
            // 
            // contextMenuTray
            // 
            this.contextMenuTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openUiTrayItem,
            this.closeUiTrayItem,
            this.shutdownServerTrayItem});
            this.contextMenuTray.Name = "contextMenuTray";
            this.contextMenuTray.Size = new System.Drawing.Size(209, 92);
            // 
            // openUiTrayItem
            // 
            this.openUiTrayItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.openUiTrayItem.Name = "openUiTrayItem";
            this.openUiTrayItem.Size = new System.Drawing.Size(208, 22);
            this.openUiTrayItem.Text = "Открыть конфигуратор";
            this.openUiTrayItem.Click += new System.EventHandler(this.showUi);
            // 
            // closeUiTrayItem
            // 
            this.actionList.SetAction(this.closeUiTrayItem, this.actionFileExitUI);
            this.closeUiTrayItem.Name = "closeUiTrayItem";
            this.closeUiTrayItem.Size = new System.Drawing.Size(208, 22);
            this.closeUiTrayItem.Text = "Закрыть конфигуратор";
            // 
            // shutdownServerTrayItem
            // 
            this.actionList.SetAction(this.shutdownServerTrayItem, this.actionShutdown);
            this.shutdownServerTrayItem.Image = global::Galsanor.DAS.Properties.Resources.shutdown;
            this.shutdownServerTrayItem.Name = "shutdownServerTrayItem";
            this.shutdownServerTrayItem.Size = new System.Drawing.Size(208, 22);
            this.shutdownServerTrayItem.Text = "Выгрузить сервер";
            // 
            // toolStripServer
            // 
            this.toolStripServer.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStripServer.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton7,
            this.toolStripButton8,
            this.toolStripSeparator9,
            this.toolStripButton11,
            this.toolStripButton12,
            this.toolStripSeparator11,
            this.toolStripButton9,
            this.toolStripButton10});
            this.toolStripServer.Location = new System.Drawing.Point(3, 49);
            this.toolStripServer.Name = "toolStripServer";
            this.toolStripServer.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.toolStripServer.Size = new System.Drawing.Size(162, 25);
            this.toolStripServer.TabIndex = 19;
            this.toolStripServer.Text = "toolStrip2";
            // 
            // toolStripButton7
            // 
            this.actionList.SetAction(this.toolStripButton7, this.actionServerRun);
            this.toolStripButton7.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton7.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton7.Image")));
            this.toolStripButton7.Name = "toolStripButton7";
            this.toolStripButton7.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton7.Text = "Запуск";
            this.toolStripButton7.ToolTipText = "Запустить сервер";
            // 
            // toolStripButton8
            // 
            this.actionList.SetAction(this.toolStripButton8, this.actionServerStop);
            this.toolStripButton8.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton8.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton8.Image")));
            this.toolStripButton8.Name = "toolStripButton8";
            this.toolStripButton8.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton8.Text = "Останов";
            this.toolStripButton8.ToolTipText = "Остановить сервер";
            // 
            // toolStripSeparator9
            // 
            this.toolStripSeparator9.Name = "toolStripSeparator9";
            this.toolStripSeparator9.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButton11
            // 
            this.actionList.SetAction(this.toolStripButton11, this.actionRead);
            this.toolStripButton11.AutoToolTip = false;
            this.toolStripButton11.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton11.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton11.Image")));
            this.toolStripButton11.Name = "toolStripButton11";
            this.toolStripButton11.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton11.Text = "Прочитать значение переменной";
            this.toolStripButton11.ToolTipText = "Прочитать значение переменной (Пробел)";
            // 
            // toolStripButton12
            // 
            this.actionList.SetAction(this.toolStripButton12, this.actionWrite);
            this.toolStripButton12.AutoToolTip = false;
            this.toolStripButton12.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton12.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton12.Image")));
            this.toolStripButton12.Name = "toolStripButton12";
            this.toolStripButton12.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton12.Text = "Запись";
            this.toolStripButton12.ToolTipText = "Записать значение переменной";
            // 
            // toolStripSeparator11
            // 
            this.toolStripSeparator11.Name = "toolStripSeparator11";
            this.toolStripSeparator11.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButton9
            // 
            this.actionList.SetAction(this.toolStripButton9, this.actionShowLog);
            this.toolStripButton9.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton9.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton9.Image")));
            this.toolStripButton9.Name = "toolStripButton9";
            this.toolStripButton9.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton9.Text = "Показать сообщения";
            this.toolStripButton9.ToolTipText = "Показать сообщения сервера";
            // 
            // toolStripButton10
            // 
            this.actionList.SetAction(this.toolStripButton10, this.actionClearLog);
            this.toolStripButton10.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton10.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton10.Image")));
            this.toolStripButton10.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton10.Name = "toolStripButton10";
            this.toolStripButton10.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton10.Text = "Очистить окно сообщений";
            // 
            // createConfigButton
            // 
            this.createConfigButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.createConfigButton.Name = "createConfigButton";
            this.createConfigButton.Size = new System.Drawing.Size(23, 22);
            this.createConfigButton.Text = "toolStripButton5";
            this.createConfigButton.ToolTipText = "Создать конфигурацию";
            // 
            // openConfigButton
            // 
            this.openConfigButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.openConfigButton.Name = "openConfigButton";
            this.openConfigButton.Size = new System.Drawing.Size(23, 22);
            this.openConfigButton.Text = "toolStripButton1";
            this.openConfigButton.ToolTipText = "Загрузить конфигурацию";
            // 
            // saveConfigButton
            // 
            this.saveConfigButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.saveConfigButton.Name = "saveConfigButton";
            this.saveConfigButton.Size = new System.Drawing.Size(23, 22);
            this.saveConfigButton.Text = "toolStripButton2";
            this.saveConfigButton.ToolTipText = "Сохранить конфигурацию";
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton1.Text = "toolStripButton1";
            // 
            // addLeafButton
            // 
            this.addLeafButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.addLeafButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.addLeafButton.Name = "addLeafButton";
            this.addLeafButton.Size = new System.Drawing.Size(29, 22);
            this.addLeafButton.Text = "toolStripDropDownButton1";
            this.addLeafButton.ToolTipText = "Добавить элементы конфигурации";
            this.addLeafButton.DropDownOpening += new System.EventHandler(this.addElement_Opening);
            // 
            // deleteButton
            // 
            this.deleteButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new System.Drawing.Size(23, 22);
            this.deleteButton.Text = "toolStripButton7";
            this.deleteButton.ToolTipText = "Удалить элемент";
            // 
            // runButton
            // 
            this.runButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.runButton.Name = "runButton";
            this.runButton.Size = new System.Drawing.Size(23, 22);
            this.runButton.Text = "+";
            this.runButton.ToolTipText = "Запустить сервер";
            // 
            // stopButton
            // 
            this.stopButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(23, 22);
            this.stopButton.Text = "toolStripButton4";
            this.stopButton.ToolTipText = "Остановить сервер";
            // 
            // toolStripDropDownButton1
            // 
            this.toolStripDropDownButton1.AutoToolTip = false;
            this.toolStripDropDownButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripDropDownButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripDropDownButton1.Image")));
            this.toolStripDropDownButton1.Name = "toolStripDropDownButton1";
            this.toolStripDropDownButton1.Size = new System.Drawing.Size(29, 22);
            this.toolStripDropDownButton1.Text = "Добавить элемент";
            this.toolStripDropDownButton1.ToolTipText = "Добавить элемент конфигурации";
            this.toolStripDropDownButton1.DropDownOpening += new System.EventHandler(this.addElement_Opening);
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "ocf";
            this.saveFileDialog.Filter = "Конфигурация OPC сервера (*.ocf) | *.ocf";
            // 
            // treeImageList
            // 
            this.treeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("treeImageList.ImageStream")));
            this.treeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.treeImageList.Images.SetKeyName(0, "blank");
            this.treeImageList.Images.SetKeyName(1, "bus");
            this.treeImageList.Images.SetKeyName(2, "offline");
            this.treeImageList.Images.SetKeyName(3, "serial");
            this.treeImageList.Images.SetKeyName(4, "modem");
            this.treeImageList.Images.SetKeyName(5, "tcp");
            this.treeImageList.Images.SetKeyName(6, "server");
            this.treeImageList.Images.SetKeyName(7, "pipe");
            this.treeImageList.Images.SetKeyName(8, "udp");
            this.treeImageList.Images.SetKeyName(9, "radius");
            this.treeImageList.Images.SetKeyName(10, "flow");
            this.treeImageList.Images.SetKeyName(11, "tagSetting");
            this.treeImageList.Images.SetKeyName(12, "tagRealtime");
            this.treeImageList.Images.SetKeyName(13, "archive");
            this.treeImageList.Images.SetKeyName(14, "archiveField");
            this.treeImageList.Images.SetKeyName(15, "energy");
            this.treeImageList.Images.SetKeyName(16, "heat");
            this.treeImageList.Images.SetKeyName(17, "gas");
            this.treeImageList.Images.SetKeyName(18, "tag");
            this.treeImageList.Images.SetKeyName(19, "folder");
            this.treeImageList.Images.SetKeyName(20, "sys_ch");
            this.treeImageList.Images.SetKeyName(21, "channel");
            // 
            // contextMenuLogWindow
            // 
            this.contextMenuLogWindow.ImageScalingSize = new System.Drawing.Size(16, 16);
            this.contextMenuLogWindow.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyLogToolStripMenuItem});
            this.contextMenuLogWindow.Name = "contextMenuStrip1";
            this.contextMenuLogWindow.Size = new System.Drawing.Size(148, 34);
            this.contextMenuLogWindow.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuLogWindow_Opening);
            // 
            // copyLogToolStripMenuItem
            // 
            this.copyLogToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("copyLogToolStripMenuItem.Image")));
            this.copyLogToolStripMenuItem.Name = "copyLogToolStripMenuItem";
            this.copyLogToolStripMenuItem.Size = new System.Drawing.Size(147, 30);
            this.copyLogToolStripMenuItem.Text = "Копировать";
            this.copyLogToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // cfgView
            // 
            this.cfgView.BackColor = System.Drawing.SystemColors.Window;
            this.cfgView.Columns.Add(this.treeColumnName);
            this.cfgView.Columns.Add(this.treeColumnValue);
            this.cfgView.Columns.Add(this.treeColumnEU);
            this.cfgView.Columns.Add(this.treeColumnIO);
            this.cfgView.Columns.Add(this.treeColumnQuality);
            this.cfgView.Columns.Add(this.treeColumnTimestamp);
            this.cfgView.Columns.Add(this.treeColumnDescription);
            this.cfgView.DefaultToolTipProvider = null;
            this.cfgView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cfgView.DragDropMarkColor = System.Drawing.Color.Black;
            this.cfgView.FullRowSelect = true;
            this.cfgView.LineColor = System.Drawing.SystemColors.ControlDark;
            this.cfgView.Location = new System.Drawing.Point(0, 0);
            this.cfgView.Model = null;
            this.cfgView.Name = "cfgView";
            this.cfgView.NodeControls.Add(this.nodeIcon);
            this.cfgView.NodeControls.Add(this.nodeName);
            this.cfgView.NodeControls.Add(this.tagValue);
            this.cfgView.NodeControls.Add(this.tagEU);
            this.cfgView.NodeControls.Add(this.tagQuality);
            this.cfgView.NodeControls.Add(this.tagTimestamp);
            this.cfgView.NodeControls.Add(this.opWriteIcon);
            this.cfgView.NodeControls.Add(this.opReadIcon);
            this.cfgView.NodeControls.Add(this.nodeDescription);
            this.cfgView.RowHeight = 18;
            this.cfgView.SelectedNode = null;
            this.cfgView.ShowNodeToolTips = true;
            this.cfgView.Size = new System.Drawing.Size(699, 419);
            this.cfgView.TabIndex = 1;
            this.cfgView.Text = "treeViewAdv1";
            this.cfgView.UseColumns = true;
            this.cfgView.NodeMouseClick += new System.EventHandler<Aga.Controls.Tree.TreeNodeAdvMouseEventArgs>(this.cfgView_NodeMouseClick);
            this.cfgView.NodeMouseDoubleClick += new System.EventHandler<Aga.Controls.Tree.TreeNodeAdvMouseEventArgs>(this.cfgView_NodeMouseDoubleClick);
            this.cfgView.SelectionChanged += new System.EventHandler(this.cfgView_SelectionChanged);
            this.cfgView.Expanding += new System.EventHandler<Aga.Controls.Tree.TreeViewAdvEventArgs>(this.cfgView_Expanding);
            this.cfgView.RowDraw += new System.EventHandler<Aga.Controls.Tree.TreeViewRowDrawEventArgs>(this.cfgView_RowDraw);
            this.cfgView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cfgView_KeyDown);
            this.cfgView.MouseDown += new System.Windows.Forms.MouseEventHandler(this.cfgView_MouseDown);
            this.cfgView.MouseMove += new System.Windows.Forms.MouseEventHandler(this.cfgView_MouseMove);
            this.cfgView.MouseUp += new System.Windows.Forms.MouseEventHandler(this.cfgView_MouseUp);
            // 
            // treeColumnName
            // 
            this.treeColumnName.Header = "Элемент";
            this.treeColumnName.SortOrder = System.Windows.Forms.SortOrder.None;
            this.treeColumnName.TooltipText = null;
            this.treeColumnName.Width = 220;
            // 
            // treeColumnValue
            // 
            this.treeColumnValue.Header = "Значение";
            this.treeColumnValue.SortOrder = System.Windows.Forms.SortOrder.None;
            this.treeColumnValue.TooltipText = null;
            this.treeColumnValue.Width = 120;
            // 
            // treeColumnEU
            // 
            this.treeColumnEU.Header = "Ед.изм";
            this.treeColumnEU.SortOrder = System.Windows.Forms.SortOrder.None;
            this.treeColumnEU.TooltipText = "Единицы измерения";
            // 
            // treeColumnIO
            // 
            this.treeColumnIO.Header = "↓↑";
            this.treeColumnIO.MaxColumnWidth = 35;
            this.treeColumnIO.MinColumnWidth = 35;
            this.treeColumnIO.SortOrder = System.Windows.Forms.SortOrder.None;
            this.treeColumnIO.TooltipText = null;
            this.treeColumnIO.Width = 35;
            // 
            // treeColumnQuality
            // 
            this.treeColumnQuality.Header = "Качество";
            this.treeColumnQuality.SortOrder = System.Windows.Forms.SortOrder.None;
            this.treeColumnQuality.TooltipText = null;
            this.treeColumnQuality.Width = 90;
            // 
            // treeColumnTimestamp
            // 
            this.treeColumnTimestamp.Header = "Время";
            this.treeColumnTimestamp.SortOrder = System.Windows.Forms.SortOrder.None;
            this.treeColumnTimestamp.TooltipText = null;
            this.treeColumnTimestamp.Width = 130;
            // 
            // treeColumnDescription
            // 
            this.treeColumnDescription.Header = "Описание";
            this.treeColumnDescription.SortOrder = System.Windows.Forms.SortOrder.None;
            this.treeColumnDescription.TooltipText = null;
            this.treeColumnDescription.Width = 330;
            // 
            // nodeIcon
            // 
            this.nodeIcon.DataPropertyName = "Image";
            this.nodeIcon.LeftMargin = 1;
            this.nodeIcon.ParentColumn = this.treeColumnName;
            this.nodeIcon.ScaleMode = Aga.Controls.Tree.ImageScaleMode.Clip;
            // 
            // nodeName
            // 
            this.nodeName.DataPropertyName = "Text";
            this.nodeName.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.nodeName.IncrementalSearchEnabled = true;
            this.nodeName.LeftMargin = 3;
            this.nodeName.ParentColumn = this.treeColumnName;
            // 
            // tagValue
            // 
            this.tagValue.DataPropertyName = "Value";
            this.tagValue.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.tagValue.IncrementalSearchEnabled = true;
            this.tagValue.LeftMargin = 3;
            this.tagValue.ParentColumn = this.treeColumnValue;
            this.tagValue.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tagValue.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
            // 
            // tagEU
            // 
            this.tagEU.DataPropertyName = "EU";
            this.tagEU.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.tagEU.IncrementalSearchEnabled = true;
            this.tagEU.LeftMargin = 3;
            this.tagEU.ParentColumn = this.treeColumnEU;
            // 
            // tagQuality
            // 
            this.tagQuality.DataPropertyName = "Quality";
            this.tagQuality.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.tagQuality.IncrementalSearchEnabled = true;
            this.tagQuality.LeftMargin = 3;
            this.tagQuality.ParentColumn = this.treeColumnQuality;
            // 
            // tagTimestamp
            // 
            this.tagTimestamp.DataPropertyName = "Timestamp";
            this.tagTimestamp.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.tagTimestamp.IncrementalSearchEnabled = true;
            this.tagTimestamp.LeftMargin = 3;
            this.tagTimestamp.ParentColumn = this.treeColumnTimestamp;
            // 
            // opWriteIcon
            // 
            this.opWriteIcon.DataPropertyName = "imgWrite";
            this.opWriteIcon.LeftMargin = 0;
            this.opWriteIcon.ParentColumn = this.treeColumnIO;
            this.opWriteIcon.ScaleMode = Aga.Controls.Tree.ImageScaleMode.Clip;
            // 
            // opReadIcon
            // 
            this.opReadIcon.DataPropertyName = "imgRead";
            this.opReadIcon.LeftMargin = 0;
            this.opReadIcon.ParentColumn = this.treeColumnIO;
            this.opReadIcon.ScaleMode = Aga.Controls.Tree.ImageScaleMode.Clip;
            // 
            // nodeDescription
            // 
            this.nodeDescription.DataPropertyName = "Description";
            this.nodeDescription.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.nodeDescription.IncrementalSearchEnabled = true;
            this.nodeDescription.LeftMargin = 3;
            this.nodeDescription.ParentColumn = this.treeColumnDescription;
            this.nodeDescription.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
            this.nodeDescription.TrimMultiLine = true;
            // 
            // propertyGrid
            // 
            this.propertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyGrid.Location = new System.Drawing.Point(0, 0);
            this.propertyGrid.Name = "propertyGrid";
            this.propertyGrid.PropertySort = System.Windows.Forms.PropertySort.Categorized;
            this.propertyGrid.Size = new System.Drawing.Size(281, 419);
            this.propertyGrid.TabIndex = 0;
            this.propertyGrid.ToolbarVisible = false;
            this.propertyGrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.propertyGrid_PropertyValueChanged);
            // 
            // statusStrip
            // 
            this.statusStrip.ImageScalingSize = new System.Drawing.Size(16, 16);
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabelOpc,
            this.statusLabelDA,
            this.statusLabelHDA});
            this.statusStrip.Location = new System.Drawing.Point(0, 639);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(984, 22);
            this.statusStrip.TabIndex = 26;
            this.statusStrip.Text = "statusStrip1";
            // 
            // statusLabelOpc
            // 
            this.statusLabelOpc.AutoSize = false;
            this.statusLabelOpc.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.statusLabelOpc.BorderStyle = System.Windows.Forms.Border3DStyle.SunkenOuter;
            this.statusLabelOpc.Name = "statusLabelOpc";
            this.statusLabelOpc.Size = new System.Drawing.Size(200, 17);
            this.statusLabelOpc.Text = "OPC";
            this.statusLabelOpc.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // statusLabelDA
            // 
            this.statusLabelDA.AutoSize = false;
            this.statusLabelDA.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.statusLabelDA.BorderStyle = System.Windows.Forms.Border3DStyle.SunkenOuter;
            this.statusLabelDA.Name = "statusLabelDA";
            this.statusLabelDA.Size = new System.Drawing.Size(118, 17);
            this.statusLabelDA.Text = "DA";
            this.statusLabelDA.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // statusLabelHDA
            // 
            this.statusLabelHDA.AutoSize = false;
            this.statusLabelHDA.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.statusLabelHDA.BorderStyle = System.Windows.Forms.Border3DStyle.SunkenOuter;
            this.statusLabelHDA.Name = "statusLabelHDA";
            this.statusLabelHDA.Size = new System.Drawing.Size(118, 17);
            this.statusLabelHDA.Text = "HDA";
            this.statusLabelHDA.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripContainer1
            // 
            this.toolStripContainer1.BottomToolStripPanelVisible = false;
            this.toolStripContainer1.ContentPanel.Controls.Add(this.splitContainer_Main_Msg);
            this.toolStripContainer1.ContentPanel.Size = new System.Drawing.Size(984, 565);
            this.toolStripContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.toolStripContainer1.LeftToolStripPanelVisible = false;
            this.toolStripContainer1.Location = new System.Drawing.Point(0, 0);
            this.toolStripContainer1.Name = "toolStripContainer1";
            this.toolStripContainer1.RightToolStripPanelVisible = false;
            this.toolStripContainer1.Size = new System.Drawing.Size(984, 639);
            this.toolStripContainer1.TabIndex = 31;
            this.toolStripContainer1.Text = "toolStripContainer1";
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.menuStrip);
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolStripTree);
            this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolStripServer);
            // 
            // splitContainer_Main_Msg
            // 
            this.splitContainer_Main_Msg.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer_Main_Msg.Location = new System.Drawing.Point(0, 0);
            this.splitContainer_Main_Msg.Name = "splitContainer_Main_Msg";
            this.splitContainer_Main_Msg.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer_Main_Msg.Panel1.Controls.Add(this.splitContainer_Tree_Properties);
            this.splitContainer_Main_Msg.Panel2.Controls.Add(this.logGridView);
            this.splitContainer_Main_Msg.Size = new System.Drawing.Size(984, 565);
            this.splitContainer_Main_Msg.SplitterDistance = 419;
            this.splitContainer_Main_Msg.TabIndex = 21;
            // 
            // splitContainer_Tree_Properties
            // 
            this.splitContainer_Tree_Properties.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer_Tree_Properties.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer_Tree_Properties.Location = new System.Drawing.Point(0, 0);
            this.splitContainer_Tree_Properties.Name = "splitContainer_Tree_Properties";
            this.splitContainer_Tree_Properties.Panel1.Controls.Add(this.cfgView);
            this.splitContainer_Tree_Properties.Panel2.Controls.Add(this.propertyGrid);
            this.splitContainer_Tree_Properties.Panel2MinSize = 10;
            this.splitContainer_Tree_Properties.Size = new System.Drawing.Size(984, 419);
            this.splitContainer_Tree_Properties.SplitterDistance = 699;
            this.splitContainer_Tree_Properties.TabIndex = 20;
            // 
            // logGridView
            // 
            this.logGridView.AllowUserToAddRows = false;
            this.logGridView.AllowUserToDeleteRows = false;
            this.logGridView.AllowUserToResizeRows = false;
            this.logGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.logGridView.BackgroundColor = System.Drawing.SystemColors.Window;
            this.logGridView.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
            this.logGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.logGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.timeColumn,
            this.msgClassColumn,
            this.facilityColumn,
            this.entityColumn,
            this.messageColumn,
            this.extInfoColumn});
            this.logGridView.ContextMenuStrip = this.contextMenuLogWindow;
            this.logGridView.DefaultCellStyle = dataGridViewCellStyle1;
            this.logGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logGridView.Location = new System.Drawing.Point(0, 0);
            this.logGridView.Name = "logGridView";
            this.logGridView.ReadOnly = true;
            this.logGridView.RowHeadersVisible = false;
            this.logGridView.RowHeadersWidth = 62;
            this.logGridView.RowTemplate.Height = 18;
            this.logGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.logGridView.Size = new System.Drawing.Size(984, 142);
            this.logGridView.TabIndex = 0;
            this.logGridView.CellPainting += new System.Windows.Forms.DataGridViewCellPaintingEventHandler(this.dataGridView_CellPainting);
            this.logGridView.RowsAdded += new System.Windows.Forms.DataGridViewRowsAddedEventHandler(this.dataGridView_RowsAdded);
            // 
            // timeColumn
            // 
            this.timeColumn.DataPropertyName = "timestamp";
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle1.Format = "G";
            dataGridViewCellStyle1.NullValue = null;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.ButtonFace;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.timeColumn.DefaultCellStyle = dataGridViewCellStyle1;
            this.timeColumn.FillWeight = 70F;
            this.timeColumn.HeaderText = "Время";
            this.timeColumn.MinimumWidth = 8;
            this.timeColumn.Name = "timeColumn";
            this.timeColumn.ReadOnly = true;
            // 
            // msgClassColumn
            // 
            this.msgClassColumn.DataPropertyName = "class";
            this.msgClassColumn.FillWeight = 20F;
            this.msgClassColumn.HeaderText = "Тип";
            this.msgClassColumn.MinimumWidth = 8;
            this.msgClassColumn.Name = "msgClassColumn";
            this.msgClassColumn.ReadOnly = true;
            this.msgClassColumn.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // facilityColumn
            // 
            this.facilityColumn.DataPropertyName = "facility";
            this.facilityColumn.FillWeight = 50F;
            this.facilityColumn.HeaderText = "Уровень";
            this.facilityColumn.MinimumWidth = 8;
            this.facilityColumn.Name = "facilityColumn";
            this.facilityColumn.ReadOnly = true;
            // 
            // entityColumn
            // 
            this.entityColumn.DataPropertyName = "entity";
            this.entityColumn.FillWeight = 70F;
            this.entityColumn.HeaderText = "Объект";
            this.entityColumn.MinimumWidth = 8;
            this.entityColumn.Name = "entityColumn";
            this.entityColumn.ReadOnly = true;
            // 
            // messageColumn
            // 
            this.messageColumn.DataPropertyName = "message";
            this.messageColumn.HeaderText = "Сообщение";
            this.messageColumn.MinimumWidth = 8;
            this.messageColumn.Name = "messageColumn";
            this.messageColumn.ReadOnly = true;
            // 
            // extInfoColumn
            // 
            this.extInfoColumn.DataPropertyName = "extinfo";
            this.extInfoColumn.HeaderText = "Сведения";
            this.extInfoColumn.MinimumWidth = 8;
            this.extInfoColumn.Name = "extInfoColumn";
            this.extInfoColumn.ReadOnly = true;
            // 
            // toolStripTree
            // 
            this.toolStripTree.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStripTree.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton2,
            this.toolStripButton3,
            this.toolStripButton4,
            this.toolStripSeparator16,
            this.toolStripDropDownButton1,
            this.toolStripButton5,
            this.toolStripSeparator13,
            this.toolStripButton15,
            this.toolStripSeparator15,
            this.toolStripButton6});
            this.toolStripTree.Location = new System.Drawing.Point(3, 24);
            this.toolStripTree.Name = "toolStripTree";
            this.toolStripTree.Size = new System.Drawing.Size(197, 25);
            this.toolStripTree.TabIndex = 20;
            // 
            // toolStripButton2
            // 
            this.actionList.SetAction(this.toolStripButton2, this.actionFileNew);
            this.toolStripButton2.AutoToolTip = false;
            this.toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
            this.toolStripButton2.Name = "toolStripButton2";
            this.toolStripButton2.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton2.Text = "Создать";
            this.toolStripButton2.ToolTipText = "Создать новый файл конфигурации";
            // 
            // toolStripButton3
            // 
            this.actionList.SetAction(this.toolStripButton3, this.actionFileOpen);
            this.toolStripButton3.AutoToolTip = false;
            this.toolStripButton3.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton3.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton3.Image")));
            this.toolStripButton3.Name = "toolStripButton3";
            this.toolStripButton3.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton3.Text = "Открыть";
            this.toolStripButton3.ToolTipText = "Открыть существующий файл конфигурации";
            // 
            // toolStripButton4
            // 
            this.actionList.SetAction(this.toolStripButton4, this.actionFileSave);
            this.toolStripButton4.AutoToolTip = false;
            this.toolStripButton4.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton4.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton4.Image")));
            this.toolStripButton4.Name = "toolStripButton4";
            this.toolStripButton4.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton4.Text = "Сохранить";
            this.toolStripButton4.ToolTipText = "Сохранить файл конфигурации";
            // 
            // toolStripSeparator16
            // 
            this.toolStripSeparator16.Name = "toolStripSeparator16";
            this.toolStripSeparator16.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButton5
            // 
            this.actionList.SetAction(this.toolStripButton5, this.actionEditAddBranch);
            this.toolStripButton5.AutoToolTip = false;
            this.toolStripButton5.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton5.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton5.Image")));
            this.toolStripButton5.Name = "toolStripButton5";
            this.toolStripButton5.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton5.Text = "Добавить ветвь";
            this.toolStripButton5.ToolTipText = "Добавить ветвь элементов";
            // 
            // toolStripSeparator13
            // 
            this.toolStripSeparator13.Name = "toolStripSeparator13";
            this.toolStripSeparator13.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButton15
            // 
            this.actionList.SetAction(this.toolStripButton15, this.actionClone);
            this.toolStripButton15.AutoToolTip = false;
            this.toolStripButton15.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton15.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton15.Image")));
            this.toolStripButton15.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton15.Name = "toolStripButton15";
            this.toolStripButton15.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton15.Text = "Клонировать";
            this.toolStripButton15.ToolTipText = "Клонировать выделенный элемент конфигурации";
            // 
            // toolStripSeparator15
            // 
            this.toolStripSeparator15.Name = "toolStripSeparator15";
            this.toolStripSeparator15.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripButton6
            // 
            this.actionList.SetAction(this.toolStripButton6, this.actionEditDelete);
            this.toolStripButton6.AutoToolTip = false;
            this.toolStripButton6.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton6.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton6.Image")));
            this.toolStripButton6.Name = "toolStripButton6";
            this.toolStripButton6.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton6.Text = "Удалить";
            this.toolStripButton6.ToolTipText = "Удалить выделенный элемент конфигурации";
            // 
            // logImageList
            // 
            this.logImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("logImageList.ImageStream")));
            this.logImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.logImageList.Images.SetKeyName(0, "Trace");
            this.logImageList.Images.SetKeyName(1, "Debug");
            this.logImageList.Images.SetKeyName(2, "Info");
            this.logImageList.Images.SetKeyName(3, "Warn");
            this.logImageList.Images.SetKeyName(4, "Error");
            this.logImageList.Images.SetKeyName(5, "Fatal");
            // 
            // timerRestoreForm
            // 
            this.timerRestoreForm.Interval = 300;
            this.timerRestoreForm.Tick += new System.EventHandler(this.timerRestoreWatch_Tick);
            // 
            // timerPollSrvState
            // 
            this.timerPollSrvState.Interval = 250;
            this.timerPollSrvState.Tick += new System.EventHandler(this.timerPollSrvState_Tick);
            // 
            // actionList
            // 
            this.actionList.Actions.Add(this.actionFileNew);
            this.actionList.Actions.Add(this.actionFileOpen);
            this.actionList.Actions.Add(this.actionFileSave);
            this.actionList.Actions.Add(this.actionFileSaveAs);
            this.actionList.Actions.Add(this.actionFileExitUI);
            this.actionList.Actions.Add(this.actionServerRun);
            this.actionList.Actions.Add(this.actionServerStop);
            this.actionList.Actions.Add(this.actionEditAdd);
            this.actionList.Actions.Add(this.actionHelpAbout);
            this.actionList.Actions.Add(this.actionEditAddBranch);
            this.actionList.Actions.Add(this.actionEditDelete);
            this.actionList.Actions.Add(this.actionHelpContents);
            this.actionList.Actions.Add(this.actionShowLog);
            this.actionList.Actions.Add(this.actionClearLog);
            this.actionList.Actions.Add(this.actionRead);
            this.actionList.Actions.Add(this.actionWrite);
            this.actionList.Actions.Add(this.actionClone);
            this.actionList.Actions.Add(this.actionShutdown);
            this.actionList.Actions.Add(this.actionShowTrace);
            this.actionList.ContainerControl = this;
            // 
            // actionServerRun
            // 
            this.actionServerRun.Image = ((System.Drawing.Image)(resources.GetObject("actionServerRun.Image")));
            this.actionServerRun.Text = "Запуск";
            this.actionServerRun.ToolTipText = "Запустить сервер";
            this.actionServerRun.Execute += new System.EventHandler(this.actionServerRun_Execute);
            // 
            // actionServerStop
            // 
            this.actionServerStop.Image = ((System.Drawing.Image)(resources.GetObject("actionServerStop.Image")));
            this.actionServerStop.Text = "Останов";
            this.actionServerStop.ToolTipText = "Остановить работу сервера";
            this.actionServerStop.Execute += new System.EventHandler(this.actionServerStop_Execute);
            // 
            // actionRead
            // 
            this.actionRead.Image = ((System.Drawing.Image)(resources.GetObject("actionRead.Image")));
            this.actionRead.ShortcutKeys = System.Windows.Forms.Keys.Space;
            this.actionRead.Text = "Чтение";
            this.actionRead.ToolTipText = "Прочитать значение переменной (Пробел)";
            this.actionRead.Execute += new System.EventHandler(this.actionRead_Execute);
            // 
            // actionWrite
            // 
            this.actionWrite.Image = ((System.Drawing.Image)(resources.GetObject("actionWrite.Image")));
            this.actionWrite.Text = "Запись";
            this.actionWrite.ToolTipText = "Записать значение переменной";
            this.actionWrite.Execute += new System.EventHandler(this.actionWrite_Execute);
            // 
            // actionShowLog
            // 
            this.actionShowLog.Image = ((System.Drawing.Image)(resources.GetObject("actionShowLog.Image")));
            this.actionShowLog.Text = "Показать сообщения";
            this.actionShowLog.Execute += new System.EventHandler(this.actionServerMessages_Execute);
            // 
            // actionClearLog
            // 
            this.actionClearLog.Image = ((System.Drawing.Image)(resources.GetObject("actionClearLog.Image")));
            this.actionClearLog.Text = "Очистить окно сообщений";
            this.actionClearLog.Execute += new System.EventHandler(this.actionClearLog_Execute);
            // 
            // actionFileNew
            // 
            this.actionFileNew.Image = ((System.Drawing.Image)(resources.GetObject("actionFileNew.Image")));
            this.actionFileNew.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N)));
            this.actionFileNew.Text = "Создать";
            this.actionFileNew.ToolTipText = "Создать новый файл конфигурации";
            this.actionFileNew.Execute += new System.EventHandler(this.actionFileNew_Execute);
            // 
            // actionFileOpen
            // 
            this.actionFileOpen.Image = ((System.Drawing.Image)(resources.GetObject("actionFileOpen.Image")));
            this.actionFileOpen.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
            this.actionFileOpen.Text = "Открыть";
            this.actionFileOpen.ToolTipText = "Открыть существующий файл конфигурации";
            this.actionFileOpen.Execute += new System.EventHandler(this.actionFileOpen_Execute);
            // 
            // actionFileSave
            // 
            this.actionFileSave.Image = ((System.Drawing.Image)(resources.GetObject("actionFileSave.Image")));
            this.actionFileSave.Text = "Сохранить";
            this.actionFileSave.ToolTipText = "Сохранить файл конфигурации";
            this.actionFileSave.Execute += new System.EventHandler(this.actionFileSave_Execute);
            // 
            // actionEditAddBranch
            // 
            this.actionEditAddBranch.Image = ((System.Drawing.Image)(resources.GetObject("actionEditAddBranch.Image")));
            this.actionEditAddBranch.Text = "Добавить ветвь";
            this.actionEditAddBranch.ToolTipText = "Добавить ветвь элементов";
            this.actionEditAddBranch.Execute += new System.EventHandler(this.actionEditAddBranch_Execute);
            // 
            // actionClone
            // 
            this.actionClone.Image = ((System.Drawing.Image)(resources.GetObject("actionClone.Image")));
            this.actionClone.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.D)));
            this.actionClone.Text = "Клонировать";
            this.actionClone.ToolTipText = "Клонировать выделенный элемент конфигурации";
            this.actionClone.Execute += new System.EventHandler(this.actionClone_Execute);
            // 
            // actionEditDelete
            // 
            this.actionEditDelete.Image = ((System.Drawing.Image)(resources.GetObject("actionEditDelete.Image")));
            this.actionEditDelete.ShortcutKeys = System.Windows.Forms.Keys.Delete;
            this.actionEditDelete.Text = "Удалить";
            this.actionEditDelete.ToolTipText = "Удалить выделенный элемент конфигурации";
            this.actionEditDelete.Execute += new System.EventHandler(this.actionEditDelete_Execute);
            // 
            // actionFileSaveAs
            // 
            this.actionFileSaveAs.Text = "Сохранить как...";
            this.actionFileSaveAs.ToolTipText = "Сохранить файл конфигурации с указанием имени";
            this.actionFileSaveAs.Execute += new System.EventHandler(this.actionFileSaveAs_Execute);
            // 
            // actionFileExitUI
            // 
            this.actionFileExitUI.Text = "Закрыть конфигуратор";
            this.actionFileExitUI.Execute += new System.EventHandler(this.actionFileExit_Execute);
            // 
            // actionShutdown
            // 
            this.actionShutdown.Image = global::Galsanor.DAS.Properties.Resources.shutdown;
            this.actionShutdown.Text = "Выгрузить сервер";
            this.actionShutdown.Execute += new System.EventHandler(this.actionShutdown_Execute);
            // 
            // actionEditAdd
            // 
            this.actionEditAdd.Image = ((System.Drawing.Image)(resources.GetObject("actionEditAdd.Image")));
            this.actionEditAdd.Text = "Добавить элемент";
            this.actionEditAdd.ToolTipText = "Добавить элемент конфигурации";
            // 
            // actionShowTrace
            // 
            this.actionShowTrace.CheckOnClick = true;
            this.actionShowTrace.Image = ((System.Drawing.Image)(resources.GetObject("actionShowTrace.Image")));
            this.actionShowTrace.Text = "Показывать отладочную информацию";
            this.actionShowTrace.Execute += new System.EventHandler(this.actionShowTrace_Execute);
            // 
            // actionHelpContents
            // 
            this.actionHelpContents.Image = ((System.Drawing.Image)(resources.GetObject("actionHelpContents.Image")));
            this.actionHelpContents.Text = "Справка";
            this.actionHelpContents.Execute += new System.EventHandler(this.actionHelpContents_Execute);
            // 
            // actionHelpAbout
            // 
            this.actionHelpAbout.Text = "О программе";
            this.actionHelpAbout.TextPrefix = "О программе {0}...";
            this.actionHelpAbout.Execute += new System.EventHandler(this.helpAboutAction_Execute);
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(984, 661);
            this.Controls.Add(this.toolStripContainer1);
            this.Controls.Add(this.statusStrip);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MainMenuStrip = this.menuStrip;
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "OpcServer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.contextMenuTree.ResumeLayout(false);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.contextMenuTray.ResumeLayout(false);
            this.toolStripServer.ResumeLayout(false);
            this.toolStripServer.PerformLayout();
            this.contextMenuLogWindow.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.toolStripContainer1.ContentPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
            this.toolStripContainer1.TopToolStripPanel.PerformLayout();
            this.toolStripContainer1.ResumeLayout(false);
            this.toolStripContainer1.PerformLayout();
            this.splitContainer_Main_Msg.Panel1.ResumeLayout(false);
            this.splitContainer_Main_Msg.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer_Main_Msg)).EndInit();
            this.splitContainer_Main_Msg.ResumeLayout(false);
            this.splitContainer_Tree_Properties.Panel1.ResumeLayout(false);
            this.splitContainer_Tree_Properties.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer_Tree_Properties)).EndInit();
            this.splitContainer_Tree_Properties.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.logGridView)).EndInit();
            this.toolStripTree.ResumeLayout(false);
            this.toolStripTree.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.actionList)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.actionHelpAbout)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.ToolStripButton openConfigButton;
        private System.Windows.Forms.ToolStripButton saveConfigButton;
        private System.Windows.Forms.ToolStripButton runButton;
        private System.Windows.Forms.ToolStripButton stopButton;
        private System.Windows.Forms.ToolStripButton createConfigButton;
        private System.Windows.Forms.ToolStripButton deleteButton;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.ContextMenuStrip contextMenuTree;
        private System.Windows.Forms.ToolStripMenuItem addBranchToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ToolStripDropDownButton addLeafButton;
        private System.Windows.Forms.ToolStripMenuItem addToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton toolStripButton1;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveAsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem справкаToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpContentsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpAboutToolStripMenuItem;
        private System.Windows.Forms.NotifyIcon trayIcon;
        private System.Windows.Forms.ContextMenuStrip contextMenuTray;
        private System.Windows.Forms.ToolStripMenuItem openUiTrayItem;
        private System.Windows.Forms.ToolStrip toolStripServer;
        private System.Windows.Forms.ToolStripButton toolStripButton7;
        private System.Windows.Forms.ToolStripButton toolStripButton8;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
        private Crad.Windows.Forms.Actions.ActionList actionList;
        private Crad.Windows.Forms.Actions.Action actionFileNew;
        private Crad.Windows.Forms.Actions.Action actionFileOpen;
        private Crad.Windows.Forms.Actions.Action actionFileSave;
        private Crad.Windows.Forms.Actions.Action actionFileSaveAs;
        private Crad.Windows.Forms.Actions.Action actionFileExitUI;
        private Crad.Windows.Forms.Actions.Action actionServerRun;
        private Crad.Windows.Forms.Actions.Action actionServerStop;
        private System.Windows.Forms.ToolStripMenuItem serverToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem runToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem messageLogToolStripMenuItem;
        private Crad.Windows.Forms.Actions.Action actionEditAdd;
        private Crad.Windows.Forms.Actions.AboutAction actionHelpAbout;
        private Crad.Windows.Forms.Actions.Action actionEditAddBranch;
        private Crad.Windows.Forms.Actions.Action actionEditDelete;
        private Crad.Windows.Forms.Actions.Action actionHelpContents;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.ToolStripMenuItem mruListMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private Crad.Windows.Forms.Actions.Action actionShowLog;
        private System.Windows.Forms.ToolStripButton toolStripButton9;
        private System.Windows.Forms.ToolStripMenuItem closeUiTrayItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuLogWindow;
        private System.Windows.Forms.ToolStripMenuItem copyLogToolStripMenuItem;
        internal Crad.Windows.Forms.Actions.Action actionRead;
        internal Crad.Windows.Forms.Actions.Action actionWrite;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem readTagMenuItem;
        private System.Windows.Forms.ToolStripMenuItem writeTagMenuItem;
        private System.Windows.Forms.ToolStripButton toolStripButton11;
        private System.Windows.Forms.ToolStripButton toolStripButton12;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator11;
        internal System.Windows.Forms.ImageList treeImageList;
        private System.Windows.Forms.ToolStripMenuItem autoScrollMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel statusLabelOpc;
        private System.Windows.Forms.ToolStripStatusLabel statusLabelDA;
        private System.Windows.Forms.ToolStripStatusLabel statusLabelHDA;
        private System.Windows.Forms.ToolStripContainer toolStripContainer1;
        private System.Windows.Forms.PropertyGrid propertyGrid;
        private Crad.Windows.Forms.Actions.Action actionClone;
        private System.Windows.Forms.ToolStripMenuItem cutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pasteToolStripMenuItem;
        private System.Windows.Forms.ToolStrip toolStripTree;
        private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButton1;
        private System.Windows.Forms.ToolStripButton toolStripButton5;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator13;
        private System.Windows.Forms.ToolStripButton toolStripButton15;
        private System.Windows.Forms.ToolStripButton toolStripButton6;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator10;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator15;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator12;
        private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem4;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem5;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem8;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator14;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem7;
        private System.Windows.Forms.ToolStripButton toolStripButton2;
        private System.Windows.Forms.ToolStripButton toolStripButton3;
        private System.Windows.Forms.ToolStripButton toolStripButton4;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator16;
        private System.Windows.Forms.DataGridView logGridView;
        private System.Windows.Forms.ImageList logImageList;
        private Crad.Windows.Forms.Actions.Action actionClearLog;
        private System.Windows.Forms.ToolStripMenuItem abcToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton toolStripButton10;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripMenuItem shutdownServerTrayItem;
        private System.Windows.Forms.DataGridViewTextBoxColumn timeColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn msgClassColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn facilityColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn entityColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn messageColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn extInfoColumn;
        private Crad.Windows.Forms.Actions.Action actionShutdown;
        private System.Windows.Forms.ToolStripMenuItem shutdownServerToolStripMenuItem;
        private System.Windows.Forms.Timer timerRestoreForm;
        private System.Windows.Forms.Timer timerPollSrvState;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator17;
        private System.Windows.Forms.ToolStripSeparator monToolStripSeparator;
        private System.Windows.Forms.ToolStripMenuItem monToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem expandAllToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem collapseAllToolStripMenuItem;
        private Aga.Controls.Tree.TreeViewAdv cfgView;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeName;
        private Aga.Controls.Tree.NodeControls.NodeStateIcon nodeIcon;
        private Aga.Controls.Tree.TreeColumn treeColumnName;
        private Aga.Controls.Tree.TreeColumn treeColumnValue;
        private Aga.Controls.Tree.TreeColumn treeColumnQuality;
        private Aga.Controls.Tree.TreeColumn treeColumnTimestamp;
        private Aga.Controls.Tree.NodeControls.NodeTextBox tagValue;
        private Aga.Controls.Tree.NodeControls.NodeTextBox tagQuality;
        private Aga.Controls.Tree.NodeControls.NodeTextBox tagTimestamp;
        private Aga.Controls.Tree.NodeControls.NodeIcon opReadIcon;
        private Aga.Controls.Tree.NodeControls.NodeIcon opWriteIcon;
        private Aga.Controls.Tree.TreeColumn treeColumnIO;
        private System.Windows.Forms.SplitContainer splitContainer_Tree_Properties;
        private System.Windows.Forms.SplitContainer splitContainer_Main_Msg;
        private Aga.Controls.Tree.TreeColumn treeColumnDescription;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeDescription;
        private Aga.Controls.Tree.TreeColumn treeColumnEU;
        private Aga.Controls.Tree.NodeControls.NodeTextBox tagEU;
        private Crad.Windows.Forms.Actions.Action actionShowTrace;
        private System.Windows.Forms.ToolStripMenuItem menuItemShowTrace;
    }
}
