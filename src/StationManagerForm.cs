using BelriFen.Model;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BelriFen
{
    /// <summary>
    /// Modal dialog that lists the active stations, discovers the channels held by the server's
    /// tank and lets the user choose which ones to monitor. OK saves the checked stations and
    /// hands them to the main form; Cancel writes nothing.
    /// </summary>
    public class StationManagerForm : Form
    {
        private readonly MainForm mainForm;
        private readonly bool autoScan;

        private readonly DataGridView StationGrid;
        private readonly Button btnScan;
        private readonly Button btnOK;
        private readonly Button btnCancel;
        private readonly Label lblStatus;
        private readonly ToolTip toolTip;

        // Grid column order
        private const int ColActive = 0;
        private const int ColStation = 1;
        private const int ColChannel = 2;
        private const int ColNetwork = 3;
        private const int ColLocation = 4;
        private const int ColStart = 5;
        private const int ColEnd = 6;

        public StationManagerForm(MainForm mainForm, bool autoScan)
        {
            this.mainForm = mainForm;
            this.autoScan = autoScan;

            Text = "Station Manager (Tank Discovery)";
            if (mainForm?.Icon != null)
            {
                Icon = mainForm.Icon;
            }
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 440);
            MinimumSize = new Size(560, 300);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9F);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;

            // Station grid: check box, SCNL and the tank's time span
            StationGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            StationGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Active", Name = "Active", FillWeight = 50F });
            StationGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Station", Name = "Station", ReadOnly = true, FillWeight = 80F });
            StationGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Channel", Name = "Channel", ReadOnly = true, FillWeight = 70F });
            StationGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Network", Name = "Network", ReadOnly = true, FillWeight = 70F });
            StationGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Location", Name = "Location", ReadOnly = true, FillWeight = 70F });
            StationGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tank Start", Name = "TankStart", ReadOnly = true, FillWeight = 130F });
            StationGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tank End", Name = "TankEnd", ReadOnly = true, FillWeight = 130F });
            Theme.ApplyGrid(StationGrid);

            // Bottom bar: Scan, status text, OK / Cancel
            btnScan = new Button { Text = "Scan", Size = new Size(90, 28), Anchor = AnchorStyles.Left | AnchorStyles.Top };
            btnOK = new Button { Text = "OK", Size = new Size(90, 28), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            btnCancel = new Button { Text = "Cancel", Size = new Size(90, 28), Anchor = AnchorStyles.Right | AnchorStyles.Top, DialogResult = DialogResult.Cancel };
            Theme.ApplyButton(btnScan, false);
            Theme.ApplyButton(btnOK, true);
            Theme.ApplyButton(btnCancel, false);
            toolTip = new ToolTip();
            toolTip.SetToolTip(btnScan, "Discover and manage stations from Earthworm wave_serverV tank");

            lblStatus = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            };

            // The width is set before the anchored controls are placed so they keep their distances
            // when the panel is docked and resized.
            var bottomPanel = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 44, BackColor = Theme.Panel };
            btnScan.Location = new Point(8, 8);
            btnCancel.Location = new Point(bottomPanel.Width - 98, 8);
            btnOK.Location = new Point(bottomPanel.Width - 194, 8);
            lblStatus.Location = new Point(106, 8);
            lblStatus.Size = new Size(bottomPanel.Width - 306, 28);
            bottomPanel.Controls.AddRange(new Control[] { btnScan, lblStatus, btnOK, btnCancel });

            Controls.Add(StationGrid);
            Controls.Add(bottomPanel);

            AcceptButton = btnOK;
            CancelButton = btnCancel;

            btnScan.Click += async (s, e) => await ScanTankAsync();
            btnOK.Click += BtnOK_Click;
            Shown += StationManagerForm_Shown;

            // Seed with the stations in use (or saved), all checked
            List<EarthwormSCNL> current = mainForm?.StationSCNLList ?? new List<EarthwormSCNL>();
            if (current.Count == 0 && mainForm != null)
            {
                current = mainForm.LoadActiveStations();
            }
            foreach (var scnl in current)
            {
                StationGrid.Rows.Add(true, scnl.StationName, scnl.ChannelCode, scnl.NetworkCode,
                    string.IsNullOrWhiteSpace(scnl.LocationCode) ? "--" : scnl.LocationCode, "", "");
            }
            lblStatus.Text = $"{current.Count} active station(s). Press Scan to discover the tank.";
        }

        private async void StationManagerForm_Shown(object? sender, EventArgs e)
        {
            if (autoScan)
            {
                await ScanTankAsync();
            }
        }

        /// <summary>
        /// Asks the active data source for every channel it holds and merges the result into the
        /// grid: known rows get the tank times and keep their check mark, new rows are added
        /// unchecked. DiscoverAllStationsAsync never throws and gives an empty list on failure.
        /// </summary>
        private async System.Threading.Tasks.Task ScanTankAsync()
        {
            if (mainForm == null)
            {
                return;
            }

            btnScan.Enabled = false;
            btnOK.Enabled = false;
            lblStatus.Text = "Scanning tank...";
            List<MenuListItem> discovered;
            try
            {
                // The scan only uses the shared connection and the active profile; the station
                // list handed over is not touched by discovery.
                var waveServer = new WaveServer_V.WaveServer_V(mainForm.EarthwormDataSource,
                    new List<EarthwormSCNL>(), mainForm, mainForm.ApplicationSettings);
                discovered = await waveServer.DiscoverAllStationsAsync(mainForm.ApplicationSettings.settingParameters.DataSource.TCPTimeout);
            }
            catch (Exception ex)
            {
                mainForm.Logit("Station Manager scan failed: " + ex.Message);
                discovered = new List<MenuListItem>();
            }

            // The dialog may have been closed while waiting
            if (IsDisposed)
            {
                return;
            }
            btnScan.Enabled = true;
            btnOK.Enabled = true;

            if (discovered.Count == 0)
            {
                lblStatus.Text = "No stations found in the tank. Check the data source settings and press Scan again.";
                return;
            }

            int added = 0;
            foreach (var item in discovered)
            {
                DataGridViewRow? row = StationGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r =>
                    SameCode(r.Cells[ColStation].Value, item.StationName) &&
                    SameCode(r.Cells[ColChannel].Value, item.ChannelCode) &&
                    SameCode(r.Cells[ColNetwork].Value, item.NetworkCode) &&
                    SameLocation(r.Cells[ColLocation].Value?.ToString(), item.LocationCode));
                if (row == null)
                {
                    int idx = StationGrid.Rows.Add(false, item.StationName, item.ChannelCode, item.NetworkCode,
                        string.IsNullOrWhiteSpace(item.LocationCode) ? "--" : item.LocationCode, "", "");
                    row = StationGrid.Rows[idx];
                    added++;
                }
                row.Cells[ColStart].Value = FormatEpoch(item.StartTime);
                row.Cells[ColEnd].Value = FormatEpoch(item.EndTime);
            }
            lblStatus.Text = $"Found {discovered.Count} channel(s) in the tank, {added} new.";
        }

        private void BtnOK_Click(object? sender, EventArgs e)
        {
            // Commit a check box that is still being edited
            StationGrid.EndEdit();

            var list = new List<EarthwormSCNL>();
            foreach (DataGridViewRow row in StationGrid.Rows)
            {
                if (row.Cells[ColActive].Value is bool isChecked && isChecked)
                {
                    list.Add(new EarthwormSCNL
                    {
                        StationName = row.Cells[ColStation].Value?.ToString() ?? "",
                        ChannelCode = row.Cells[ColChannel].Value?.ToString() ?? "",
                        NetworkCode = row.Cells[ColNetwork].Value?.ToString() ?? "",
                        LocationCode = row.Cells[ColLocation].Value?.ToString() ?? "--"
                    });
                }
            }

            // An empty list would make a running system restart with no station and reopen this
            // dialog, so at least one station is required.
            if (list.Count == 0)
            {
                lblStatus.Text = "Select at least one station.";
                return;
            }

            mainForm.SaveActiveStations(list);
            mainForm.StationSCNLList = list;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static bool SameCode(object? cellValue, string code)
        {
            return string.Equals(cellValue?.ToString(), code, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty location and "--" are the same location.
        /// </summary>
        private static bool SameLocation(string? a, string? b)
        {
            string la = string.IsNullOrWhiteSpace(a) ? "--" : a!.Trim();
            string lb = string.IsNullOrWhiteSpace(b) ? "--" : b!.Trim();
            return string.Equals(la, lb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Epoch seconds shown in the configured time zone; an unknown start (0) stays blank.
        /// </summary>
        private string FormatEpoch(double epochSeconds)
        {
            if (epochSeconds <= 0)
            {
                return "";
            }
            DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds((long)(epochSeconds * 1000));
            DateTime shown = mainForm.ApplicationSettings?.settingParameters?.General?.UseLocalTime == true
                ? time.ToLocalTime().DateTime
                : time.UtcDateTime;
            return shown.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
