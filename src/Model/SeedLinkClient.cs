/*
 * A TCP client for the line-based SEEDLink protocol that reads fixed 520-byte packets, each an
 * 8-byte header followed by a 512-byte miniSEED record. Instance methods connect, send
 * CRLF-terminated ASCII commands, read replies one line at a time, and loop over packets, handing
 * the miniSEED part to MiniSeedParser. The static helpers each own a short-lived client: they run
 * HELLO, then either request INFO STREAMS to build a station list, or select one channel with TIME
 * to pull past data. A successful ConnectAsync must come first; the other public I/O methods throw
 * InvalidOperationException otherwise. The semaphore guards only connect and disconnect, so reads
 * and writes take no lock.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BelriFen.Model
{
    /// <summary>
    /// Lightweight SEEDLink TCP client implementation representing a full protocol handler.
    /// Supports asynchronous cancellation-safe streaming of 520-byte SEEDLink data structures
    /// and extraction of pure miniSEED v2 (512-byte records).
    /// </summary>
    public sealed class SeedLinkClient : IDisposable
    {
        /// <summary>
        /// Replaced on every ConnectAsync and set to null by DisconnectInternal. IsConnected needs
        /// both this and _stream to be non-null.
        /// </summary>
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        /// <summary>
        /// Count of 1, so ConnectAsync and Disconnect cannot tear down or rebuild the socket while
        /// the other is running.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Makes Dispose idempotent, so the semaphore is disposed only once.
        /// </summary>
        private bool _disposed;

        // SEEDLink 520 packet structure
        public const int PacketSize = 520;
        /// <summary>
        /// The header comes before the miniSEED record: 8 + 512 = PacketSize. Bytes 0–1 are checked
        /// for "SL", and bytes 2–5 for "INFO" on info packets.
        /// </summary>
        public const int HeaderSize = 8;
        public const int MiniSeedRecordSize = 512;

        /// <summary>
        /// TcpClient.Connected only reflects the last socket operation, so a live poll is added.
        /// This lets a peer that has closed be detected before the next command is sent.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _tcpClient != null && _tcpClient.Connected && _stream != null && CheckSocketHealth();
            }
        }

        /// <summary>
        /// If Poll(SelectRead) is true while no bytes are available, the peer has closed
        /// gracefully. SelectError reports a faulted socket. Any exception, such as from a disposed
        /// socket, counts as unhealthy.
        /// </summary>
        private bool CheckSocketHealth()
        {
            try
            {
                var client = _tcpClient?.Client;
                if (client == null) return false;

                // Use non-blocking check to detect if socket is closed or faulted
                if (client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
                {
                    return false;
                }
                if (client.Poll(0, SelectMode.SelectError))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asynchronously connects to SEEDLink server with custom TCP tuning and timeout shielding.
        /// </summary>
        public async Task<bool> ConnectAsync(string host, int port, int timeoutMs, CancellationToken token)
        {
            // The wait is outside the try. If the token cancels it, the exception escapes without
            // calling Release for a slot that was never taken.
            await _semaphore.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Drops any earlier connection, so one instance can reconnect.
                DisconnectInternal();

                _tcpClient = new TcpClient();
                _tcpClient.NoDelay = true;
                _tcpClient.ReceiveBufferSize = 524288; // 512KB reception buffer for high-throughput networking
                _tcpClient.SendBufferSize = 65536; // 64KB send buffer
                // These timeouts govern synchronous socket calls. The async reads below get their
                // deadlines from cancellation tokens instead.
                _tcpClient.ReceiveTimeout = timeoutMs;
                _tcpClient.SendTimeout = timeoutMs;

                try
                {
                    // Keep-alive is best effort. A platform that rejects the option still
                    // connects.
                    _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                }
                catch { }

                // The linked source fires on the caller's token or after timeoutMs. For example,
                // 5000 aborts a connect that hangs longer than 5 s.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    cts.CancelAfter(timeoutMs);
                    await _tcpClient.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
                    if (_tcpClient.Connected)
                    {
                        _stream = _tcpClient.GetStream();
                        _stream.ReadTimeout = timeoutMs;
                        _stream.WriteTimeout = timeoutMs;
                        return true;
                    }
                }
                // Reached only if the connect finished but the socket does not report Connected.
                return false;
            }
            catch
            {
                // Timeout, refusal, DNS failure and caller cancellation all end up here as false.
                // Callers cannot tell these apart.
                DisconnectInternal();
                return false;
            }
            finally
            {
                // Runs on every path after the wait succeeded, including the early return of true.
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Sends SEEDLink HELLO handshake and reads server response lines.
        /// </summary>
        public async Task<string> HelloAsync(int timeoutMs, CancellationToken token)
        {
            // The guard also runs the live socket poll, so a peer-closed connection fails here
            // rather than on the write.
            if (_stream == null || !IsConnected)
            {
                throw new InvalidOperationException("Not connected to SEEDLink server.");
            }

            await SendAsciiLineAsync("HELLO", token).ConfigureAwait(false);
            // The first reply line is required. Its timeout or error propagates to the caller.
            string line1 = await ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);
            string line2 = "";
            // Any second line gets a fixed 1 s window. A missing line, timeout or error is
            // ignored, and the first line is returned alone.
            try
            {
                // Read second line if exists (e.g. HELLO response contains two lines)
                line2 = await ReadAsciiLineAsync(1000, token).ConfigureAwait(false);
            }
            catch { }

            // Example: replies "v1" and "info" become "v1 (info)". A blank or missing second line
            // returns just "v1".
            return string.IsNullOrWhiteSpace(line2) ? line1 : (line1 + " (" + line2 + ")");
        }

        /// <summary>
        /// Sends an ASCII command line terminated by CRLF.
        /// </summary>
        public async Task SendAsciiLineAsync(string command, CancellationToken token)
        {
            // Commands can only be sent on a connected, healthy socket.
            if (_stream == null || !IsConnected)
            {
                throw new InvalidOperationException("Not connected to SEEDLink server.");
            }

            // Trailing CR/LF are stripped first, so "HELLO" and "HELLO\r\n" both send exactly one
            // CRLF. Encoding.ASCII turns non-ASCII characters into '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(command.TrimEnd('\r', '\n') + "\r\n");
            await _stream.WriteAsync(bytes, token).ConfigureAwait(false);
            // Flushing pushes the short command out at once rather than leaving it buffered.
            await _stream.FlushAsync(token).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads a line terminated by LF (or CRLF) from SEEDLink server character by character.
        /// </summary>
        public async Task<string> ReadAsciiLineAsync(int timeoutMs, CancellationToken token)
        {
            // Same connection guard as the other I/O methods.
            if (_stream == null || !IsConnected)
            {
                throw new InvalidOperationException("Not connected to SEEDLink server.");
            }

            // The deadline covers the whole line, not each byte.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                cts.CancelAfter(timeoutMs);
                using (var ms = new MemoryStream(128))
                {
                    // Reading one byte at a time means nothing past the LF is consumed. This
                    // matters because binary 520-byte packets follow on the same stream.
                    byte[] single = new byte[1];
                    while (!cts.Token.IsCancellationRequested)
                    {
                        int read = await _stream.ReadAsync(single.AsMemory(0, 1), cts.Token).ConfigureAwait(false);
                        // A zero-byte read means the peer has closed the connection.
                        if (read == 0)
                        {
                            throw new IOException("Remote SEEDLink server closed connection.");
                        }

                        byte b = single[0];
                        if (b == (byte)'\n')
                        {
                            byte[] raw = ms.ToArray();
                            int len = raw.Length;
                            // A CR before the LF is dropped. For example, bytes "OK\r\n" return
                            // "OK", and bytes "OK\n" also return "OK".
                            if (len > 0 && raw[len - 1] == (byte)'\r')
                            {
                                len--;
                            }
                            return Encoding.ASCII.GetString(raw, 0, len);
                        }
                        ms.WriteByte(b);
                    }
                    // Reached only if cancellation is seen between reads. A deadline that fires
                    // during a read surfaces as OperationCanceledException from ReadAsync instead.
                    throw new TimeoutException("Timed out while reading line from SEEDLink server.");
                }
            }
        }

        /// <summary>
        /// Reads exact number of bytes with timeout, handling network stream partial reads.
        /// </summary>
        private async Task ReadExactBytesAsync(byte[] destination, int offset, int count, int timeoutMs, CancellationToken token)
        {
            // Fills destination[offset .. offset+count) completely, or throws. ReadAsync can
            // return fewer bytes than asked, so it loops.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                cts.CancelAfter(timeoutMs);
                int total = 0;
                while (total < count)
                {
                    // Calling CancelAfter again restarts the deadline, so timeoutMs limits idle
                    // time between chunks, not the total. With 10000, a packet arriving in four
                    // chunks 9 s apart still succeeds.
                    cts.CancelAfter(timeoutMs); // extend timeout as data trickles in
                    // Each read asks only for the bytes still missing, at the position after those
                    // already received.
                    int read = await _stream.ReadAsync(destination.AsMemory(offset + total, count - total), cts.Token).ConfigureAwait(false);
                    if (read == 0)
                    {
                        // Example message: "(300/520 bytes received)" when the peer closes midway.
                        // Cancellation surfaces as OperationCanceledException instead.
                        throw new IOException($"SEEDLink server closed connection ({total}/{count} bytes received).");
                    }
                    total += read;
                }
            }
        }

        /// <summary>
        /// Connects to SEEDLink server, sends INFO STREAMS, retrieves XML catalogue, and returns discovered active channels.
        /// </summary>
        public static async Task<List<MenuListItem>> DiscoverStationsAsync(string host, int port, int timeoutMs, CancellationToken token)
        {
            // Stays empty if the connect fails or the reply cannot be parsed. Any items already
            // added are returned even if a later step fails.
            var result = new List<MenuListItem>();
            // The using block disposes the temporary client on every return path.
            using (var client = new SeedLinkClient())
            {
                bool connected = await client.ConnectAsync(host, port, timeoutMs, token).ConfigureAwait(false);
                if (!connected)
                {
                    return result;
                }

                try
                {
                    await client.HelloAsync(timeoutMs, token).ConfigureAwait(false);
                    // The server answers INFO requests with SLINFO packets, not text lines, so the
                    // reply is read as 520-byte packets.
                    await client.SendAsciiLineAsync("INFO STREAMS", token).ConfigureAwait(false);

                    StringBuilder xmlBuilder = new StringBuilder();
                    byte[] packet = new byte[PacketSize];
                    while (!token.IsCancellationRequested)
                    {
                        // A read timeout or close here throws to the outer catch, which returns
                        // the list still empty.
                        await client.ReadExactBytesAsync(packet, 0, PacketSize, timeoutMs, token).ConfigureAwait(false);

                        // The 8 header characters. The check below treats a '*' in them as "more
                        // info packets follow".
                        string sequence = Encoding.ASCII.GetString(packet, 0, HeaderSize);

                        // Parse SEEDLink 520 header offset (beginning of miniSEED data payload)
                        int dataOffset = (packet[52] << 8) | packet[53];
                        // Offsets outside [48, 512) fall back to 56. This keeps the slice below
                        // inside the 520-byte packet.
                        if (dataOffset < 48 || dataOffset >= MiniSeedRecordSize)
                        {
                            dataOffset = 56; // default offset
                        }

                        // Example with offset 56: text starts at packet byte 64 and runs 456
                        // bytes, ending exactly at byte 520.
                        int miniSeedDataStart = HeaderSize + dataOffset;
                        int miniSeedUsableLength = MiniSeedRecordSize - dataOffset;
                        // Any padding in the record is decoded too. It is cut away later by
                        // searching for the XML start and end tags.
                        string payloadText = Encoding.ASCII.GetString(packet, miniSeedDataStart, miniSeedUsableLength);
                        xmlBuilder.Append(payloadText);

                        // Stops on the last info packet (no '*' in the header) or once the closing
                        // tag has arrived. A server that never sends either ends this loop by read
                        // timeout.
                        if (!sequence.Contains('*') || payloadText.Contains("</seedlink>", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                    }

                    // The text of every info packet, joined in arrival order.
                    string rawXml = xmlBuilder.ToString();

                    // Locate XML start
                    int xmlStart = rawXml.IndexOf("<?xml", StringComparison.OrdinalIgnoreCase);
                    if (xmlStart < 0)
                    {
                        xmlStart = rawXml.IndexOf("<seedlink", StringComparison.OrdinalIgnoreCase);
                    }

                    if (xmlStart >= 0)
                    {
                        // LastIndexOf finds the final closing tag, even if the tag text appears
                        // earlier.
                        int xmlEnd = rawXml.LastIndexOf("</seedlink>", StringComparison.OrdinalIgnoreCase);
                        if (xmlEnd >= 0)
                        {
                            // Includes the closing tag itself. Text before the start and after the
                            // end is discarded.
                            string cleanXml = rawXml.Substring(xmlStart, (xmlEnd + "</seedlink>".Length) - xmlStart);
                            // Malformed XML throws to the outer catch, so the result stays empty.
                            var doc = XDocument.Parse(cleanXml);

                            // A 1-based running number across all stations and channels, not
                            // restarted per station.
                            int pin = 1;
                            foreach (var station in doc.Descendants("station"))
                            {
                                string staName = station.Attribute("name")?.Value?.Trim() ?? "";
                                string netCode = station.Attribute("network")?.Value?.Trim() ?? "";

                                // Stations with no name are skipped and use up no pin numbers.
                                if (string.IsNullOrEmpty(staName)) continue;

                                // In SEEDLink XML "INFO STREAMS", active data channels are defined inside <stream> elements
                                var streamElements = station.Descendants("stream").ToList();
                                if (streamElements.Count > 0)
                                {
                                    foreach (var st in streamElements)
                                    {
                                        string seedName = st.Attribute("seedname")?.Value?.Trim() ?? "";
                                        string locCode = st.Attribute("location")?.Value?.Trim() ?? "";
                                        // A blank location becomes "--". The streaming and fetch
                                        // methods map "--" back to an empty location when building
                                        // SELECT.
                                        if (string.IsNullOrEmpty(locCode)) locCode = "--";

                                        if (!string.IsNullOrEmpty(seedName))
                                        {
                                            // Default range runs from epoch 0 to the current time,
                                            // in whole seconds, when the attributes are absent or
                                            // unparsable.
                                            double beginEpoch = 0;
                                            double endEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                                            // begin_time wins when both begin_time and start_time
                                            // are present.
                                            string beginStr = st.Attribute("begin_time")?.Value ?? st.Attribute("start_time")?.Value;
                                            if (!string.IsNullOrWhiteSpace(beginStr))
                                            {
                                                // AssumeUniversal treats strings without an offset
                                                // as UTC. The DateTime parse is a second attempt.
                                                // Fractional seconds are truncated by
                                                // ToUnixTimeSeconds.
                                                if (DateTimeOffset.TryParse(beginStr, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var off))
                                                    beginEpoch = off.ToUnixTimeSeconds();
                                                else if (DateTime.TryParse(beginStr, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                                                    beginEpoch = new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeSeconds();
                                            }
                                            
                                            // Only end_time is read for the end of the range.
                                            // Without it the end stays at the current time.
                                            string endStr = st.Attribute("end_time")?.Value;
                                            if (!string.IsNullOrWhiteSpace(endStr))
                                            {
                                                // Same two-step UTC parse as for the begin time. On
                                                // failure the default end is kept.
                                                if (DateTimeOffset.TryParse(endStr, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var off2))
                                                    endEpoch = off2.ToUnixTimeSeconds();
                                                else if (DateTime.TryParse(endStr, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt2))
                                                    endEpoch = new DateTimeOffset(dt2, TimeSpan.Zero).ToUnixTimeSeconds();
                                            }

                                            // One item per stream that has a seedname. Streams
                                            // without one are skipped and use no pin.
                                            result.Add(new MenuListItem
                                            {
                                                Pin = pin++,
                                                StationName = staName,
                                                ChannelCode = seedName,
                                                NetworkCode = netCode,
                                                LocationCode = locCode,
                                                StartTime = beginEpoch,
                                                EndTime = endEpoch
                                            });
                                        }
                                    }
                                }
                                else
                                {
                                    // Fallback: Assume standard triple-component broadband channels BHZ, BHN, BHE
                                    string[] channels = new[] { "BHZ", "BHN", "BHE" };
                                    // Stations with no <stream> elements get three items with the
                                    // default location "--" and the range from epoch 0 to now.
                                    foreach (var ch in channels)
                                    {
                                        result.Add(new MenuListItem
                                        {
                                            Pin = pin++,
                                            StationName = staName,
                                            ChannelCode = ch,
                                            NetworkCode = netCode,
                                            LocationCode = "--",
                                            StartTime = 0,
                                            EndTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // Returned whether the XML parsed or not. It is empty on any failure before the
                // first item was added.
                return result;
            }
        }

        /// <summary>
        /// Executes station selections, data commands, enters streaming mode,
        /// continuously extracts miniSEED v2 records from 520 packets, and raises callback per record payload.
        /// </summary>
        public async Task StartStreamAsync(List<EarthwormSCNL> stations, Action<MiniSeedRecord> onRecordReceived, CancellationToken token)
        {
            // The command handshake needs a live connection, as with the other instance methods.
            if (_stream == null || !IsConnected)
            {
                throw new InvalidOperationException("Not connected to SEEDLink server.");
            }

            // An empty or null list sends nothing, not even END, and the connection stays in
            // command mode.
            if (stations == null || stations.Count == 0)
            {
                return;
            }

            // Batch selections by Network + Station
            var groups = stations.GroupBy(s => new { Net = s.NetworkCode.Trim(), Sta = s.StationName.Trim() });

            foreach (var group in groups)
            {
                // A blank network code is sent as "XX".
                string net = string.IsNullOrWhiteSpace(group.Key.Net) ? "XX" : group.Key.Net;
                string staName = group.Key.Sta;

                // 1. Send STATION Sta Net
                string stationCmd = $"STATION {staName} {net}";
                await SendAsciiLineAsync(stationCmd, token).ConfigureAwait(false);
                // The reply is read only to keep the stream in step and is not checked. A missing
                // reply within 10 s throws out of this method.
                string respSta = await ReadAsciiLineAsync(10000, token).ConfigureAwait(false);

                // 2. Send SELECT LocCh for each channel in station
                foreach (var scnl in group)
                {
                    string chan = scnl.ChannelCode.Trim();
                    // A blank location or "--" means no location prefix. For example, location
                    // "00" with channel "BHZ" gives selector "00BHZ"; blank gives "BHZ".
                    string loc = string.IsNullOrWhiteSpace(scnl.LocationCode) || scnl.LocationCode == "--" ? "" : scnl.LocationCode.Trim();
                    string selector = string.IsNullOrEmpty(loc) ? chan : (loc + chan);

                    await SendAsciiLineAsync($"SELECT {selector}", token).ConfigureAwait(false);
                    // Each SELECT reply is read and discarded, again only to stay in step.
                    string respSelect = await ReadAsciiLineAsync(10000, token).ConfigureAwait(false);
                }

                // 3. Issue DATA command
                await SendAsciiLineAsync("DATA", token).ConfigureAwait(false);
                string respData = await ReadAsciiLineAsync(10000, token).ConfigureAwait(false);
            }

            // 4. Terminate configuration mode with END
            await SendAsciiLineAsync("END", token).ConfigureAwait(false);

            // 5. Enter continuous packet loop
            byte[] packetBuffer = new byte[PacketSize];
            while (!token.IsCancellationRequested)
            {
                // With a 60 s idle limit, a silent server makes this throw, ending the method with
                // an exception. There is no catch here.
                await ReadExactBytesAsync(packetBuffer, 0, PacketSize, 60000, token).ConfigureAwait(false);

                // Resync if packet header misaligned (check for 'SL' signature)
                if (packetBuffer[0] != (byte)'S' || packetBuffer[1] != (byte)'L')
                {
                    int found = -1;
                    // Searches from index 1 for the next "SL" pair in the bytes already read.
                    for (int i = 1; i < PacketSize - 1; i++)
                    {
                        if (packetBuffer[i] == (byte)'S' && packetBuffer[i + 1] == (byte)'L')
                        {
                            found = i;
                            break;
                        }
                    }

                    // Example with found = 5: bytes 5–519 move to 0–514, then 5 more bytes are
                    // read into 515–519, completing a realigned packet.
                    if (found > 0)
                    {
                        // Shift packet bytes and read remainder
                        Buffer.BlockCopy(packetBuffer, found, packetBuffer, 0, PacketSize - found);
                        await ReadExactBytesAsync(packetBuffer, PacketSize - found, found, 10000, token).ConfigureAwait(false);
                    }
                    else
                    {
                        // Fallback byte sync search
                        byte[] oneByte = new byte[1];
                        while (!token.IsCancellationRequested)
                        {
                            await ReadExactBytesAsync(oneByte, 0, 1, 10000, token).ConfigureAwait(false);
                            if (oneByte[0] == (byte)'S')
                            {
                                await ReadExactBytesAsync(oneByte, 0, 1, 10000, token).ConfigureAwait(false);
                                if (oneByte[0] == (byte)'L')
                                {
                                    // Sync found! Create packet buffer
                                    packetBuffer[0] = (byte)'S';
                                    packetBuffer[1] = (byte)'L';
                                    // The signature is written back into the buffer, and the
                                    // remaining 518 bytes complete the packet.
                                    await ReadExactBytesAsync(packetBuffer, 2, PacketSize - 2, 10000, token).ConfigureAwait(false);
                                    break;
                                }
                            }
                        }
                    }
                }

                // Ignore 'SLINFO' announcement packets
                if (packetBuffer[2] == (byte)'I' && packetBuffer[3] == (byte)'N' && packetBuffer[4] == (byte)'F' && packetBuffer[5] == (byte)'O')
                {
                    continue;
                }

                // Only packets that passed the alignment steps above reach the parser.
                ProcessPacket(packetBuffer, onRecordReceived);
            }
        }

        /// <summary>
        /// The callback runs synchronously on the reading loop, so a slow handler delays the next
        /// packet read. It is invoked only for records that parsed.
        /// </summary>
        private static void ProcessPacket(byte[] packetBuffer, Action<MiniSeedRecord> onRecordReceived)
        {
            var record = ParsePacketRecord(packetBuffer);
            if (record != null)
            {
                onRecordReceived(record);
            }
        }

        /// <summary>
        /// Parses bytes 8–519 as a miniSEED record. Returns null when the parser fails or yields no
        /// record.
        /// </summary>
        private static MiniSeedRecord ParsePacketRecord(byte[] packetBuffer)
        {
            if (MiniSeedParser.TryParse(packetBuffer.AsSpan(HeaderSize, MiniSeedRecordSize), out var record, out _) && record != null)
            {
                return record;
            }
            return null;
        }

        /// <summary>
        /// Connects to SEEDLink server, requests PAST historical data of specific SCNL within half-open window [startUtc, endUtc),
        /// and decodes 520-byte packet miniSEED records.
        /// </summary>
        public static async Task<List<MiniSeedRecord>> FetchTimeWindowAsync(string host, int port, EarthwormSCNL scnl, DateTime startUtc, DateTime endUtc, int timeoutMs, CancellationToken token)
        {
            var results = new List<MiniSeedRecord>();
            // Invalid arguments, including an end at or before the start, return an empty list
            // without connecting.
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || scnl == null || endUtc <= startUtc) return results;

            // The using block disposes this private client once the fetch ends, on every path.
            using (var client = new SeedLinkClient())
            {
                bool connected = await client.ConnectAsync(host, port, timeoutMs, token).ConfigureAwait(false);
                if (!connected) return results;

                try
                {
                    await client.HelloAsync(timeoutMs, token).ConfigureAwait(false);

                    // Normalized the same way as in StartStreamAsync: a blank network becomes
                    // "XX", and a "--" location becomes empty.
                    string net = string.IsNullOrWhiteSpace(scnl.NetworkCode) ? "XX" : scnl.NetworkCode.Trim();
                    string sta = scnl.StationName.Trim();
                    string chan = scnl.ChannelCode.Trim();
                    string loc = string.IsNullOrWhiteSpace(scnl.LocationCode) || scnl.LocationCode == "--" ? "" : scnl.LocationCode.Trim();
                    string selector = string.IsNullOrEmpty(loc) ? chan : (loc + chan);

                    // Send STATION Sta Net
                    await client.SendAsciiLineAsync($"STATION {sta} {net}", token).ConfigureAwait(false);
                    string respSta = await client.ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);
                    // An "ERROR" reply aborts with an empty list. Any other reply is accepted.
                    if (respSta.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return results;

                    // Send SELECT LocCh
                    await client.SendAsciiLineAsync($"SELECT {selector}", token).ConfigureAwait(false);
                    string respSel = await client.ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);
                    // A rejected channel selection ends the fetch with an empty list.
                    if (respSel.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return results;

                    // Send TIME start timestamp (YYYY,MM,DD,HH,MM,SS) in UTC to fetch PAST historical data
                    string timeCmd = FormattableString.Invariant($"TIME {startUtc:yyyy,MM,dd,HH,mm,ss}");
                    await client.SendAsciiLineAsync(timeCmd, token).ConfigureAwait(false);
                    string respTimeCmd = await client.ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);
                    // A rejected TIME also yields an empty list.
                    if (respTimeCmd.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return results;

                    // Send END command to exit configuration mode and activate historical streaming
                    await client.SendAsciiLineAsync("END", token).ConfigureAwait(false);

                    byte[] packetBuffer = new byte[PacketSize];
                    // Whole milliseconds divided by 1000.0 keep sub-second precision, so 500 ms
                    // becomes .5. A Local-kind value whose offset is not zero makes this
                    // constructor throw, which ends the fetch with an empty list.
                    double targetStartEpoch = new DateTimeOffset(startUtc, TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0;
                    double targetEndEpoch = new DateTimeOffset(endUtc, TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0;

                    using (var fetchCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // A hard cap on the whole download, never under 10 s. For example,
                        // timeoutMs 5000 gives 10000, and 20000 stays 20000.
                        int safeWindow = Math.Max(10000, timeoutMs);
                        fetchCts.CancelAfter(safeWindow);

                        while (!fetchCts.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // A 3 s idle limit per packet. Any failure here, including the
                                // overall cap firing, just ends the loop and keeps what was
                                // collected.
                                await client.ReadExactBytesAsync(packetBuffer, 0, PacketSize, 3000, fetchCts.Token).ConfigureAwait(false);
                            }
                            catch
                            {
                                break;
                            }

                            // Realigns on the next "SL" pair, as in StartStreamAsync.
                            if (packetBuffer[0] != (byte)'S' || packetBuffer[1] != (byte)'L')
                            {
                                int found = -1;
                                for (int i = 1; i < PacketSize - 1; i++)
                                {
                                    if (packetBuffer[i] == (byte)'S' && packetBuffer[i + 1] == (byte)'L')
                                    {
                                        found = i;
                                        break;
                                    }
                                }
                                // With no "SL" anywhere, all 520 bytes are dropped and the next
                                // packet is read.
                                if (found <= 0) continue;
                                Buffer.BlockCopy(packetBuffer, found, packetBuffer, 0, PacketSize - found);
                                // A failure in this read is not caught by the inner try. It goes
                                // to the outer catch, which still returns the collected records.
                                await client.ReadExactBytesAsync(packetBuffer, PacketSize - found, found, 3000, fetchCts.Token).ConfigureAwait(false);
                            }

                            // An info packet is taken as the end of the data.
                            if (packetBuffer[2] == (byte)'I' && packetBuffer[3] == (byte)'N' && packetBuffer[4] == (byte)'F' && packetBuffer[5] == (byte)'O')
                            {
                                break;
                            }

                            var record = ParsePacketRecord(packetBuffer);
                            // Only station and channel are compared, ignoring case. Records for
                            // other network or location codes with the same names are kept.
                            if (record != null && string.Equals(record.Station, scnl.StationName, StringComparison.OrdinalIgnoreCase) && string.Equals(record.Channel, scnl.ChannelCode, StringComparison.OrdinalIgnoreCase))
                            {
                                if (record.StartTimeEpoch > targetEndEpoch)
                                {
                                    // The first record starting past the window is kept only if
                                    // earlier records were collected, so the result can run one
                                    // record past endUtc.
                                    if (results.Count > 0) results.Add(record);
                                    break;
                                }
                                // Allows 1 s of slack before the start. With a start epoch of
                                // 1000.0, a record ending at 999.2 is kept, but one ending at
                                // 998.9 is not.
                                if (record.EndTimeEpoch >= targetStartEpoch - 1.0) results.Add(record);
                                // Stops once a record reaches the window end, without waiting for
                                // more packets.
                                if (record.EndTimeEpoch >= targetEndEpoch) break;
                            }
                        }
                    }
                }
                catch { }
                // May be partial if a step after the first records failed.
                return results;
            }
        }

        /// <summary>
        /// Connects to SEEDLink server, requests PAST historical data of specific SCNL within half-open window [startUtc, endUtc),
        /// decodes 520-byte packet miniSEED records, and invokes callback per parsed record without array buffering.
        /// </summary>
        public static async Task FetchHistoryStreamAsync(string host, int port, EarthwormSCNL scnl, DateTime startUtc, DateTime endUtc, Action<MiniSeedRecord> onRecordReceived, Action<int, DateTime> onProgress, CancellationToken token)
        {
            // Invalid arguments return silently without connecting or calling the callbacks.
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || scnl == null || endUtc <= startUtc) return;
            // A fixed 5 s limit for the connect and for each command reply.
            int timeoutMs = 5000;
            using (var client = new SeedLinkClient())
            {
                bool connected = await client.ConnectAsync(host, port, timeoutMs, token).ConfigureAwait(false);
                if (!connected) return;

                try
                {
                    await client.HelloAsync(timeoutMs, token).ConfigureAwait(false);

                    // Same selector rules as FetchTimeWindowAsync: "XX" for a blank network, and
                    // no prefix for a "--" or blank location.
                    string net = string.IsNullOrWhiteSpace(scnl.NetworkCode) ? "XX" : scnl.NetworkCode.Trim();
                    string sta = scnl.StationName.Trim();
                    string chan = scnl.ChannelCode.Trim();
                    string loc = string.IsNullOrWhiteSpace(scnl.LocationCode) || scnl.LocationCode == "--" ? "" : scnl.LocationCode.Trim();
                    string selector = string.IsNullOrEmpty(loc) ? chan : (loc + chan);

                    // Send configuration commands
                    await client.SendAsciiLineAsync($"STATION {sta} {net}", token).ConfigureAwait(false);
                    string respSta = await client.ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);
                    // An "ERROR" reply to STATION or SELECT ends the fetch silently.
                    if (respSta.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return;

                    await client.SendAsciiLineAsync($"SELECT {selector}", token).ConfigureAwait(false);
                    string respSel = await client.ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);
                    if (respSel.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return;

                    // Try 2-argument TIME query
                    string timeCmd = FormattableString.Invariant($"TIME {startUtc:yyyy,MM,dd,HH,mm,ss} {endUtc:yyyy,MM,dd,HH,mm,ss}");
                    await client.SendAsciiLineAsync(timeCmd, token).ConfigureAwait(false);
                    string respTime = await client.ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);

                    // Fallback to 1-argument TIME query
                    if (respTime.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        // After an ERROR reply, the single-argument form is tried. The loop below
                        // stops at the end time either way.
                        timeCmd = FormattableString.Invariant($"TIME {startUtc:yyyy,MM,dd,HH,mm,ss}");
                        await client.SendAsciiLineAsync(timeCmd, token).ConfigureAwait(false);
                        string respTime1 = await client.ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);
                        if (respTime1.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return;
                    }

                    // No reply is read after END, because data packets follow directly.
                    await client.SendAsciiLineAsync("END", token).ConfigureAwait(false);

                    byte[] packetBuffer = new byte[PacketSize];
                    // Only the end time is used for filtering. Unlike FetchTimeWindowAsync,
                    // matching records that end before startUtc are still delivered.
                    double targetEndEpoch = new DateTimeOffset(endUtc, TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0;
                    int packetCount = 0;

                    // There is no overall cap. The loop ends on 4 s of silence, an info packet,
                    // reaching the end time, an exception, or cancellation.
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            // Each packet may wait up to 4 s of idle time.
                            await client.ReadExactBytesAsync(packetBuffer, 0, PacketSize, 4000, token).ConfigureAwait(false);
                        }
                        catch
                        {
                            break; // Timeout or disconnect - buffer end reached
                        }

                        if (packetBuffer[0] != (byte)'S' || packetBuffer[1] != (byte)'L')
                        {
                            int found = -1;
                            for (int i = 1; i < PacketSize - 1; i++)
                            {
                                if (packetBuffer[i] == (byte)'S' && packetBuffer[i + 1] == (byte)'L')
                                {
                                    found = i;
                                    break;
                                }
                            }
                            // A buffer with no "SL" pair is discarded whole.
                            if (found <= 0) continue;
                            Buffer.BlockCopy(packetBuffer, found, packetBuffer, 0, PacketSize - found);
                            // Completes the realigned packet. A failure here goes to the outer
                            // catch and ends the fetch silently.
                            await client.ReadExactBytesAsync(packetBuffer, PacketSize - found, found, 4000, token).ConfigureAwait(false);
                        }

                        if (packetBuffer[2] == (byte)'I' && packetBuffer[3] == (byte)'N' && packetBuffer[4] == (byte)'F' && packetBuffer[5] == (byte)'O')
                        {
                            // An info packet marks the end of the requested data.
                            break; // Data transmission finished
                        }

                        var record = ParsePacketRecord(packetBuffer);
                        if (record != null && string.Equals(record.Station, scnl.StationName, StringComparison.OrdinalIgnoreCase) && string.Equals(record.Channel, scnl.ChannelCode, StringComparison.OrdinalIgnoreCase))
                        {
                            // The first matching record starting past the end is still delivered,
                            // then the fetch stops. This happens even if no earlier record was
                            // delivered.
                            if (record.StartTimeEpoch > targetEndEpoch)
                            {
                                onRecordReceived(record);
                                break;
                            }
                            onRecordReceived(record);
                            packetCount++;
                            // Progress fires at counts 50, 100, 150 and so on, with that record's
                            // start time. The final overrun record is not counted.
                            if (packetCount % 50 == 0) onProgress?.Invoke(packetCount, record.StartTime);
                            // A record reaching the end time completes the fetch.
                            if (record.EndTimeEpoch >= targetEndEpoch) break;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Blocks the calling thread until any ConnectAsync running on this instance releases the
        /// semaphore.
        /// </summary>
        public void Disconnect()
        {
            _semaphore.Wait();
            try
            {
                DisconnectInternal();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Each step has its own try, so a failure disposing the stream still lets the socket
        /// close. Setting the fields to null makes IsConnected false afterwards.
        /// </summary>
        private void DisconnectInternal()
        {
            try
            {
                _stream?.Dispose();
                _stream = null;
            }
            catch { }

            try
            {
                _tcpClient?.Close();
                _tcpClient?.Dispose();
                _tcpClient = null;
            }
            catch { }
        }

        /// <summary>
        /// Does not take the semaphore. After the semaphore is disposed, later ConnectAsync or
        /// Disconnect calls throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            DisconnectInternal();
            _semaphore.Dispose();
        }
    }
}
