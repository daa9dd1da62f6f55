namespace BelriFen;

partial class SettingForm
{
    private System.ComponentModel.IContainer components = null;

    // -----------------------------------------------------------------------
    // Sidebar Container (Left)
    // -----------------------------------------------------------------------
    private Panel pnlSidebar;
    private Label lblSidebarHeader;
    private Panel pnlSidebarDivider;
    private Button btnNavDataSources;
    private Button btnNavRsamSsam;

    // -----------------------------------------------------------------------
    // Bottom Bar Container
    // -----------------------------------------------------------------------
    private Panel pnlBottomBar;
    private Panel pnlBottomDivider;
    private Label lblActiveStatus;
    private Button btnTestConnection;
    private Button btnSave;
    private Button btnCancel;

    // -----------------------------------------------------------------------
    // Content Container (Main Area)
    // -----------------------------------------------------------------------
    private Panel pnlContentContainer;

    // Page 1: Data Sources Profiles
    private Panel pnlDataSources;
    private Label lblDsTitle;
    private Label lblDsSubtitle;
    private Panel pnlDsToolbar;
    private Button btnAddProfile;
    private Button btnSetActive;
    private Button btnDeleteProfile;
    private Label lblProfileCount;
    private DataGridView gridDataSources;
    private DataGridViewTextBoxColumn colActive;
    private DataGridViewTextBoxColumn colName;
    private DataGridViewTextBoxColumn colType;
    private DataGridViewTextBoxColumn colEndpoint;
    private DataGridViewTextBoxColumn colCommId;

    // Editor Section for Selected Profile
    private GroupBox grpDsEditor;
    private Label lblProfileName;
    private TextBox txtProfileName;
    private Label lblSourceType;
    private ComboBox cboSourceType;
    private Label lblHost;
    private TextBox txtHost;
    private Label lblPort;
    private TextBox txtPort;
    private Label lblTimeout;
    private TextBox txtTimeout;
    private Label lblTimeoutUnit;
    private Label lblDelay;
    private TextBox txtDelay;
    private Label lblDelayUnit;
    private Label lblCommId;
    private TextBox txtCommId;
    private Label lblProtocolHint;

    // Page 2: RSAM | SSAM
    private Panel pnlRsamSsam;
    private Label lblRsamTitle;
    private Label lblRsamSubtitle;
    private Panel pnlRsamProfileSelector;
    private Label lblRsamTargetProfile;
    private ComboBox cboRsamTargetProfile;
    private Label lblRsamActiveBadge;

    private GroupBox grpSSAM;
    private Label lblSSAMBandFile;
    private TextBox txtSSAMBandFile;
    private Button btnBrowseSSAMBand;
    private Label lblSSAMDirectory;
    private TextBox txtSSAMDirectory;
    private Button btnBrowseSSAMDir;

    private GroupBox grpRSAM;
    private Label lblRSAMDirectory;
    private TextBox txtRSAMDirectory;
    private Button btnBrowseRSAMDir;
    private Label lblRSAMPlot;
    private ComboBox cboRSAMPlot;

    private GroupBox grpGeneral;
    private Label lblRecordDuration;
    private ComboBox cboRecordDuration;
    private CheckBox chkUseLocalTime;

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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingForm));

        // Initialize Core Containers
        pnlSidebar = new Panel();
        lblSidebarHeader = new Label();
        pnlSidebarDivider = new Panel();
        btnNavDataSources = new Button();
        btnNavRsamSsam = new Button();

        pnlBottomBar = new Panel();
        pnlBottomDivider = new Panel();
        lblActiveStatus = new Label();
        btnTestConnection = new Button();
        btnSave = new Button();
        btnCancel = new Button();

        pnlContentContainer = new Panel();

        // Page 1: Data Sources
        pnlDataSources = new Panel();
        lblDsTitle = new Label();
        lblDsSubtitle = new Label();
        pnlDsToolbar = new Panel();
        btnAddProfile = new Button();
        btnSetActive = new Button();
        btnDeleteProfile = new Button();
        lblProfileCount = new Label();
        gridDataSources = new DataGridView();
        colActive = new DataGridViewTextBoxColumn();
        colName = new DataGridViewTextBoxColumn();
        colType = new DataGridViewTextBoxColumn();
        colEndpoint = new DataGridViewTextBoxColumn();
        colCommId = new DataGridViewTextBoxColumn();

        grpDsEditor = new GroupBox();
        lblProfileName = new Label();
        txtProfileName = new TextBox();
        lblSourceType = new Label();
        cboSourceType = new ComboBox();
        lblHost = new Label();
        txtHost = new TextBox();
        lblPort = new Label();
        txtPort = new TextBox();
        lblTimeout = new Label();
        txtTimeout = new TextBox();
        lblTimeoutUnit = new Label();
        lblDelay = new Label();
        txtDelay = new TextBox();
        lblDelayUnit = new Label();
        lblCommId = new Label();
        txtCommId = new TextBox();
        lblProtocolHint = new Label();

        // Page 2: RSAM|SSAM
        pnlRsamSsam = new Panel();
        lblRsamTitle = new Label();
        lblRsamSubtitle = new Label();
        pnlRsamProfileSelector = new Panel();
        lblRsamTargetProfile = new Label();
        cboRsamTargetProfile = new ComboBox();
        lblRsamActiveBadge = new Label();

        grpSSAM = new GroupBox();
        lblSSAMBandFile = new Label();
        txtSSAMBandFile = new TextBox();
        btnBrowseSSAMBand = new Button();
        lblSSAMDirectory = new Label();
        txtSSAMDirectory = new TextBox();
        btnBrowseSSAMDir = new Button();

        grpRSAM = new GroupBox();
        lblRSAMDirectory = new Label();
        txtRSAMDirectory = new TextBox();
        btnBrowseRSAMDir = new Button();
        lblRSAMPlot = new Label();
        cboRSAMPlot = new ComboBox();

        grpGeneral = new GroupBox();
        lblRecordDuration = new Label();
        cboRecordDuration = new ComboBox();
        chkUseLocalTime = new CheckBox();

        pnlSidebar.SuspendLayout();
        pnlBottomBar.SuspendLayout();
        pnlContentContainer.SuspendLayout();
        pnlDataSources.SuspendLayout();
        pnlDsToolbar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridDataSources).BeginInit();
        grpDsEditor.SuspendLayout();
        pnlRsamSsam.SuspendLayout();
        pnlRsamProfileSelector.SuspendLayout();
        grpSSAM.SuspendLayout();
        grpRSAM.SuspendLayout();
        grpGeneral.SuspendLayout();
        SuspendLayout();

        // Configure Left Sidebar
        pnlSidebar.BackColor = Theme.Panel;
        pnlSidebar.Dock = DockStyle.Left;
        pnlSidebar.Location = new Point(0, 0);
        pnlSidebar.Name = "pnlSidebar";
        pnlSidebar.Size = new Size(185, 484);
        pnlSidebar.TabIndex = 0;
        pnlSidebar.Controls.Add(lblSidebarHeader);
        pnlSidebar.Controls.Add(pnlSidebarDivider);
        pnlSidebar.Controls.Add(btnNavDataSources);
        pnlSidebar.Controls.Add(btnNavRsamSsam);

        lblSidebarHeader.AutoSize = true;
        lblSidebarHeader.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        lblSidebarHeader.ForeColor = Theme.Accent;
        lblSidebarHeader.Location = new Point(16, 16);
        lblSidebarHeader.Name = "lblSidebarHeader";
        lblSidebarHeader.Size = new Size(71, 17);
        lblSidebarHeader.TabIndex = 0;
        lblSidebarHeader.Text = "SETTINGS";

        pnlSidebarDivider.BackColor = Theme.Grid;
        pnlSidebarDivider.Location = new Point(16, 40);
        pnlSidebarDivider.Name = "pnlSidebarDivider";
        pnlSidebarDivider.Size = new Size(153, 1);
        pnlSidebarDivider.TabIndex = 1;

        btnNavDataSources.Cursor = Cursors.Hand;
        btnNavDataSources.FlatStyle = FlatStyle.Flat;
        btnNavDataSources.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        btnNavDataSources.ImageAlign = ContentAlignment.MiddleLeft;
        btnNavDataSources.Location = new Point(12, 54);
        btnNavDataSources.Name = "btnNavDataSources";
        btnNavDataSources.Size = new Size(160, 42);
        btnNavDataSources.TabIndex = 2;
        btnNavDataSources.Text = " 🌐   Data Sources";
        btnNavDataSources.TextAlign = ContentAlignment.MiddleLeft;
        btnNavDataSources.UseVisualStyleBackColor = true;
        btnNavDataSources.Click += BtnNavDataSources_Click;

        btnNavRsamSsam.Cursor = Cursors.Hand;
        btnNavRsamSsam.FlatStyle = FlatStyle.Flat;
        btnNavRsamSsam.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        btnNavRsamSsam.ImageAlign = ContentAlignment.MiddleLeft;
        btnNavRsamSsam.Location = new Point(12, 102);
        btnNavRsamSsam.Name = "btnNavRsamSsam";
        btnNavRsamSsam.Size = new Size(160, 42);
        btnNavRsamSsam.TabIndex = 3;
        btnNavRsamSsam.Text = " 📊   RSAM | SSAM";
        btnNavRsamSsam.TextAlign = ContentAlignment.MiddleLeft;
        btnNavRsamSsam.UseVisualStyleBackColor = true;
        btnNavRsamSsam.Click += BtnNavRsamSsam_Click;

        // Configure Bottom Bar
        pnlBottomBar.BackColor = Theme.Panel;
        pnlBottomBar.Controls.Add(pnlBottomDivider);
        pnlBottomBar.Controls.Add(lblActiveStatus);
        pnlBottomBar.Controls.Add(btnTestConnection);
        pnlBottomBar.Controls.Add(btnSave);
        pnlBottomBar.Controls.Add(btnCancel);
        pnlBottomBar.Dock = DockStyle.Bottom;
        pnlBottomBar.Location = new Point(0, 484);
        pnlBottomBar.Size = new Size(840, 56);
        pnlBottomBar.Name = "pnlBottomBar";
        pnlBottomBar.TabIndex = 1;

        pnlBottomDivider.BackColor = Theme.Grid;
        pnlBottomDivider.Dock = DockStyle.Top;
        pnlBottomDivider.Location = new Point(0, 0);
        pnlBottomDivider.Name = "pnlBottomDivider";
        pnlBottomDivider.Size = new Size(840, 1);
        pnlBottomDivider.TabIndex = 0;

        lblActiveStatus.AutoSize = true;
        lblActiveStatus.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
        lblActiveStatus.ForeColor = Theme.Muted;
        lblActiveStatus.Location = new Point(16, 20);
        lblActiveStatus.Name = "lblActiveStatus";
        lblActiveStatus.Size = new Size(125, 15);
        lblActiveStatus.TabIndex = 1;
        lblActiveStatus.Text = "Active: Default Source";

        btnTestConnection.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnTestConnection.Location = new Point(468, 12);
        btnTestConnection.Name = "btnTestConnection";
        btnTestConnection.Size = new Size(125, 32);
        btnTestConnection.TabIndex = 2;
        btnTestConnection.Text = "Test Connection";
        btnTestConnection.UseVisualStyleBackColor = true;
        btnTestConnection.Click += BtnTestConnection_Click;

        btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSave.Location = new Point(603, 12);
        btnSave.Name = "btnSave";
        btnSave.Size = new Size(120, 32);
        btnSave.TabIndex = 3;
        btnSave.Text = "Save & Apply";
        btnSave.UseVisualStyleBackColor = true;
        btnSave.Click += BtnSave_Click;

        btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCancel.Location = new Point(733, 12);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(95, 32);
        btnCancel.TabIndex = 4;
        btnCancel.Text = "Cancel";
        btnCancel.UseVisualStyleBackColor = true;
        btnCancel.Click += BtnCancel_Click;

        // Configure Content Container
        pnlContentContainer.BackColor = Theme.Bg;
        pnlContentContainer.Controls.Add(pnlDataSources);
        pnlContentContainer.Controls.Add(pnlRsamSsam);
        pnlContentContainer.Dock = DockStyle.Fill;
        pnlContentContainer.Location = new Point(185, 0);
        pnlContentContainer.Name = "pnlContentContainer";
        pnlContentContainer.Size = new Size(655, 484);
        pnlContentContainer.TabIndex = 2;

        // -------------------------------------------------------------------
        // PAGE 1: Data Sources UI
        // -------------------------------------------------------------------
        pnlDataSources.Controls.Add(lblDsTitle);
        pnlDataSources.Controls.Add(lblDsSubtitle);
        pnlDataSources.Controls.Add(pnlDsToolbar);
        pnlDataSources.Controls.Add(gridDataSources);
        pnlDataSources.Controls.Add(grpDsEditor);
        pnlDataSources.Dock = DockStyle.Fill;
        pnlDataSources.Location = new Point(0, 0);
        pnlDataSources.Padding = new Padding(20, 16, 20, 16);
        pnlDataSources.Name = "pnlDataSources";
        pnlDataSources.Size = new Size(655, 484);
        pnlDataSources.TabIndex = 0;

        lblDsTitle.AutoSize = true;
        lblDsTitle.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
        lblDsTitle.ForeColor = Theme.Text;
        lblDsTitle.Location = new Point(20, 14);
        lblDsTitle.Name = "lblDsTitle";
        lblDsTitle.Size = new Size(181, 21);
        lblDsTitle.TabIndex = 0;
        lblDsTitle.Text = "Data Source Profiles";

        lblDsSubtitle.AutoSize = true;
        lblDsSubtitle.Font = new Font("Segoe UI", 8.5f);
        lblDsSubtitle.ForeColor = Theme.Muted;
        lblDsSubtitle.Location = new Point(21, 37);
        lblDsSubtitle.Name = "lblDsSubtitle";
        lblDsSubtitle.Size = new Size(491, 15);
        lblDsSubtitle.TabIndex = 1;
        lblDsSubtitle.Text = "Manage data source connections. Select one active profile to feed the acquisition and monitor.";

        pnlDsToolbar.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        pnlDsToolbar.Controls.Add(btnAddProfile);
        pnlDsToolbar.Controls.Add(btnSetActive);
        pnlDsToolbar.Controls.Add(btnDeleteProfile);
        pnlDsToolbar.Controls.Add(lblProfileCount);
        pnlDsToolbar.Location = new Point(20, 60);
        pnlDsToolbar.Name = "pnlDsToolbar";
        pnlDsToolbar.Size = new Size(615, 34);
        pnlDsToolbar.TabIndex = 2;

        btnAddProfile.Location = new Point(0, 2);
        btnAddProfile.Name = "btnAddProfile";
        btnAddProfile.Size = new Size(95, 29);
        btnAddProfile.TabIndex = 0;
        btnAddProfile.Text = "+ Add New";
        btnAddProfile.UseVisualStyleBackColor = true;
        btnAddProfile.Click += BtnAddProfile_Click;

        btnSetActive.Location = new Point(102, 2);
        btnSetActive.Name = "btnSetActive";
        btnSetActive.Size = new Size(105, 29);
        btnSetActive.TabIndex = 1;
        btnSetActive.Text = "✔ Set Active";
        btnSetActive.UseVisualStyleBackColor = true;
        btnSetActive.Click += BtnSetActive_Click;

        btnDeleteProfile.Location = new Point(214, 2);
        btnDeleteProfile.Name = "btnDeleteProfile";
        btnDeleteProfile.Size = new Size(88, 29);
        btnDeleteProfile.TabIndex = 2;
        btnDeleteProfile.Text = "🗑 Delete";
        btnDeleteProfile.UseVisualStyleBackColor = true;
        btnDeleteProfile.Click += BtnDeleteProfile_Click;

        lblProfileCount.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblProfileCount.AutoSize = true;
        lblProfileCount.Font = new Font("Segoe UI", 8.5f);
        lblProfileCount.ForeColor = Theme.Muted;
        lblProfileCount.Location = new Point(505, 9);
        lblProfileCount.Name = "lblProfileCount";
        lblProfileCount.Size = new Size(95, 15);
        lblProfileCount.TabIndex = 3;
        lblProfileCount.Text = "Total Profiles: 1";
        lblProfileCount.TextAlign = ContentAlignment.MiddleRight;

        gridDataSources.AllowUserToAddRows = false;
        gridDataSources.AllowUserToDeleteRows = false;
        gridDataSources.AllowUserToResizeRows = false;
        gridDataSources.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        gridDataSources.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        gridDataSources.Columns.AddRange(new DataGridViewColumn[] { colActive, colName, colType, colEndpoint, colCommId });
        gridDataSources.Location = new Point(20, 98);
        gridDataSources.MultiSelect = false;
        gridDataSources.Name = "gridDataSources";
        gridDataSources.ReadOnly = true;
        gridDataSources.RowHeadersVisible = false;
        gridDataSources.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        gridDataSources.Size = new Size(615, 160);
        gridDataSources.TabIndex = 3;
        gridDataSources.SelectionChanged += GridDataSources_SelectionChanged;
        gridDataSources.CellDoubleClick += GridDataSources_CellDoubleClick;

        colActive.HeaderText = "Status";
        colActive.Name = "colActive";
        colActive.ReadOnly = true;
        colActive.Width = 85;

        colName.HeaderText = "Profile Name";
        colName.Name = "colName";
        colName.ReadOnly = true;
        colName.Width = 160;

        colType.HeaderText = "Source Type";
        colType.Name = "colType";
        colType.ReadOnly = true;
        colType.Width = 150;

        colEndpoint.HeaderText = "Endpoint (Host:Port)";
        colEndpoint.Name = "colEndpoint";
        colEndpoint.ReadOnly = true;
        colEndpoint.Width = 140;

        colCommId.HeaderText = "Comm ID";
        colCommId.Name = "colCommId";
        colCommId.ReadOnly = true;
        colCommId.Width = 80;

        grpDsEditor.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        grpDsEditor.Controls.Add(lblProfileName);
        grpDsEditor.Controls.Add(txtProfileName);
        grpDsEditor.Controls.Add(lblSourceType);
        grpDsEditor.Controls.Add(cboSourceType);
        grpDsEditor.Controls.Add(lblHost);
        grpDsEditor.Controls.Add(txtHost);
        grpDsEditor.Controls.Add(lblPort);
        grpDsEditor.Controls.Add(txtPort);
        grpDsEditor.Controls.Add(lblTimeout);
        grpDsEditor.Controls.Add(txtTimeout);
        grpDsEditor.Controls.Add(lblTimeoutUnit);
        grpDsEditor.Controls.Add(lblDelay);
        grpDsEditor.Controls.Add(txtDelay);
        grpDsEditor.Controls.Add(lblDelayUnit);
        grpDsEditor.Controls.Add(lblCommId);
        grpDsEditor.Controls.Add(txtCommId);
        grpDsEditor.Controls.Add(lblProtocolHint);
        grpDsEditor.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        grpDsEditor.ForeColor = Theme.Text;
        grpDsEditor.Location = new Point(20, 268);
        grpDsEditor.Name = "grpDsEditor";
        grpDsEditor.Size = new Size(615, 204);
        grpDsEditor.TabIndex = 4;
        grpDsEditor.TabStop = false;
        grpDsEditor.Text = "Connection Parameters";

        lblProfileName.AutoSize = true;
        lblProfileName.Font = new Font("Segoe UI", 9f);
        lblProfileName.Location = new Point(16, 28);
        lblProfileName.Name = "lblProfileName";
        lblProfileName.Size = new Size(79, 15);
        lblProfileName.TabIndex = 0;
        lblProfileName.Text = "Profile Name:";

        txtProfileName.Font = new Font("Segoe UI", 9f);
        txtProfileName.Location = new Point(125, 25);
        txtProfileName.Name = "txtProfileName";
        txtProfileName.Size = new Size(185, 23);
        txtProfileName.TabIndex = 1;
        txtProfileName.TextChanged += TxtProfileName_TextChanged;

        lblSourceType.AutoSize = true;
        lblSourceType.Font = new Font("Segoe UI", 9f);
        lblSourceType.Location = new Point(16, 60);
        lblSourceType.Name = "lblSourceType";
        lblSourceType.Size = new Size(74, 15);
        lblSourceType.TabIndex = 2;
        lblSourceType.Text = "Source Type:";

        cboSourceType.DropDownStyle = ComboBoxStyle.DropDownList;
        cboSourceType.Font = new Font("Segoe UI", 9f);
        cboSourceType.FormattingEnabled = true;
        cboSourceType.Items.AddRange(new object[] { "Earthworm Wave Server", "SEEDLink Server" });
        cboSourceType.Location = new Point(125, 57);
        cboSourceType.Name = "cboSourceType";
        cboSourceType.Size = new Size(185, 23);
        cboSourceType.TabIndex = 3;
        cboSourceType.SelectedIndexChanged += CboSourceType_SelectedIndexChanged;

        lblHost.AutoSize = true;
        lblHost.Font = new Font("Segoe UI", 9f);
        lblHost.Location = new Point(16, 92);
        lblHost.Name = "lblHost";
        lblHost.Size = new Size(102, 15);
        lblHost.TabIndex = 4;
        lblHost.Text = "Wave Server Host:";

        txtHost.Font = new Font("Segoe UI", 9f);
        txtHost.Location = new Point(125, 89);
        txtHost.Name = "txtHost";
        txtHost.Size = new Size(185, 23);
        txtHost.TabIndex = 5;
        txtHost.TextChanged += TxtHost_TextChanged;

        lblPort.AutoSize = true;
        lblPort.Font = new Font("Segoe UI", 9f);
        lblPort.Location = new Point(16, 124);
        lblPort.Name = "lblPort";
        lblPort.Size = new Size(99, 15);
        lblPort.TabIndex = 6;
        lblPort.Text = "Wave Server Port:";

        txtPort.Font = new Font("Segoe UI", 9f);
        txtPort.Location = new Point(125, 121);
        txtPort.Name = "txtPort";
        txtPort.Size = new Size(95, 23);
        txtPort.TabIndex = 7;
        txtPort.TextChanged += TxtPort_TextChanged;

        lblTimeout.AutoSize = true;
        lblTimeout.Font = new Font("Segoe UI", 9f);
        lblTimeout.Location = new Point(340, 28);
        lblTimeout.Name = "lblTimeout";
        lblTimeout.Size = new Size(79, 15);
        lblTimeout.TabIndex = 8;
        lblTimeout.Text = "TCP Timeout:";

        txtTimeout.Font = new Font("Segoe UI", 9f);
        txtTimeout.Location = new Point(445, 25);
        txtTimeout.Name = "txtTimeout";
        txtTimeout.Size = new Size(85, 23);
        txtTimeout.TabIndex = 9;
        txtTimeout.TextChanged += TxtTimeout_TextChanged;

        lblTimeoutUnit.AutoSize = true;
        lblTimeoutUnit.Font = new Font("Segoe UI", 9f);
        lblTimeoutUnit.ForeColor = Theme.Muted;
        lblTimeoutUnit.Location = new Point(536, 28);
        lblTimeoutUnit.Name = "lblTimeoutUnit";
        lblTimeoutUnit.Size = new Size(23, 15);
        lblTimeoutUnit.TabIndex = 10;
        lblTimeoutUnit.Text = "ms";

        lblDelay.AutoSize = true;
        lblDelay.Font = new Font("Segoe UI", 9f);
        lblDelay.Location = new Point(340, 60);
        lblDelay.Name = "lblDelay";
        lblDelay.Size = new Size(81, 15);
        lblDelay.TabIndex = 11;
        lblDelay.Text = "Update Delay:";

        txtDelay.Font = new Font("Segoe UI", 9f);
        txtDelay.Location = new Point(445, 57);
        txtDelay.Name = "txtDelay";
        txtDelay.Size = new Size(85, 23);
        txtDelay.TabIndex = 12;
        txtDelay.TextChanged += TxtDelay_TextChanged;

        lblDelayUnit.AutoSize = true;
        lblDelayUnit.Font = new Font("Segoe UI", 9f);
        lblDelayUnit.ForeColor = Theme.Muted;
        lblDelayUnit.Location = new Point(536, 60);
        lblDelayUnit.Name = "lblDelayUnit";
        lblDelayUnit.Size = new Size(23, 15);
        lblDelayUnit.TabIndex = 13;
        lblDelayUnit.Text = "ms";

        lblCommId.AutoSize = true;
        lblCommId.Font = new Font("Segoe UI", 9f);
        lblCommId.Location = new Point(340, 92);
        lblCommId.Name = "lblCommId";
        lblCommId.Size = new Size(61, 15);
        lblCommId.TabIndex = 14;
        lblCommId.Text = "Comm ID:";

        txtCommId.Font = new Font("Segoe UI", 9f);
        txtCommId.Location = new Point(445, 89);
        txtCommId.Name = "txtCommId";
        txtCommId.Size = new Size(85, 23);
        txtCommId.TabIndex = 15;
        txtCommId.TextChanged += TxtCommId_TextChanged;

        lblProtocolHint.AutoSize = true;
        lblProtocolHint.Font = new Font("Segoe UI", 8.5f);
        lblProtocolHint.ForeColor = Theme.Muted;
        lblProtocolHint.Location = new Point(340, 125);
        lblProtocolHint.Name = "lblProtocolHint";
        lblProtocolHint.Size = new Size(257, 15);
        lblProtocolHint.TabIndex = 16;
        lblProtocolHint.Text = "Protocol: Earthworm wave_serverV via raw TCP";

        // -------------------------------------------------------------------
        // PAGE 2: RSAM | SSAM UI
        // -------------------------------------------------------------------
        pnlRsamSsam.Controls.Add(lblRsamTitle);
        pnlRsamSsam.Controls.Add(lblRsamSubtitle);
        pnlRsamSsam.Controls.Add(pnlRsamProfileSelector);
        pnlRsamSsam.Controls.Add(grpSSAM);
        pnlRsamSsam.Controls.Add(grpRSAM);
        pnlRsamSsam.Controls.Add(grpGeneral);
        pnlRsamSsam.Dock = DockStyle.Fill;
        pnlRsamSsam.Location = new Point(0, 0);
        pnlRsamSsam.Padding = new Padding(20, 16, 20, 16);
        pnlRsamSsam.Name = "pnlRsamSsam";
        pnlRsamSsam.Size = new Size(655, 484);
        pnlRsamSsam.TabIndex = 1;
        pnlRsamSsam.Visible = false; // Hidden by default

        lblRsamTitle.AutoSize = true;
        lblRsamTitle.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
        lblRsamTitle.ForeColor = Theme.Text;
        lblRsamTitle.Location = new Point(20, 14);
        lblRsamTitle.Name = "lblRsamTitle";
        lblRsamTitle.Size = new Size(219, 21);
        lblRsamTitle.TabIndex = 0;
        lblRsamTitle.Text = "RSAM & SSAM Configuration";

        lblRsamSubtitle.AutoSize = true;
        lblRsamSubtitle.Font = new Font("Segoe UI", 8.5f);
        lblRsamSubtitle.ForeColor = Theme.Muted;
        lblRsamSubtitle.Location = new Point(21, 37);
        lblRsamSubtitle.Name = "lblRsamSubtitle";
        lblRsamSubtitle.Size = new Size(464, 15);
        lblRsamSubtitle.TabIndex = 1;
        lblRsamSubtitle.Text = "Configure dedicated storage directories and calculation parameters for each data source.";

        pnlRsamProfileSelector.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        pnlRsamProfileSelector.Controls.Add(lblRsamTargetProfile);
        pnlRsamProfileSelector.Controls.Add(cboRsamTargetProfile);
        pnlRsamProfileSelector.Controls.Add(lblRsamActiveBadge);
        pnlRsamProfileSelector.Location = new Point(20, 58);
        pnlRsamProfileSelector.Name = "pnlRsamProfileSelector";
        pnlRsamProfileSelector.Size = new Size(615, 36);
        pnlRsamProfileSelector.TabIndex = 2;

        lblRsamTargetProfile.AutoSize = true;
        lblRsamTargetProfile.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        lblRsamTargetProfile.Location = new Point(0, 9);
        lblRsamTargetProfile.Name = "lblRsamTargetProfile";
        lblRsamTargetProfile.Size = new Size(137, 15);
        lblRsamTargetProfile.TabIndex = 0;
        lblRsamTargetProfile.Text = "Configure For Profile:";

        cboRsamTargetProfile.DropDownStyle = ComboBoxStyle.DropDownList;
        cboRsamTargetProfile.Font = new Font("Segoe UI", 9f);
        cboRsamTargetProfile.FormattingEnabled = true;
        cboRsamTargetProfile.Location = new Point(145, 6);
        cboRsamTargetProfile.Name = "cboRsamTargetProfile";
        cboRsamTargetProfile.Size = new Size(250, 23);
        cboRsamTargetProfile.TabIndex = 1;
        cboRsamTargetProfile.SelectedIndexChanged += CboRsamTargetProfile_SelectedIndexChanged;

        lblRsamActiveBadge.AutoSize = true;
        lblRsamActiveBadge.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        lblRsamActiveBadge.ForeColor = Theme.Good;
        lblRsamActiveBadge.Location = new Point(410, 9);
        lblRsamActiveBadge.Name = "lblRsamActiveBadge";
        lblRsamActiveBadge.Size = new Size(111, 15);
        lblRsamActiveBadge.TabIndex = 2;
        lblRsamActiveBadge.Text = "● Currently Active";

        grpSSAM.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        grpSSAM.Controls.Add(lblSSAMBandFile);
        grpSSAM.Controls.Add(txtSSAMBandFile);
        grpSSAM.Controls.Add(btnBrowseSSAMBand);
        grpSSAM.Controls.Add(lblSSAMDirectory);
        grpSSAM.Controls.Add(txtSSAMDirectory);
        grpSSAM.Controls.Add(btnBrowseSSAMDir);
        grpSSAM.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        grpSSAM.ForeColor = Theme.Text;
        grpSSAM.Location = new Point(20, 100);
        grpSSAM.Name = "grpSSAM";
        grpSSAM.Size = new Size(615, 108);
        grpSSAM.TabIndex = 3;
        grpSSAM.TabStop = false;
        grpSSAM.Text = "SSAM Settings";

        lblSSAMBandFile.AutoSize = true;
        lblSSAMBandFile.Font = new Font("Segoe UI", 9f);
        lblSSAMBandFile.Location = new Point(16, 30);
        lblSSAMBandFile.Name = "lblSSAMBandFile";
        lblSSAMBandFile.Size = new Size(89, 15);
        lblSSAMBandFile.TabIndex = 0;
        lblSSAMBandFile.Text = "SSAM Band File:";

        txtSSAMBandFile.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        txtSSAMBandFile.Font = new Font("Segoe UI", 9f);
        txtSSAMBandFile.Location = new Point(125, 27);
        txtSSAMBandFile.Name = "txtSSAMBandFile";
        txtSSAMBandFile.Size = new Size(385, 23);
        txtSSAMBandFile.TabIndex = 1;
        txtSSAMBandFile.TextChanged += TxtSSAMBandFile_TextChanged;

        btnBrowseSSAMBand.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnBrowseSSAMBand.Font = new Font("Segoe UI", 8.5f);
        btnBrowseSSAMBand.Location = new Point(520, 25);
        btnBrowseSSAMBand.Name = "btnBrowseSSAMBand";
        btnBrowseSSAMBand.Size = new Size(80, 26);
        btnBrowseSSAMBand.TabIndex = 2;
        btnBrowseSSAMBand.Text = "Browse...";
        btnBrowseSSAMBand.UseVisualStyleBackColor = true;
        btnBrowseSSAMBand.Click += BtnBrowseSSAMBand_Click;

        lblSSAMDirectory.AutoSize = true;
        lblSSAMDirectory.Font = new Font("Segoe UI", 9f);
        lblSSAMDirectory.Location = new Point(16, 68);
        lblSSAMDirectory.Name = "lblSSAMDirectory";
        lblSSAMDirectory.Size = new Size(92, 15);
        lblSSAMDirectory.TabIndex = 3;
        lblSSAMDirectory.Text = "SSAM Directory:";

        txtSSAMDirectory.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        txtSSAMDirectory.Font = new Font("Segoe UI", 9f);
        txtSSAMDirectory.Location = new Point(125, 65);
        txtSSAMDirectory.Name = "txtSSAMDirectory";
        txtSSAMDirectory.Size = new Size(385, 23);
        txtSSAMDirectory.TabIndex = 4;
        txtSSAMDirectory.TextChanged += TxtSSAMDirectory_TextChanged;

        btnBrowseSSAMDir.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnBrowseSSAMDir.Font = new Font("Segoe UI", 8.5f);
        btnBrowseSSAMDir.Location = new Point(520, 63);
        btnBrowseSSAMDir.Name = "btnBrowseSSAMDir";
        btnBrowseSSAMDir.Size = new Size(80, 26);
        btnBrowseSSAMDir.TabIndex = 5;
        btnBrowseSSAMDir.Text = "Browse...";
        btnBrowseSSAMDir.UseVisualStyleBackColor = true;
        btnBrowseSSAMDir.Click += BtnBrowseSSAMDir_Click;

        grpRSAM.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        grpRSAM.Controls.Add(lblRSAMDirectory);
        grpRSAM.Controls.Add(txtRSAMDirectory);
        grpRSAM.Controls.Add(btnBrowseRSAMDir);
        grpRSAM.Controls.Add(lblRSAMPlot);
        grpRSAM.Controls.Add(cboRSAMPlot);
        grpRSAM.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        grpRSAM.ForeColor = Theme.Text;
        grpRSAM.Location = new Point(20, 218);
        grpRSAM.Name = "grpRSAM";
        grpRSAM.Size = new Size(615, 108);
        grpRSAM.TabIndex = 4;
        grpRSAM.TabStop = false;
        grpRSAM.Text = "RSAM Settings";

        lblRSAMDirectory.AutoSize = true;
        lblRSAMDirectory.Font = new Font("Segoe UI", 9f);
        lblRSAMDirectory.Location = new Point(16, 30);
        lblRSAMDirectory.Name = "lblRSAMDirectory";
        lblRSAMDirectory.Size = new Size(91, 15);
        lblRSAMDirectory.TabIndex = 0;
        lblRSAMDirectory.Text = "RSAM Directory:";

        txtRSAMDirectory.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        txtRSAMDirectory.Font = new Font("Segoe UI", 9f);
        txtRSAMDirectory.Location = new Point(125, 27);
        txtRSAMDirectory.Name = "txtRSAMDirectory";
        txtRSAMDirectory.Size = new Size(385, 23);
        txtRSAMDirectory.TabIndex = 1;
        txtRSAMDirectory.TextChanged += TxtRSAMDirectory_TextChanged;

        btnBrowseRSAMDir.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnBrowseRSAMDir.Font = new Font("Segoe UI", 8.5f);
        btnBrowseRSAMDir.Location = new Point(520, 25);
        btnBrowseRSAMDir.Name = "btnBrowseRSAMDir";
        btnBrowseRSAMDir.Size = new Size(80, 26);
        btnBrowseRSAMDir.TabIndex = 2;
        btnBrowseRSAMDir.Text = "Browse...";
        btnBrowseRSAMDir.UseVisualStyleBackColor = true;
        btnBrowseRSAMDir.Click += BtnBrowseRSAMDir_Click;

        lblRSAMPlot.AutoSize = true;
        lblRSAMPlot.Font = new Font("Segoe UI", 9f);
        lblRSAMPlot.Location = new Point(16, 68);
        lblRSAMPlot.Name = "lblRSAMPlot";
        lblRSAMPlot.Size = new Size(101, 15);
        lblRSAMPlot.TabIndex = 3;
        lblRSAMPlot.Text = "RSAM Plot Range:";

        cboRSAMPlot.DropDownStyle = ComboBoxStyle.DropDownList;
        cboRSAMPlot.Font = new Font("Segoe UI", 9f);
        cboRSAMPlot.FormattingEnabled = true;
        cboRSAMPlot.Items.AddRange(new object[] { "5 Minutes", "1 Hour", "3 Hours", "6 Hours", "12 Hours", "1 Day" });
        cboRSAMPlot.Location = new Point(125, 65);
        cboRSAMPlot.Name = "cboRSAMPlot";
        cboRSAMPlot.Size = new Size(160, 23);
        cboRSAMPlot.TabIndex = 4;
        cboRSAMPlot.SelectedIndexChanged += CboRSAMPlot_SelectedIndexChanged;

        grpGeneral.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        grpGeneral.Controls.Add(lblRecordDuration);
        grpGeneral.Controls.Add(cboRecordDuration);
        grpGeneral.Controls.Add(chkUseLocalTime);
        grpGeneral.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        grpGeneral.ForeColor = Theme.Text;
        grpGeneral.Location = new Point(20, 336);
        grpGeneral.Name = "grpGeneral";
        grpGeneral.Size = new Size(615, 96);
        grpGeneral.TabIndex = 5;
        grpGeneral.TabStop = false;
        grpGeneral.Text = "General & Time Settings";

        lblRecordDuration.AutoSize = true;
        lblRecordDuration.Font = new Font("Segoe UI", 9f);
        lblRecordDuration.Location = new Point(16, 28);
        lblRecordDuration.Name = "lblRecordDuration";
        lblRecordDuration.Size = new Size(95, 15);
        lblRecordDuration.TabIndex = 0;
        lblRecordDuration.Text = "Record Duration:";

        cboRecordDuration.DropDownStyle = ComboBoxStyle.DropDownList;
        cboRecordDuration.Font = new Font("Segoe UI", 9f);
        cboRecordDuration.FormattingEnabled = true;
        cboRecordDuration.Items.AddRange(new object[] { "Daily", "Monthly" });
        cboRecordDuration.Location = new Point(125, 25);
        cboRecordDuration.Name = "cboRecordDuration";
        cboRecordDuration.Size = new Size(160, 23);
        cboRecordDuration.TabIndex = 1;
        cboRecordDuration.SelectedIndexChanged += CboRecordDuration_SelectedIndexChanged;

        chkUseLocalTime.AutoSize = true;
        chkUseLocalTime.Font = new Font("Segoe UI", 9f);
        chkUseLocalTime.Location = new Point(125, 62);
        chkUseLocalTime.Name = "chkUseLocalTime";
        chkUseLocalTime.Size = new Size(207, 19);
        chkUseLocalTime.TabIndex = 2;
        chkUseLocalTime.Text = "Use Local Time (Unchecked = UTC)";
        chkUseLocalTime.UseVisualStyleBackColor = true;
        chkUseLocalTime.CheckedChanged += ChkUseLocalTime_CheckedChanged;

        // Finalize SettingForm Layout
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Theme.Bg;
        ClientSize = new Size(840, 540);
        Controls.Add(pnlContentContainer);
        Controls.Add(pnlSidebar);
        Controls.Add(pnlBottomBar);
        Font = new Font("Segoe UI", 9f);
        ForeColor = Theme.Text;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        Icon = (Icon)resources.GetObject("$this.Icon");
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new Size(840, 540);
        Name = "SettingForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Settings";
        TopMost = true;
        FormClosing += SettingForm_FormClosing;

        pnlSidebar.ResumeLayout(false);
        pnlSidebar.PerformLayout();
        pnlBottomBar.ResumeLayout(false);
        pnlBottomBar.PerformLayout();
        pnlContentContainer.ResumeLayout(false);
        pnlDataSources.ResumeLayout(false);
        pnlDataSources.PerformLayout();
        pnlDsToolbar.ResumeLayout(false);
        pnlDsToolbar.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gridDataSources).EndInit();
        grpDsEditor.ResumeLayout(false);
        grpDsEditor.PerformLayout();
        pnlRsamSsam.ResumeLayout(false);
        pnlRsamSsam.PerformLayout();
        pnlRsamProfileSelector.ResumeLayout(false);
        pnlRsamProfileSelector.PerformLayout();
        grpSSAM.ResumeLayout(false);
        grpSSAM.PerformLayout();
        grpRSAM.ResumeLayout(false);
        grpRSAM.PerformLayout();
        grpGeneral.ResumeLayout(false);
        grpGeneral.PerformLayout();
        ResumeLayout(false);

        // Apply the theme (buttons, inputs, grid) after all controls are created
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        Theme.ApplyGrid(gridDataSources);

        foreach (var tb in new TextBox[] { txtProfileName, txtHost, txtPort, txtTimeout, txtDelay, txtCommId,
            txtSSAMBandFile, txtSSAMDirectory, txtRSAMDirectory }) Theme.ApplyInput(tb);
        foreach (var cb in new ComboBox[] { cboSourceType, cboRsamTargetProfile, cboRSAMPlot, cboRecordDuration })
            Theme.ApplyInput(cb);

        Theme.ApplyButton(btnAddProfile, false);
        Theme.ApplyButton(btnSetActive, false);
        Theme.ApplyButton(btnDeleteProfile, false);
        Theme.ApplyButton(btnBrowseSSAMBand, false);
        Theme.ApplyButton(btnBrowseSSAMDir, false);
        Theme.ApplyButton(btnBrowseRSAMDir, false);
        Theme.ApplyButton(btnTestConnection, false);
        Theme.ApplyButton(btnCancel, false);
        Theme.ApplyButton(btnSave, true);   // primary Save button gets the accent fill

        chkUseLocalTime.ForeColor = Theme.Text;
        chkUseLocalTime.BackColor = System.Drawing.Color.Transparent;
        chkUseLocalTime.FlatStyle = FlatStyle.Flat;
    }
}
