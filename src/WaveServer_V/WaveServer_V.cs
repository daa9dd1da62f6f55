/*
 * Builds and keeps the menu of station/channel entries (MenuListItem) for the configured SCNL
 * list, reading them from either a SEEDLink server or a wave server menu reply, and shows them in
 * the main form's station grid. DiscoverAllStationsAsync picks the protocol from the active
 * profile's SourceType, and GetMenuAsync, SyncSeedLinkTankTimesAsync and GetLatestUpdateTime match
 * its results by station, channel and network, and most of them by location too. ParseMenuText
 * turns whitespace-separated wave server replies into items. MenuListItems is the shared state:
 * PopulateSeedLinkStations and GetMenuAsync clear and refill it, and the sync and latest-time
 * methods read or update its times. Grid and status bar changes are sent to the UI thread through
 * Invoke or BeginInvoke when a call arrives from another thread.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelriFen.Model;

namespace BelriFen.WaveServer_V;

public class WaveServer_V
{
    private readonly DataConnector dataConnector;
    /// <summary>
    /// Holds the same List instance the constructor received, and GetMenuAsync replaces its
    /// contents in place, so the caller's list shrinks to the entries that were found.
    /// </summary>
    public readonly List<EarthwormSCNL> scnlList;
    private readonly MainForm mainForm;
    private readonly SettingForm ApplicationSetting;

    /// <summary>
    /// Filled in the same order as scnlList, skipping entries that were not found, and each item
    /// here gets one grid row.
    /// </summary>
    public List<MenuListItem> MenuListItems;

    public WaveServer_V(DataConnector _dataConnector, List<EarthwormSCNL> _scnlList, MainForm _mainForm, SettingForm applicationSetting)
    {
        dataConnector = _dataConnector;
        scnlList = _scnlList;
        mainForm = _mainForm;
        ApplicationSetting = applicationSetting;
        MenuListItems = new List<MenuListItem>();
    }

    /// <summary>
    /// Returns an empty list for null, blank or fewer than 7 tokens, and otherwise scans the tokens
    /// left to right, collecting as many records as it can recognise and skipping tokens it cannot
    /// place.
    /// </summary>
    public static List<MenuListItem> ParseMenuText(string menuText, string? commId = null)
    {
        var parsedItems = new List<MenuListItem>();
        if (string.IsNullOrWhiteSpace(menuText)) return parsedItems;

        // Line breaks count as plain separators, so several joined reply lines parse as one token
        // stream.
        var tokens = menuText.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 7) return parsedItems;

        int i = 0;
        // A leading token equal to commId, ignoring case, is a reply prefix and is skipped; for
        // example "WS1 5 ABC HHZ XX 00 100 200 x" with commId "WS1" starts at token 1.
        if (!string.IsNullOrEmpty(commId) && tokens[0].Equals(commId, StringComparison.OrdinalIgnoreCase))
        {
            i = 1;
        }
        else if (!int.TryParse(tokens[0], out _) && tokens.Length >= 8)
        {
            // With no matching commId, a non-integer first token is still taken as a prefix, but
            // only when at least 7 tokens remain after it for one record.
            i = 1;
        }

        // At least 7 tokens must remain from i, the size of the shorter record form.
        while (i + 6 < tokens.Length)
        {
            // The 8-token form is pin, station, channel, network, location, start, end and one
            // more token that is not stored; it needs that eighth token to exist and numeric start
            // and end at offsets 5 and 6.
            if (i + 7 < tokens.Length && 
                int.TryParse(tokens[i], out int pin) &&
                double.TryParse(tokens[i + 5], NumberStyles.Float, CultureInfo.InvariantCulture, out double start) &&
                double.TryParse(tokens[i + 6], NumberStyles.Float, CultureInfo.InvariantCulture, out double end))
            {
                parsedItems.Add(new MenuListItem
                {
                    Pin = pin,
                    StationName = tokens[i + 1],
                    ChannelCode = tokens[i + 2],
                    NetworkCode = tokens[i + 3],
                    LocationCode = tokens[i + 4],
                    StartTime = start,
                    EndTime = end
                });
                // Jumps past all 8 tokens, including the trailing one that is not stored.
                i += 8;
            }
            else if (int.TryParse(tokens[i], out int pin2) &&
                     double.TryParse(tokens[i + 4], NumberStyles.Float, CultureInfo.InvariantCulture, out double start2) &&
                     double.TryParse(tokens[i + 5], NumberStyles.Float, CultureInfo.InvariantCulture, out double end2))
            {
                // The 7-token form has no location, so start and end sit at offsets 4 and 5, the
                // token at offset 6 is not stored, and the location is set to "--".
                parsedItems.Add(new MenuListItem
                {
                    Pin = pin2,
                    StationName = tokens[i + 1],
                    ChannelCode = tokens[i + 2],
                    NetworkCode = tokens[i + 3],
                    LocationCode = "--",
                    StartTime = start2,
                    EndTime = end2
                });
                i += 7;
            }
            else
            {
                // Neither form fits here, so the scan moves on by a single token to find the next
                // record.
                i++;
            }
        }

        return parsedItems;
    }

    /// <summary>
    /// Yields null when the text holds no recognisable record; any records after the first are
    /// dropped.
    /// </summary>
    public static MenuListItem? ParseMenuLine(string line, string? commId = null)
    {
        // Without an ID, a prefix is skipped only by the non-integer rule.
        return ParseMenuText(line, commId).FirstOrDefault();
    }

    /// <summary>
    /// Any exception is logged and turned into an empty list, so callers cannot tell a failed
    /// request from an empty tank.
    /// </summary>
    public async Task<List<MenuListItem>> DiscoverAllStationsAsync(int timeoutMs = 10000)
    {
        try
        {
            if (string.Equals(ApplicationSetting?.ActiveProfile?.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase))
            {
                // Host and port come from the data source settings; the wave server branch below
                // uses the data source ID instead.
                string server = ApplicationSetting.settingParameters.DataSource.IPAddress;
                int port = ApplicationSetting.settingParameters.DataSource.Port;
                
                // The timeout is passed to the client and also enforced through this token, which
                // cancels after timeoutMs and is disposed when the method leaves this block.
                using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
                var parsedItems = await SeedLinkClient.DiscoverStationsAsync(server, port, timeoutMs, cts.Token);
                mainForm.Logit($"SEEDLink discovery found {parsedItems.Count} stations/channels in tank.");
                return parsedItems;
            }

            string commId = ApplicationSetting.settingParameters.DataSource.ID;
            var lines = await dataConnector.RequestAllMenuScnlLinesAsync(commId, timeoutMs);
            // The lines are joined with spaces so ParseMenuText reads every record in one pass,
            // with commId as the prefix to skip.
            var parsedItemsWS = ParseMenuText(string.Join(" ", lines), commId);
            mainForm.Logit($"WaveServer discovery found {parsedItemsWS.Count} stations/channels in tank.");
            return parsedItemsWS;
        }
        catch (Exception ex)
        {
            // Only the message is logged and the stack trace is lost.
            mainForm.Logit("Error in DiscoverAllStationsAsync: " + ex.Message);
            return new List<MenuListItem>();
        }
    }

    /// <summary>
    /// Refreshes the start and end times of items already in MenuListItems from a fresh discovery,
    /// using whichever protocol DiscoverAllStationsAsync selects, and adds or removes no items.
    /// </summary>
    public async Task SyncSeedLinkTankTimesAsync()
    {
        try
        {
            var discovered = await DiscoverAllStationsAsync(ApplicationSetting.settingParameters.DataSource.TCPTimeout);
            if (discovered.Count > 0)
            {
                foreach (var item in MenuListItems)
                {
                    // Location is not compared here, so the first discovered entry with the same
                    // station, channel and network wins, even if its location differs.
                    var found = discovered.FirstOrDefault(d => 
                        d.StationName.Equals(item.StationName, StringComparison.OrdinalIgnoreCase) &&
                        d.ChannelCode.Equals(item.ChannelCode, StringComparison.OrdinalIgnoreCase) &&
                        d.NetworkCode.Equals(item.NetworkCode, StringComparison.OrdinalIgnoreCase));
                    
                    // A match whose StartTime is zero or negative is treated as carrying no usable
                    // times, so the item keeps its current window.
                    if (found != null && found.StartTime > 0)
                    {
                        item.StartTime = found.StartTime;
                        item.EndTime = found.EndTime;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            mainForm.Logit("Error syncing SEEDLink tank times: " + ex.Message);
        }
    }

    /// <summary>
    /// Appends a grid row with the next row index, the colon-joined S:C:N:L name and the item's
    /// EndTime as a date string; the row index comes from Rows.Add.
    /// </summary>
    private void PopulateStationGridRow(int rowId, MenuListItem menuItem)
    {
        // Returns silently when the form or grid is gone, so the item stays in MenuListItems
        // without a row.
        if (mainForm.IsDisposed || mainForm.StationList == null || mainForm.StationList.IsDisposed) return;
        
        // Invoke blocks until the UI thread has added the row, so rows appear in call order.
        if (mainForm.StationList.InvokeRequired)
        {
            mainForm.StationList.Invoke(new Action(() => 
            {
                // The form may close between the outer check and the moment the UI thread runs
                // this delegate.
                if (mainForm.IsDisposed || mainForm.StationList.IsDisposed) return;
                int idxRow = mainForm.StationList.Rows.Add();
                var row = mainForm.StationList.Rows[idxRow];
                row.Cells[0].Value = idxRow.ToString();
                row.Cells[1].Value = $"{menuItem.StationName}:{menuItem.ChannelCode}:{menuItem.NetworkCode}:{menuItem.LocationCode}";
                
                double epoch = menuItem.EndTime;
                // Values above 1e12 are taken as milliseconds already and smaller ones as seconds;
                // for example 1700000000.25 seconds becomes 1700000000250 ms.
                long epochMs = epoch > 1e12 ? (long)Math.Round(epoch) : (long)Math.Round(epoch * 1000);
                // The DateTimeOffset built from Unix time has a zero offset, so the text shows UTC
                // wall-clock time to the millisecond.
                row.Cells[2].Value = DateTimeOffset.FromUnixTimeMilliseconds(epochMs).DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }));
            return;
        }

        // Same steps as the delegate above, run directly because the caller is already on the UI
        // thread.
        int idxRow = mainForm.StationList.Rows.Add();
        var rowItem = mainForm.StationList.Rows[idxRow];
        rowItem.Cells[0].Value = idxRow.ToString();
        rowItem.Cells[1].Value = $"{menuItem.StationName}:{menuItem.ChannelCode}:{menuItem.NetworkCode}:{menuItem.LocationCode}";
        
        double epochRow = menuItem.EndTime;
        long epochMsRow = epochRow > 1e12 ? (long)Math.Round(epochRow) : (long)Math.Round(epochRow * 1000);
        rowItem.Cells[2].Value = DateTimeOffset.FromUnixTimeMilliseconds(epochMsRow).DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
    }

    /// <summary>
    /// Builds MenuListItems straight from scnlList without asking any server, giving each entry a
    /// one-hour placeholder window and a "Connecting..." row; returns false only for an empty list
    /// or an exception.
    /// </summary>
    public bool PopulateSeedLinkStations()
    {
        try
        {
            if (scnlList.Count == 0)
            {
                mainForm.Logit("No station list found for SEEDLink!");
                return false;
            }

            // Items are created inside the grid branch below, so the list and the grid are
            // refilled together, one row per item.
            MenuListItems.Clear();
            
            if (!mainForm.IsDisposed && mainForm.StationList != null && !mainForm.StationList.IsDisposed)
            {
                if (mainForm.StationList.InvokeRequired)
                {
                    mainForm.StationList.Invoke(new Action(() =>
                    {
                        if (mainForm.IsDisposed || mainForm.StationList == null || mainForm.StationList.IsDisposed) return;
                        mainForm.StationList.Rows.Clear();
                        // Whole seconds now; with now at 1700000000 each item gets the window
                        // 1699996400 to 1700000000.
                        double currentEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        for (int i = 0; i < scnlList.Count; i++)
                        {
                            var scnl = scnlList[i];
                            // A blank or whitespace location is stored as "--", the same marker
                            // ParseMenuText uses for replies without a location.
                            string location = string.IsNullOrWhiteSpace(scnl.LocationCode) ? "--" : scnl.LocationCode;
                            var item = new MenuListItem
                            {
                                Pin = i + 1,
                                StationName = scnl.StationName,
                                ChannelCode = scnl.ChannelCode,
                                NetworkCode = scnl.NetworkCode,
                                LocationCode = location,
                                StartTime = currentEpoch - 3600,
                                EndTime = currentEpoch
                            };
                            MenuListItems.Add(item);
                            int idxRow = mainForm.StationList.Rows.Add();
                            var row = mainForm.StationList.Rows[idxRow];
                            row.Cells[0].Value = idxRow.ToString();
                            row.Cells[1].Value = $"{item.StationName}:{item.ChannelCode}:{item.NetworkCode}:{item.LocationCode}";
                            row.Cells[2].Value = "Connecting...";
                        }

                        // The count check guarantees index 2 exists before it is written.
                        if (mainForm.StatusBar?.Items?.Count > 2)
                        {
                            mainForm.StatusBar.Items[2].Text = $"Number of Stations: {scnlList.Count}";
                        }
                    }));
                }
                else
                {
                    mainForm.StationList.Rows.Clear();
                    double currentEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    for (int i = 0; i < scnlList.Count; i++)
                    {
                        var scnl = scnlList[i];
                        string location = string.IsNullOrWhiteSpace(scnl.LocationCode) ? "--" : scnl.LocationCode;
                        var item = new MenuListItem
                        {
                            Pin = i + 1,
                            StationName = scnl.StationName,
                            ChannelCode = scnl.ChannelCode,
                            NetworkCode = scnl.NetworkCode,
                            LocationCode = location,
                            StartTime = currentEpoch - 3600,
                            EndTime = currentEpoch
                        };
                        MenuListItems.Add(item);
                        int idxRow = mainForm.StationList.Rows.Add();
                        var row = mainForm.StationList.Rows[idxRow];
                        row.Cells[0].Value = idxRow.ToString();
                        row.Cells[1].Value = $"{item.StationName}:{item.ChannelCode}:{item.NetworkCode}:{item.LocationCode}";
                        row.Cells[2].Value = "Connecting...";
                    }

                    if (mainForm.StatusBar?.Items?.Count > 2)
                    {
                        mainForm.StatusBar.Items[2].Text = $"Number of Stations: {scnlList.Count}";
                    }
                }
            }

            mainForm.Logit($"Loaded {scnlList.Count} stations for SEEDLink monitoring.");
            return true;
        }
        catch (Exception ex)
        {
            mainForm.Logit("Error in PopulateSeedLinkStations: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false when scnlList is empty, when no entry is found or on an exception; otherwise
    /// scnlList keeps only the found entries, in their original order.
    /// </summary>
    public async Task<bool> GetMenuAsync()
    {
        try
        {
            if (scnlList.Count == 0)
            {
                mainForm.Logit("No station list found!");
                return false;
            }

            int successCount = 0;
            var successfulScnls = new List<EarthwormSCNL>();
            MenuListItems.Clear();
            if (!mainForm.IsDisposed && mainForm.StationList != null && !mainForm.StationList.IsDisposed)
            {
                // Invoke waits for the clear, so no old row survives into the rows added after
                // discovery.
                if (mainForm.StationList.InvokeRequired)
                {
                    mainForm.StationList.Invoke(new Action(() =>
                    {
                        if (mainForm.IsDisposed || mainForm.StationList.IsDisposed) return;
                        mainForm.StationList.Rows.Clear();
                    }));
                }
                else
                    mainForm.StationList.Rows.Clear();
            }

            // Discover all stations in a single request over their respective protocols
            var discoveredStations = await DiscoverAllStationsAsync(ApplicationSetting.settingParameters.DataSource.TCPTimeout);
            
            if (discoveredStations.Count > 0)
            {
                foreach (var scnl in scnlList)
                {
                    // Station, channel and network must match ignoring case, and location must
                    // match ignoring case or both sides must mean "no location"; for example a
                    // configured "" matches a discovered "--", but a configured "00" does not.
                    var match = discoveredStations.FirstOrDefault(m => 
                        m.StationName.Equals(scnl.StationName, StringComparison.OrdinalIgnoreCase) &&
                        m.ChannelCode.Equals(scnl.ChannelCode, StringComparison.OrdinalIgnoreCase) &&
                        m.NetworkCode.Equals(scnl.NetworkCode, StringComparison.OrdinalIgnoreCase) &&
                        (m.LocationCode.Equals(scnl.LocationCode, StringComparison.OrdinalIgnoreCase) || 
                         m.LocationCode == "--" && (string.IsNullOrEmpty(scnl.LocationCode) || scnl.LocationCode == "--") ||
                         scnl.LocationCode == "--" && (string.IsNullOrEmpty(m.LocationCode) || m.LocationCode == "--")));
                        
                    if (match != null)
                    {
                        successfulScnls.Add(scnl);
                        MenuListItems.Add(match);
                        // Items that match are added to MenuListItems and the grid in scnlList
                        // order, one row each.
                        PopulateStationGridRow(successCount, match);
                        successCount++;
                        mainForm.Logit($"Added {scnl.StationName}:{scnl.ChannelCode}:{scnl.NetworkCode}:{scnl.LocationCode} from discovered tank.");
                    }
                    else
                    {
                        mainForm.Logit($"Station {scnl.StationName}:{scnl.ChannelCode}:{scnl.NetworkCode}:{scnl.LocationCode} not present in wave server tank.");
                    }
                }
            }
            else
            {
                // Fallback to single request per scnl if discovery returns nothing
                for (int i = 0; i < scnlList.Count; i++)
                {
                    // The fallback sends one MENUSCNL request per entry, each with the configured
                    // TCP timeout, so a full list can take up to count times that timeout.
                    string commId = ApplicationSetting.settingParameters.DataSource.ID;
                    string reply = await dataConnector.RequestMenuScnlLineAsync(commId, scnlList[i], ApplicationSetting.settingParameters.DataSource.TCPTimeout);
                    // An empty reply is logged and the entry dropped from the result.
                    if (string.IsNullOrEmpty(reply))
                    {
                        mainForm.Logit($"Failed to get menu for {scnlList[i].StationName} {scnlList[i].ChannelCode} {scnlList[i].NetworkCode} {scnlList[i].LocationCode}");
                        continue;
                    }

                    // A reply with no recognisable record is dropped without a log line.
                    var menuItem = ParseMenuLine(reply, commId);
                    if (menuItem != null)
                    {
                        successfulScnls.Add(scnlList[i]);
                        MenuListItems.Add(menuItem);
                        PopulateStationGridRow(successCount, menuItem);
                        successCount++;
                    }
                }
            }

            // Returns before scnlList is touched, so the full list stays for a later attempt.
            if (successCount == 0)
            {
                mainForm.Logit("Failed to get menu for any station!");
                return false;
            }

            // From here on only found entries remain, so later calls request only those.
            scnlList.Clear();
            scnlList.AddRange(successfulScnls);

            if (!mainForm.IsDisposed)
            {
                if (mainForm.StatusBar?.Items?.Count > 2)
                {
                    if (mainForm.InvokeRequired)
                    {
                        // BeginInvoke does not wait. successCount is final by this point, so the
                        // captured value is the finished count.
                        mainForm.BeginInvoke(new Action(() => 
                        {
                            // The check is repeated because the form or status bar may change
                            // before the UI thread runs this delegate.
                            if (mainForm.IsDisposed || !(mainForm.StatusBar?.Items?.Count > 2)) return;
                            mainForm.StatusBar.Items[2].Text = $"Number of Stations: {successCount}";
                        }));
                    }
                    else
                    {
                        mainForm.StatusBar.Items[2].Text = $"Number of Stations: {successCount}";
                    }
                }
            }
            mainForm.Logit($"Successfully get menu for {successCount} stations.");
            return successCount == scnlList.Count;
        }
        catch (Exception ex)
        {
            mainForm.Logit("Error in GetMenuAsync: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// For SEEDLink it builds a time window from stored or freshly discovered times and the live
    /// plot buffer; for a wave server it parses one MENUSCNL reply. It returns null on an empty
    /// reply or an exception.
    /// </summary>
    public async Task<MenuListItem?> GetLatestUpdateTime(EarthwormSCNL scnl)
    {
        try
        {
            if (string.Equals(ApplicationSetting?.ActiveProfile?.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase))
            {
                // Uses the same location rule as GetMenuAsync, so "", null and "--" are treated
                // alike.
                var existing = MenuListItems.FirstOrDefault(m => 
                    m.StationName.Equals(scnl.StationName, StringComparison.OrdinalIgnoreCase) &&
                    m.ChannelCode.Equals(scnl.ChannelCode, StringComparison.OrdinalIgnoreCase) &&
                    m.NetworkCode.Equals(scnl.NetworkCode, StringComparison.OrdinalIgnoreCase) &&
                    (m.LocationCode.Equals(scnl.LocationCode, StringComparison.OrdinalIgnoreCase) || 
                     m.LocationCode == "--" && (string.IsNullOrEmpty(scnl.LocationCode) || scnl.LocationCode == "--") ||
                     scnl.LocationCode == "--" && (string.IsNullOrEmpty(m.LocationCode) || m.LocationCode == "--")));
                     
                // A new discovery is made only when there is no stored item or its start time is
                // not usable.
                if (existing == null || existing.StartTime <= 0)
                {
                    var discovered = await DiscoverAllStationsAsync(ApplicationSetting.settingParameters.DataSource.TCPTimeout);
                    var match = discovered.FirstOrDefault(m => 
                        m.StationName.Equals(scnl.StationName, StringComparison.OrdinalIgnoreCase) &&
                        m.ChannelCode.Equals(scnl.ChannelCode, StringComparison.OrdinalIgnoreCase) &&
                        m.NetworkCode.Equals(scnl.NetworkCode, StringComparison.OrdinalIgnoreCase) &&
                        (m.LocationCode.Equals(scnl.LocationCode, StringComparison.OrdinalIgnoreCase) || 
                         m.LocationCode == "--" && (string.IsNullOrEmpty(scnl.LocationCode) || scnl.LocationCode == "--") ||
                         scnl.LocationCode == "--" && (string.IsNullOrEmpty(m.LocationCode) || m.LocationCode == "--")));
                         
                    if (match != null)
                    {
                        if (existing != null)
                        {
                            // The stored item is updated in place, so MenuListItems keeps the
                            // fresh times for later calls.
                            existing.StartTime = match.StartTime;
                            existing.EndTime = match.EndTime;
                        }
                        // From here on existing refers to the discovered entry, whose times now
                        // equal the stored item's.
                        existing = match;
                    }
                }

                var streamBuffer = mainForm.WaveformPlotForm?.GetStationBuffer(scnl);
                // End time prefers the last sample already buffered by the plot form, then the
                // stored EndTime, then the current time.
                double currentEpoch = (streamBuffer != null && streamBuffer.SampleCount > 0) 
                    ? streamBuffer.LastSampleEpoch 
                    : (existing?.EndTime ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    
                // Without a usable start the window is one day; for example with end 1700000000
                // the start is 1699913600.
                double startEpoch = existing != null && existing.StartTime > 0 ? existing.StartTime : currentEpoch - 86400.0;
                
                // A new object carrying the caller's own codes is returned, so changing it leaves
                // MenuListItems as it is; Pin falls back to 1 when nothing was found.
                return new MenuListItem()
                {
                    Pin = existing?.Pin ?? 1,
                    StationName = scnl.StationName,
                    ChannelCode = scnl.ChannelCode,
                    NetworkCode = scnl.NetworkCode,
                    LocationCode = scnl.LocationCode,
                    StartTime = startEpoch,
                    EndTime = currentEpoch
                };
            }

            string commId = ApplicationSetting.settingParameters.DataSource.ID;
            // ConfigureAwait(true) resumes on the captured context, so code after the await runs
            // on the UI thread when called from there.
            string reply = await dataConnector.RequestMenuScnlLineAsync(commId, scnl, ApplicationSetting.settingParameters.DataSource.TCPTimeout).ConfigureAwait(true);

            if (string.IsNullOrEmpty(reply))
                return null;

            return ParseMenuLine(reply, commId);
        }
        catch (Exception ex)
        {
            mainForm.Logit("Error in GetLatestUpdateTime: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Example: ID "WS1" and ABC/HHZ/XX/00 give "MENUSCNL: WS1 ABC HHZ XX 00" followed by a
    /// newline.
    /// </summary>
    public string GenerateMENUSCNL(EarthwormSCNL scnl)
    {
        // Returns menu string of corresponding scnl
        return $"MENUSCNL: {ApplicationSetting.settingParameters.DataSource.ID} {scnl.StationName} {scnl.ChannelCode} {scnl.NetworkCode} {scnl.LocationCode}\n";
    }

    /// <summary>
    /// Invariant "G" formatting keeps a '.' decimal separator whatever the user's locale, for
    /// example 1700000000.5 gives "1700000000.5"; the times are sent in the units the caller
    /// passes.
    /// </summary>
    public string GenerateGETRAW(EarthwormSCNL scnl, double StartTime, double EndTime)
    {
        // Returns raw data request string of corresponding scnl
        string start = StartTime.ToString("G", CultureInfo.InvariantCulture);
        string end = EndTime.ToString("G", CultureInfo.InvariantCulture);
        return $"GETSCNLRAW: {ApplicationSetting.settingParameters.DataSource.ID} {scnl.StationName} {scnl.ChannelCode} {scnl.NetworkCode} {scnl.LocationCode} {start} {end}\n";
    }
}
