/*
 * Applies a fixed visual setup to a main window, a data grid and a log text box, using colours
 * from Theme and the address of the configured data source. The constructor stores the form
 * references, and InitApplicationUI then reads the settings at the moment it is called. The title
 * only reflects the current IP address and port if it is called after the settings are loaded.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace BelriFen.Model
{
    public class ApplicationInitializer
    {
        MainForm mainForm;
        SettingForm ApplicationSetting;


        /// <summary>
        /// Only stores the references; nothing from the setting form is read until
        /// InitApplicationUI runs.
        /// </summary>
        public ApplicationInitializer(MainForm form,SettingForm settingForm)
        {
            this.mainForm = form;
            this.ApplicationSetting = settingForm;
        }

        public bool InitApplicationUI(Form UIForm,DataGridView DataGrid,RichTextBox LogPrinter)
        {
            // The address and port are read once here, so later changes to the settings do not
            // update the title unless this method is called again.
            UIForm.Text = $"QUAVEVIO-Quake Monitor v3.0.0 | {ApplicationSetting.settingParameters.DataSource.IPAddress}:{ApplicationSetting.settingParameters.DataSource.Port}";

            // Header visual styles are turned off so the custom header colours below are not
            // overridden by the system theme.
            DataGrid.EnableHeadersVisualStyles = false;
            DataGrid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Panel;
            DataGrid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Muted;
            DataGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.Panel;
            DataGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Theme.Muted;
            DataGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.25f, FontStyle.Bold);
            DataGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            DataGrid.ColumnHeadersHeight = 32;
            DataGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            // Plain and alternating rows share alignment, text colour and selection colours, so
            // only the background distinguishes them.
            DataGrid.RowsDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            DataGrid.RowsDefaultCellStyle.BackColor = Theme.Surface;
            DataGrid.RowsDefaultCellStyle.ForeColor = Theme.Text;
            DataGrid.RowsDefaultCellStyle.Font = new Font("Segoe UI", 9f);
            DataGrid.RowsDefaultCellStyle.SelectionBackColor = Theme.Selection;
            DataGrid.RowsDefaultCellStyle.SelectionForeColor = Theme.Text;
            DataGrid.AlternatingRowsDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            DataGrid.AlternatingRowsDefaultCellStyle.BackColor = Theme.AltRow;
            DataGrid.AlternatingRowsDefaultCellStyle.ForeColor = Theme.Text;
            DataGrid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Theme.Selection;
            DataGrid.AlternatingRowsDefaultCellStyle.SelectionForeColor = Theme.Text;
            DataGrid.BackgroundColor = Theme.Surface;
            DataGrid.GridColor = Theme.Line;
            DataGrid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            DataGrid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            DataGrid.RowHeadersVisible = false;
            DataGrid.AllowUserToResizeRows = false;
            DataGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            DataGrid.RowTemplate.Height = 28;

            // Only columns that already exist when this runs get the per-column alignment.
            for (int i = 0; i < DataGrid.Columns.Count; i++)
            {
                DataGrid.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                DataGrid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
            LogPrinter.Font = new Font("Consolas", 9.25f, FontStyle.Regular);
            LogPrinter.BackColor = Theme.Surface;
            LogPrinter.ForeColor = Theme.Text;

            // There is no failure branch, so callers always receive true.
            return true;
        }
    }
}
