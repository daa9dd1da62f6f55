namespace BelriFen;

partial class SpectrogramConfigForm
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.grpColormap = new System.Windows.Forms.GroupBox();
        this.lblColormapDesc = new System.Windows.Forms.Label();
        this.cmbColormap = new System.Windows.Forms.ComboBox();
        this.lblColormap = new System.Windows.Forms.Label();
        
        this.grpFreq = new System.Windows.Forms.GroupBox();
        this.btnPresetFull = new System.Windows.Forms.Button();
        this.btnPresetRegional = new System.Windows.Forms.Button();
        this.btnPresetVolcano = new System.Windows.Forms.Button();
        this.lblStationNyquist = new System.Windows.Forms.Label();
        this.numMaxFreq = new System.Windows.Forms.NumericUpDown();
        this.lblMaxFreq = new System.Windows.Forms.Label();
        this.numMinFreq = new System.Windows.Forms.NumericUpDown();
        this.lblMinFreq = new System.Windows.Forms.Label();
        this.chkAutoFreq = new System.Windows.Forms.CheckBox();
        
        this.grpResolution = new System.Windows.Forms.GroupBox();
        this.chkAutoScalePower = new System.Windows.Forms.CheckBox();
        this.numMinDb = new System.Windows.Forms.NumericUpDown();
        this.lblMinDb = new System.Windows.Forms.Label();
        this.lblMaxDb = new System.Windows.Forms.Label();
        this.numMaxDb = new System.Windows.Forms.NumericUpDown();
        this.cmbNfft = new System.Windows.Forms.ComboBox();
        this.lblNfft = new System.Windows.Forms.Label();
        
        this.grpScope = new System.Windows.Forms.GroupBox();
        this.rbApplySelected = new System.Windows.Forms.RadioButton();
        this.rbApplyAll = new System.Windows.Forms.RadioButton();
        
        this.btnOk = new System.Windows.Forms.Button();
        this.btnCancel = new System.Windows.Forms.Button();
        this.btnApply = new System.Windows.Forms.Button();
        
        this.grpColormap.SuspendLayout();
        this.grpFreq.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.numMaxFreq)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.numMinFreq)).BeginInit();
        this.grpResolution.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.numMinDb)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.numMaxDb)).BeginInit();
        this.grpScope.SuspendLayout();
        this.SuspendLayout();
        
        // 
        // grpColormap
        // 
        this.grpColormap.Controls.Add(this.lblColormapDesc);
        this.grpColormap.Controls.Add(this.cmbColormap);
        this.grpColormap.Controls.Add(this.lblColormap);
        this.grpColormap.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.grpColormap.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
        this.grpColormap.Location = new System.Drawing.Point(14, 12);
        this.grpColormap.Name = "grpColormap";
        this.grpColormap.Size = new System.Drawing.Size(460, 75);
        this.grpColormap.TabIndex = 0;
        this.grpColormap.TabStop = false;
        this.grpColormap.Text = "Color Palette";
        
        // 
        // lblColormapDesc
        // 
        this.lblColormapDesc.AutoSize = true;
        this.lblColormapDesc.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblColormapDesc.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
        this.lblColormapDesc.Location = new System.Drawing.Point(16, 50);
        this.lblColormapDesc.Name = "lblColormapDesc";
        this.lblColormapDesc.Size = new System.Drawing.Size(328, 13);
        this.lblColormapDesc.TabIndex = 2;
        this.lblColormapDesc.Text = "Turbo & Viridis are recommended for seismic frequency contrasts.";
        
        // 
        // cmbColormap
        // 
        this.cmbColormap.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cmbColormap.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.cmbColormap.FormattingEnabled = true;
        this.cmbColormap.Location = new System.Drawing.Point(125, 22);
        this.cmbColormap.Name = "cmbColormap";
        this.cmbColormap.Size = new System.Drawing.Size(180, 23);
        this.cmbColormap.TabIndex = 1;
        
        // 
        // lblColormap
        // 
        this.lblColormap.AutoSize = true;
        this.lblColormap.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblColormap.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.lblColormap.Location = new System.Drawing.Point(16, 25);
        this.lblColormap.Name = "lblColormap";
        this.lblColormap.Size = new System.Drawing.Size(89, 15);
        this.lblColormap.TabIndex = 0;
        this.lblColormap.Text = "Color Gradient:";
        
        // 
        // grpFreq
        // 
        this.grpFreq.Controls.Add(this.btnPresetFull);
        this.grpFreq.Controls.Add(this.btnPresetRegional);
        this.grpFreq.Controls.Add(this.btnPresetVolcano);
        this.grpFreq.Controls.Add(this.lblStationNyquist);
        this.grpFreq.Controls.Add(this.numMaxFreq);
        this.grpFreq.Controls.Add(this.lblMaxFreq);
        this.grpFreq.Controls.Add(this.numMinFreq);
        this.grpFreq.Controls.Add(this.lblMinFreq);
        this.grpFreq.Controls.Add(this.chkAutoFreq);
        this.grpFreq.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.grpFreq.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
        this.grpFreq.Location = new System.Drawing.Point(14, 95);
        this.grpFreq.Name = "grpFreq";
        this.grpFreq.Size = new System.Drawing.Size(460, 145);
        this.grpFreq.TabIndex = 1;
        this.grpFreq.TabStop = false;
        this.grpFreq.Text = "Frequency Range (Hz)";
        
        // 
        // btnPresetFull
        // 
        this.btnPresetFull.BackColor = System.Drawing.Color.White;
        this.btnPresetFull.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnPresetFull.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.btnPresetFull.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.btnPresetFull.Location = new System.Drawing.Point(285, 107);
        this.btnPresetFull.Name = "btnPresetFull";
        this.btnPresetFull.Size = new System.Drawing.Size(130, 26);
        this.btnPresetFull.TabIndex = 8;
        this.btnPresetFull.Text = "Full Band";
        this.btnPresetFull.UseVisualStyleBackColor = false;
        this.btnPresetFull.Click += new System.EventHandler(this.btnPresetFull_Click);
        
        // 
        // btnPresetRegional
        // 
        this.btnPresetRegional.BackColor = System.Drawing.Color.White;
        this.btnPresetRegional.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnPresetRegional.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.btnPresetRegional.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.btnPresetRegional.Location = new System.Drawing.Point(140, 107);
        this.btnPresetRegional.Name = "btnPresetRegional";
        this.btnPresetRegional.Size = new System.Drawing.Size(138, 26);
        this.btnPresetRegional.TabIndex = 7;
        this.btnPresetRegional.Text = "0.5 - 25 Hz (Tectonic)";
        this.btnPresetRegional.UseVisualStyleBackColor = false;
        this.btnPresetRegional.Click += new System.EventHandler(this.btnPresetRegional_Click);
        
        // 
        // btnPresetVolcano
        // 
        this.btnPresetVolcano.BackColor = System.Drawing.Color.White;
        this.btnPresetVolcano.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnPresetVolcano.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.btnPresetVolcano.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.btnPresetVolcano.Location = new System.Drawing.Point(16, 107);
        this.btnPresetVolcano.Name = "btnPresetVolcano";
        this.btnPresetVolcano.Size = new System.Drawing.Size(118, 26);
        this.btnPresetVolcano.TabIndex = 6;
        this.btnPresetVolcano.Text = "0 - 10 Hz (Volcanic)";
        this.btnPresetVolcano.UseVisualStyleBackColor = false;
        this.btnPresetVolcano.Click += new System.EventHandler(this.btnPresetVolcano_Click);
        
        // 
        // lblStationNyquist
        // 
        this.lblStationNyquist.AutoSize = true;
        this.lblStationNyquist.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point);
        this.lblStationNyquist.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
        this.lblStationNyquist.Location = new System.Drawing.Point(270, 78);
        this.lblStationNyquist.Name = "lblStationNyquist";
        this.lblStationNyquist.Size = new System.Drawing.Size(111, 13);
        this.lblStationNyquist.TabIndex = 5;
        this.lblStationNyquist.Text = "(Station Nyquist: 50 Hz)";
        
        // 
        // numMaxFreq
        // 
        this.numMaxFreq.DecimalPlaces = 1;
        this.numMaxFreq.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.numMaxFreq.Increment = new decimal(new int[] { 1, 0, 0, 0 });
        this.numMaxFreq.Location = new System.Drawing.Point(165, 74);
        this.numMaxFreq.Maximum = new decimal(new int[] { 500, 0, 0, 0 });
        this.numMaxFreq.Minimum = new decimal(new int[] { 1, 0, 0, 65536 });
        this.numMaxFreq.Name = "numMaxFreq";
        this.numMaxFreq.Size = new System.Drawing.Size(95, 23);
        this.numMaxFreq.TabIndex = 4;
        this.numMaxFreq.Value = new decimal(new int[] { 25, 0, 0, 0 });
        
        // 
        // lblMaxFreq
        // 
        this.lblMaxFreq.AutoSize = true;
        this.lblMaxFreq.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblMaxFreq.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.lblMaxFreq.Location = new System.Drawing.Point(16, 76);
        this.lblMaxFreq.Name = "lblMaxFreq";
        this.lblMaxFreq.Size = new System.Drawing.Size(115, 15);
        this.lblMaxFreq.TabIndex = 3;
        this.lblMaxFreq.Text = "Max Frequency (Hz):";
        
        // 
        // numMinFreq
        // 
        this.numMinFreq.DecimalPlaces = 1;
        this.numMinFreq.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.numMinFreq.Increment = new decimal(new int[] { 5, 0, 0, 65536 });
        this.numMinFreq.Location = new System.Drawing.Point(165, 47);
        this.numMinFreq.Maximum = new decimal(new int[] { 500, 0, 0, 0 });
        this.numMinFreq.Name = "numMinFreq";
        this.numMinFreq.Size = new System.Drawing.Size(95, 23);
        this.numMinFreq.TabIndex = 2;
        
        // 
        // lblMinFreq
        // 
        this.lblMinFreq.AutoSize = true;
        this.lblMinFreq.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblMinFreq.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.lblMinFreq.Location = new System.Drawing.Point(16, 49);
        this.lblMinFreq.Name = "lblMinFreq";
        this.lblMinFreq.Size = new System.Drawing.Size(113, 15);
        this.lblMinFreq.TabIndex = 1;
        this.lblMinFreq.Text = "Min Frequency (Hz):";
        
        // 
        // chkAutoFreq
        // 
        this.chkAutoFreq.AutoSize = true;
        this.chkAutoFreq.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.chkAutoFreq.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.chkAutoFreq.Location = new System.Drawing.Point(16, 24);
        this.chkAutoFreq.Name = "chkAutoFreq";
        this.chkAutoFreq.Size = new System.Drawing.Size(207, 19);
        this.chkAutoFreq.TabIndex = 0;
        this.chkAutoFreq.Text = "Auto / Full Band (0 Hz to Nyquist)";
        this.chkAutoFreq.UseVisualStyleBackColor = true;
        this.chkAutoFreq.CheckedChanged += new System.EventHandler(this.chkAutoFreq_CheckedChanged);
        
        // 
        // grpResolution
        // 
        this.grpResolution.Controls.Add(this.numMaxDb);
        this.grpResolution.Controls.Add(this.lblMaxDb);
        this.grpResolution.Controls.Add(this.numMinDb);
        this.grpResolution.Controls.Add(this.lblMinDb);
        this.grpResolution.Controls.Add(this.chkAutoScalePower);
        this.grpResolution.Controls.Add(this.cmbNfft);
        this.grpResolution.Controls.Add(this.lblNfft);
        this.grpResolution.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.grpResolution.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
        this.grpResolution.Location = new System.Drawing.Point(14, 248);
        this.grpResolution.Name = "grpResolution";
        this.grpResolution.Size = new System.Drawing.Size(460, 90);
        this.grpResolution.TabIndex = 2;
        this.grpResolution.TabStop = false;
        this.grpResolution.Text = "Power & Color Scaling";
        
        // 
        // numMaxDb
        // 
        this.numMaxDb.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.numMaxDb.Increment = new decimal(new int[] { 5, 0, 0, 0 });
        this.numMaxDb.Location = new System.Drawing.Point(335, 53);
        this.numMaxDb.Maximum = new decimal(new int[] { 180, 0, 0, 0 });
        this.numMaxDb.Minimum = new decimal(new int[] { 50, 0, 0, -2147483648 });
        this.numMaxDb.Name = "numMaxDb";
        this.numMaxDb.Size = new System.Drawing.Size(80, 23);
        this.numMaxDb.TabIndex = 6;
        this.numMaxDb.Value = new decimal(new int[] { 120, 0, 0, 0 });
        
        // 
        // lblMaxDb
        // 
        this.lblMaxDb.AutoSize = true;
        this.lblMaxDb.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblMaxDb.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.lblMaxDb.Location = new System.Drawing.Point(235, 55);
        this.lblMaxDb.Name = "lblMaxDb";
        this.lblMaxDb.Size = new System.Drawing.Size(95, 15);
        this.lblMaxDb.TabIndex = 5;
        this.lblMaxDb.Text = "Max Power (dB):";
        
        // 
        // numMinDb
        // 
        this.numMinDb.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.numMinDb.Increment = new decimal(new int[] { 5, 0, 0, 0 });
        this.numMinDb.Location = new System.Drawing.Point(125, 53);
        this.numMinDb.Maximum = new decimal(new int[] { 140, 0, 0, 0 });
        this.numMinDb.Minimum = new decimal(new int[] { 100, 0, 0, -2147483648 });
        this.numMinDb.Name = "numMinDb";
        this.numMinDb.Size = new System.Drawing.Size(80, 23);
        this.numMinDb.TabIndex = 4;
        this.numMinDb.Value = new decimal(new int[] { 20, 0, 0, 0 });
        
        // 
        // lblMinDb
        // 
        this.lblMinDb.AutoSize = true;
        this.lblMinDb.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblMinDb.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.lblMinDb.Location = new System.Drawing.Point(16, 55);
        this.lblMinDb.Name = "lblMinDb";
        this.lblMinDb.Size = new System.Drawing.Size(94, 15);
        this.lblMinDb.TabIndex = 3;
        this.lblMinDb.Text = "Min Power (dB):";
        
        // 
        // chkAutoScalePower
        // 
        this.chkAutoScalePower.AutoSize = true;
        this.chkAutoScalePower.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.chkAutoScalePower.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.chkAutoScalePower.Location = new System.Drawing.Point(235, 24);
        this.chkAutoScalePower.Name = "chkAutoScalePower";
        this.chkAutoScalePower.Size = new System.Drawing.Size(118, 19);
        this.chkAutoScalePower.TabIndex = 2;
        this.chkAutoScalePower.Text = "Auto-scale Power";
        this.chkAutoScalePower.UseVisualStyleBackColor = true;
        this.chkAutoScalePower.CheckedChanged += new System.EventHandler(this.chkAutoScalePower_CheckedChanged);
        
        // 
        // cmbNfft
        // 
        this.cmbNfft.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cmbNfft.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.cmbNfft.FormattingEnabled = true;
        this.cmbNfft.Location = new System.Drawing.Point(125, 22);
        this.cmbNfft.Name = "cmbNfft";
        this.cmbNfft.Size = new System.Drawing.Size(80, 23);
        this.cmbNfft.TabIndex = 1;
        
        // 
        // lblNfft
        // 
        this.lblNfft.AutoSize = true;
        this.lblNfft.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblNfft.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.lblNfft.Location = new System.Drawing.Point(16, 25);
        this.lblNfft.Name = "lblNfft";
        this.lblNfft.Size = new System.Drawing.Size(95, 15);
        this.lblNfft.TabIndex = 0;
        this.lblNfft.Text = "FFT Size (NFFT):";
        
        // 
        // grpScope
        // 
        this.grpScope.Controls.Add(this.rbApplySelected);
        this.grpScope.Controls.Add(this.rbApplyAll);
        this.grpScope.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.grpScope.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59);
        this.grpScope.Location = new System.Drawing.Point(14, 348);
        this.grpScope.Name = "grpScope";
        this.grpScope.Size = new System.Drawing.Size(460, 60);
        this.grpScope.TabIndex = 3;
        this.grpScope.TabStop = false;
        this.grpScope.Text = "Scope";
        
        // 
        // rbApplySelected
        // 
        this.rbApplySelected.AutoSize = true;
        this.rbApplySelected.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.rbApplySelected.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.rbApplySelected.Location = new System.Drawing.Point(230, 24);
        this.rbApplySelected.Name = "rbApplySelected";
        this.rbApplySelected.Size = new System.Drawing.Size(183, 19);
        this.rbApplySelected.TabIndex = 1;
        this.rbApplySelected.Text = "Selected Station Only (Single)";
        this.rbApplySelected.UseVisualStyleBackColor = true;
        
        // 
        // rbApplyAll
        // 
        this.rbApplyAll.AutoSize = true;
        this.rbApplyAll.Checked = true;
        this.rbApplyAll.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.rbApplyAll.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.rbApplyAll.Location = new System.Drawing.Point(16, 24);
        this.rbApplyAll.Name = "rbApplyAll";
        this.rbApplyAll.Size = new System.Drawing.Size(191, 19);
        this.rbApplyAll.TabIndex = 0;
        this.rbApplyAll.TabStop = true;
        this.rbApplyAll.Text = "All Stations (Global Default)";
        this.rbApplyAll.UseVisualStyleBackColor = true;
        
        // 
        // btnOk
        // 
        this.btnOk.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
        this.btnOk.DialogResult = System.Windows.Forms.DialogResult.None;
        this.btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnOk.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.btnOk.ForeColor = System.Drawing.Color.White;
        this.btnOk.Location = new System.Drawing.Point(184, 420);
        this.btnOk.Name = "btnOk";
        this.btnOk.Size = new System.Drawing.Size(80, 28);
        this.btnOk.TabIndex = 4;
        this.btnOk.Text = "OK";
        this.btnOk.UseVisualStyleBackColor = false;
        this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
        
        // 
        // btnCancel
        // 
        this.btnCancel.BackColor = System.Drawing.Color.White;
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnCancel.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.btnCancel.Location = new System.Drawing.Point(366, 420);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(80, 28);
        this.btnCancel.TabIndex = 5;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = false;
        
        // 
        // btnApply
        // 
        this.btnApply.BackColor = System.Drawing.Color.White;
        this.btnApply.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnApply.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
        this.btnApply.Location = new System.Drawing.Point(275, 420);
        this.btnApply.Name = "btnApply";
        this.btnApply.Size = new System.Drawing.Size(80, 28);
        this.btnApply.TabIndex = 6;
        this.btnApply.Text = "Apply";
        this.btnApply.UseVisualStyleBackColor = false;
        this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
        
        // 
        // SpectrogramConfigForm
        // 
        this.AcceptButton = this.btnOk;
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(488, 460);
        this.Controls.Add(this.btnApply);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.btnOk);
        this.Controls.Add(this.grpScope);
        this.Controls.Add(this.grpResolution);
        this.Controls.Add(this.grpFreq);
        this.Controls.Add(this.grpColormap);
        this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "SpectrogramConfigForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Spectrogram Settings";
        this.grpColormap.ResumeLayout(false);
        this.grpColormap.PerformLayout();
        this.grpFreq.ResumeLayout(false);
        this.grpFreq.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.numMaxFreq)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.numMinFreq)).EndInit();
        this.grpResolution.ResumeLayout(false);
        this.grpResolution.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.numMinDb)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.numMaxDb)).EndInit();
        this.grpScope.ResumeLayout(false);
        this.grpScope.PerformLayout();
        this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.GroupBox grpColormap;
    private System.Windows.Forms.Label lblColormap;
    private System.Windows.Forms.ComboBox cmbColormap;
    private System.Windows.Forms.Label lblColormapDesc;
    private System.Windows.Forms.GroupBox grpFreq;
    private System.Windows.Forms.CheckBox chkAutoFreq;
    private System.Windows.Forms.Label lblMinFreq;
    private System.Windows.Forms.NumericUpDown numMinFreq;
    private System.Windows.Forms.Label lblMaxFreq;
    private System.Windows.Forms.NumericUpDown numMaxFreq;
    private System.Windows.Forms.Label lblStationNyquist;
    private System.Windows.Forms.Button btnPresetVolcano;
    private System.Windows.Forms.Button btnPresetRegional;
    private System.Windows.Forms.Button btnPresetFull;
    private System.Windows.Forms.GroupBox grpResolution;
    private System.Windows.Forms.Label lblNfft;
    private System.Windows.Forms.ComboBox cmbNfft;
    private System.Windows.Forms.CheckBox chkAutoScalePower;
    private System.Windows.Forms.Label lblMinDb;
    private System.Windows.Forms.NumericUpDown numMinDb;
    private System.Windows.Forms.Label lblMaxDb;
    private System.Windows.Forms.NumericUpDown numMaxDb;
    private System.Windows.Forms.GroupBox grpScope;
    private System.Windows.Forms.RadioButton rbApplyAll;
    private System.Windows.Forms.RadioButton rbApplySelected;
    private System.Windows.Forms.Button btnOk;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Button btnApply;
}
