using System.Drawing;
using System.Windows.Forms;

namespace BelriFen
{
    public partial class FormSSAMPlot
    {
        private System.ComponentModel.IContainer? components = null;

        public TableLayoutPanel PlotLayout = null!;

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
            PlotLayout = new TableLayoutPanel();
            SuspendLayout();
            // 
            // PlotLayout
            // 
            PlotLayout.Dock = DockStyle.Fill;
            PlotLayout.ColumnCount = 1;
            PlotLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            PlotLayout.Location = new Point(0, 0);
            PlotLayout.Name = "PlotLayout";
            PlotLayout.RowCount = 1;
            PlotLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            PlotLayout.Size = new Size(824, 681);
            PlotLayout.TabIndex = 1;
            // 
            // FormSSAMPlot
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(824, 681);
            Controls.Add(PlotLayout);
            Name = "FormSSAMPlot";
            StartPosition = FormStartPosition.Manual;
            Text = "SSAM Plot";
            FormClosing += new FormClosingEventHandler(FormSSAMPlot_FormClosing);
            ResumeLayout(false);
        }
    }
}
