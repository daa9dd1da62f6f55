using System.Drawing;
using System.Windows.Forms;

namespace BelriFen
{
    public partial class FormRSAMPlot
    {
        private System.ComponentModel.IContainer? components = null;

        public TableLayoutPanel RSAMLayout = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormRSAMPlot));
            RSAMLayout = new TableLayoutPanel();
            SuspendLayout();
            // 
            // RSAMLayout
            // 
            RSAMLayout.Dock = DockStyle.Fill;
            RSAMLayout.ColumnCount = 1;
            RSAMLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            RSAMLayout.Location = new Point(0, 0);
            RSAMLayout.Name = "RSAMLayout";
            RSAMLayout.RowCount = 1;
            RSAMLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            RSAMLayout.Size = new Size(1047, 611);
            RSAMLayout.TabIndex = 1;
            // 
            // FormRSAMPlot
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1047, 611);
            Controls.Add(RSAMLayout);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "FormRSAMPlot";
            StartPosition = FormStartPosition.Manual;
            Text = "RSAM History";
            FormClosing += new FormClosingEventHandler(FormRSAMPlot_FormClosing);
            ResumeLayout(false);
        }
    }
}
