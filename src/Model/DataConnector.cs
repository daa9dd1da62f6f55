/*
 * Keeps one TCP connection to a wave data server and runs each request and its reply as one
 * exchange on it. Connection state lives in SocketClient, SocketStream and IsConnected. Each I/O
 * method first calls CheckConnectionStatus and, if that fails, EnsureConnectedAsync, which
 * reconnects through ConnectToDataSource using the last successful host and port or the configured
 * ones. A single SemaphoreSlim is held across the write and the read of a request so replies for
 * concurrent callers cannot interleave. On a timeout or error, most methods clear IsConnected and
 * close the client so the next call reconnects. GetWaveData sits on top: for a SEEDLink profile it
 * serves station-buffer or historical data; otherwise it sends a GETRAW command and parses the
 * binary payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriFen.WaveServer_V;


namespace BelriFen.Model
{
    /// <summary>
    /// One instance owns one socket at a time. Callers share it and are serialized by
    /// streamSemaphore rather than each opening their own connection.
    /// </summary>
    public class DataConnector
    {
        /// <summary>
        /// Used for logging through Logit and for status-bar updates. GetWaveData also uses it to
        /// reach the waveform form's station buffers. Status updates happen only when the form's
        /// EarthwormDataSource is this instance.
        /// </summary>
        private readonly MainForm mainForm;
        /// <summary>
        /// Supplies the TCP timeout in milliseconds, used for socket timeouts and cancellation
        /// tokens, and the fallback host and port used by EnsureConnectedAsync.
        /// </summary>
        private readonly SettingForm ApplicationSetting;
        /// <summary>
        /// Replaced by a new TcpClient on every connect and set to null by DisconnectDataSource, so
        /// every reader of this field must allow for null.
        /// </summary>
        public TcpClient SocketClient;
        /// <summary>
        /// Taken from SocketClient only after a successful connect. DisconnectDataSource leaves it
        /// assigned, which is why CheckConnectionStatus tests SocketClient before looking at the
        /// stream.
        /// </summary>
        public NetworkStream SocketStream;
        /// <summary>
        /// A cached flag. It is set true only in ConnectToDataSource once the socket reports
        /// Connected, and cleared by every failure path. CheckConnectionStatus returns it after its
        /// socket probes pass, so once it is false the connector reports down until a reconnect
        /// succeeds.
        /// </summary>
        public bool IsConnected { get; set; } = false;
        
        // Track current connection parameters for reconnection
        private string currentHost = null;
        /// <summary>
        /// Zero together with a null currentHost means no connect has succeeded yet, so
        /// EnsureConnectedAsync falls back to the settings. Both fields are written only after a
        /// successful connect.
        /// </summary>
        private int currentPort = 0;
        /// <summary>
        /// Shared by all request methods so the "not available" message is logged once per outage.
        /// Only a successful ConnectToDataSource clears it, so the next outage logs again.
        /// </summary>
        private bool hasLoggedSocketUnavailable = false;

        // Read-ahead buffer for leftover bytes after header lines (done under lock)
        private byte[] ReadAhead = null;
        /// <summary>
        /// ReadBytes serves ReadAhead[ReadAheadOffset..] before touching the socket. The offset
        /// never passes the array length, and once it reaches the length both fields go back to
        /// null and 0. The two MENU requests clear it before sending.
        /// </summary>
        private int ReadAheadOffset = 0;
        
        // Thread-safety primitives
        // streamSemaphore: guards SocketStream from concurrent use across async callers.
        // NetworkStream is NOT thread-safe for concurrent reads or writes.
        // Only one logical operation (read+write) should hold the stream at a time.
        private readonly SemaphoreSlim streamSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards ReadAhead and ReadAheadOffset together. In every use here it is taken while
        /// streamSemaphore is already held, so the lock order is semaphore first, then this lock.
        /// </summary>
        private readonly object readAheadLock = new object();

        /// <summary>
        /// Starts with an unconnected TcpClient, so SocketClient is not null before the first
        /// connect. CheckConnectionStatus reports false through Connected until ConnectToDataSource
        /// runs.
        /// </summary>
        public DataConnector(MainForm _mainForm, SettingForm applicationSetting)
        {
            mainForm = _mainForm;
            ApplicationSetting = applicationSetting;
            SocketClient = new TcpClient();
        }

        /// <summary>
        /// Ensures a valid connection exists.  If the socket is already healthy it
        /// returns immediately (zero overhead).  If the connection has gone stale it
        /// reconnects using the last-known host/port.  This is the single point that
        /// should be called before any I/O to let the poll loop survive transient
        /// drops, latency spikes, or full disconnects.
        /// </summary>
        public async Task<bool> EnsureConnectedAsync()
        {
            // CheckConnectionStatus clears IsConnected on any failed probe, so reaching the code
            // below already marks the connector as down.
            if (CheckConnectionStatus())
                return true;          // Fast path -- already connected

            // Connection is broken; attempt to reconnect with remembered parameters
            string host = !string.IsNullOrEmpty(currentHost) ? currentHost : ApplicationSetting.settingParameters.DataSource.IPAddress;
            int port = currentPort > 0 ? currentPort : ApplicationSetting.settingParameters.DataSource.Port;

            // With no usable endpoint, nothing is attempted and nothing is logged; the caller just
            // gets false.
            if (string.IsNullOrEmpty(host) || port <= 0)
                return false;

            // ConfigureAwait(false): the poll loop calls this; no UI thread needed for
            // TCP connect or reconnect, so release the original context immediately.
            return await ConnectToDataSource(host, port).ConfigureAwait(false);
        }

        /// <summary>
        /// Holds the semaphore for the whole connect so no read or write can use the old stream
        /// while the client is being replaced. It returns SocketClient.Connected on the normal path
        /// and false on any exception.
        /// </summary>
        public async Task<bool> ConnectToDataSource(string Host, int Port)
        {
            // Acquire stream lock in a way that doesn't hang if called synchronously
            await streamSemaphore.WaitAsync().ConfigureAwait(false);
            // The finally releases the semaphore on every exit, including the early return for bad
            // parameters.
            try
            {
                // Bad parameters leave the existing client and IsConnected untouched, because this
                // check runs before the old connection is closed.
                if (string.IsNullOrEmpty(Host) || Port <= 0)
                {
                    mainForm.Logit("Failed to connect to data source, one of the parameter is null or empty!");
                    return false;
                }

                // Closing the old client also makes its stream unusable, so any stale SocketStream
                // reference fails its CanRead/CanWrite check afterwards.
                if (SocketClient != null)
                {
                    // Properly close and dispose existing connection before reconnecting
                    SocketClient.Close();
                    SocketClient.Dispose();
                }

                // Mark as disconnected while connecting
                IsConnected = false;
                
                mainForm.Logit($"Attempting to connect to data source at {Host}:{Port}...");
                // Receive and send timeouts come from settings in milliseconds. ReceiveBufferSize
                // sets the OS socket receive buffer to 1,000,000 bytes, giving bursts of wave data
                // room to queue between reads.
                SocketClient = new TcpClient()
                {
                    ReceiveTimeout = ApplicationSetting.settingParameters.DataSource.TCPTimeout,
                    SendTimeout = ApplicationSetting.settingParameters.DataSource.TCPTimeout,
                    ReceiveBufferSize = 1000000
                };

                using CancellationTokenSource connectCts = new CancellationTokenSource(ApplicationSetting.settingParameters.DataSource.TCPTimeout);
                // The token cancels the connect after TCPTimeout milliseconds. That cancellation,
                // like a refused connection or a name lookup failure, throws and is handled by the
                // catch below, which returns false.
                await SocketClient.ConnectAsync(Host, Port, connectCts.Token);

                if (SocketClient.Connected)
                {
                    // Store connection parameters for future reconnection
                    currentHost = Host;
                    currentPort = Port;
                    // Re-arms the one-time "not available" log for the next outage.
                    hasLoggedSocketUnavailable = false;
                    IsConnected = true;
                    // GetStream throws on an unconnected client, which is why the stream is
                    // fetched only inside this branch.
                    SocketStream = SocketClient.GetStream();
                    // Also set NetworkStream IO timeouts to ensure blocking calls time out
                    SocketStream.ReadTimeout = ApplicationSetting.settingParameters.DataSource.TCPTimeout;
                    SocketStream.WriteTimeout = ApplicationSetting.settingParameters.DataSource.TCPTimeout;
                    
                    mainForm.Logit($"Successfully connected to data source at {Host}:{Port}.");

                    // Update status bar on UI thread
                    if (mainForm != null && mainForm.EarthwormDataSource == this)
                    {
                        string profileName = ApplicationSetting?.ActiveProfile?.Name;
                        // For example, profile "Lab" at myhost port 16022 gives "Connected to Lab
                        // (myhost:16022)". Without a profile name it gives "Connected to
                        // myhost:16022".
                        string title = !string.IsNullOrEmpty(profileName) ? $"Connected to {profileName} ({Host}:{Port})" : $"Connected to {Host}:{Port}";
                        
                        // Connect can resume off the UI thread because of ConfigureAwait(false).
                        // BeginInvoke queues the update without waiting, so the semaphore is not
                        // held while the UI thread is busy.
                        if (mainForm.InvokeRequired)
                        {
                            mainForm.BeginInvoke(new Action(() => {
                                // The form may be closed by the time the queued callback runs, so
                                // disposal is checked inside it. Items[1] is touched only when at
                                // least two items exist.
                                if (!mainForm.IsDisposed && mainForm.StatusBar?.Items?.Count > 1)
                                    mainForm.StatusBar.Items[1].Text = title;
                            }));
                        }
                        else if (!mainForm.IsDisposed)
                        {
                            if (mainForm.StatusBar?.Items?.Count > 1)
                                mainForm.StatusBar.Items[1].Text = title;
                        }
                    }
                }
                else
                {
                    // ConnectAsync returned without throwing but the socket is not connected; this
                    // is reported as a failure with the same log style as the catch.
                    IsConnected = false;
                    mainForm.Logit($"Failed to connect to data source at {Host}:{Port}.");
                }

                // The caller gets the socket's own Connected value, true only on the branch that
                // stored the endpoint.
                return SocketClient.Connected;
            }
            catch (Exception ex)
            {
                // Covers timeout cancellation as well as socket errors. The semaphore is still
                // released by the finally.
                IsConnected = false;
                mainForm.Logit("Failed to connect to data source, error: " + ex.Message);
                return false;
            }
            finally
            {
                streamSemaphore.Release();
            }
        }

        /// <summary>
        /// Uses a blocking Wait, so the caller, which may be the UI thread, waits until any
        /// in-flight request releases the semaphore, which can take up to that request's timeout.
        /// currentHost and currentPort are kept, so a later EnsureConnectedAsync reconnects to the
        /// same endpoint.
        /// </summary>
        public void DisconnectDataSource()
        {
            // Any exception is logged and swallowed; the caller never sees a failure.
            try
            {
                // Block on semaphore to ensure no pending operations before closing
                streamSemaphore.Wait();
                try
                {
                    if (SocketClient != null)
                    {
                        // Close runs only on a connected client, but Dispose always runs, so the
                        // client's resources are released either way.
                        if (SocketClient.Connected)
                            SocketClient.Close();

                        SocketClient.Dispose();
                        // Nulling the client makes CheckConnectionStatus fail on its first test
                        // and lets ConnectToDataSource skip its close step.
                        SocketClient = null;
                    }

                    IsConnected = false;
                    mainForm.Logit("Disconnected from data source.");

                    // Update status bar on UI thread
                    if (mainForm != null && mainForm.EarthwormDataSource == this)
                    {
                        // Same marshalling rule as in ConnectToDataSource: update directly on the
                        // UI thread, otherwise queue with BeginInvoke.
                        if (mainForm.InvokeRequired)
                        {
                            mainForm.BeginInvoke(new Action(() => {
                                if (!mainForm.IsDisposed && mainForm.StatusBar?.Items?.Count > 1)
                                    mainForm.StatusBar.Items[1].Text = "Disconnected";
                            }));
                        }
                        else if (!mainForm.IsDisposed)
                        {
                            if (mainForm.StatusBar?.Items?.Count > 1)
                                mainForm.StatusBar.Items[1].Text = "Disconnected";
                        }
                    }
                }
                finally
                {
                    streamSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                mainForm.Logit("Error while disconnecting: " + ex.Message);
            }
        }

        /// <summary>
        /// Probes the connection without sending or reading data: client, stream and underlying
        /// socket must exist, then two Poll calls with a zero wait check for a closed peer and for
        /// a socket error. Passing every probe still returns IsConnected, so an earlier failure
        /// keeps the result false until a reconnect. Every failed probe clears IsConnected as a
        /// side effect.
        /// </summary>
        public bool CheckConnectionStatus()
        {
            try
            {
                // TcpClient.Connected reflects the last socket operation rather than the live
                // state, which is why the Poll probes follow.
                if (SocketClient == null || !SocketClient.Connected)
                {
                    IsConnected = false;
                    return false;
                }

                // stream could be gone after socket dispose
                if (SocketStream == null || (!SocketStream.CanRead && !SocketStream.CanWrite))
                {
                    IsConnected = false;
                    return false;
                }

                // Client is the underlying Socket that the Poll probes below act on.
                var sock = SocketClient.Client;
                if (sock == null)
                {
                    IsConnected = false;
                    return false;
                }

                // Non-blocking check: if Poll(Read) returns true and no data is available,
                // the peer has closed the connection
                if (sock.Poll(0, SelectMode.SelectRead) && sock.Available == 0)
                {
                    IsConnected = false;
                    return false;
                }

                // If Poll(Error) returns true, connection has an error
                if (sock.Poll(0, SelectMode.SelectError))
                {
                    IsConnected = false;
                    return false;
                }

                // Otherwise, the connection appears healthy
                return IsConnected;
            }
            catch
            {
                IsConnected = false;
                return false;
            }
        }

        /// <summary>
        /// Length counts bytes of the UTF-8 encoding of message, not characters; these match only
        /// for ASCII text. A Length larger than the encoded buffer makes WriteAsync throw, which
        /// the catch below turns into a closed connection.
        /// </summary>
        public async Task WriteString(String message, Int32 Length)
        {
            // Same gate as every request method: a quick status check, then a reconnect attempt.
            // EnsureConnectedAsync repeats the status check before reconnecting.
            if (!CheckConnectionStatus() && !await EnsureConnectedAsync().ConfigureAwait(false))
            {
                // Log only once per disconnection episode to reduce log spam during reconnect/upload loops
                if (!hasLoggedSocketUnavailable)
                {
                    mainForm.Logit("Socket connection is not available.");
                    hasLoggedSocketUnavailable = true;
                }
                return;
            }
            // Checked before the semaphore is taken, like the connection gate above.
            if (SocketStream == null || SocketStream.CanWrite == false)
            {
                mainForm.Logit("Socket stream is not writable.");
                return;
            }
            try
            {
                // Serialize socket access to prevent corruption
                // Without this, concurrent callers (e.g., ticker loop + upload loop)
                // can interleave their writes, corrupting the TCP byte stream.
                await streamSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    byte[] myWriteBuffer = System.Text.Encoding.UTF8.GetBytes(message);
                    // The flush runs after the write and under the same lock, so a message is
                    // written and flushed as one unit before any other caller writes.
                    await SocketStream.WriteAsync(myWriteBuffer, 0, Length);
                    await SocketStream.FlushAsync();
                }
                finally
                {
                    streamSemaphore.Release();
                }
            }
            catch (Exception Ex)
            {
                // Connection-level error: mark as disconnected so poll loop can detect it
                IsConnected = false;
                // Closing the client makes the next CheckConnectionStatus fail, so the following
                // call reconnects.
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit("Error while writing to socket: " + Ex.Message);
            }
        }

        /// <summary>
        /// Sends the whole message array; Length is only checked to be positive and does not limit
        /// the write. With readUntilNewline it returns one line without its CR/LF. Otherwise it
        /// returns every byte received until the reply goes idle. It returns null when unavailable,
        /// when no reply arrives before the timeout, or on error.
        /// </summary>
        public async Task<byte[]> WriteGetResponse(byte[] message, int Length, bool readUntilNewline = false)
        {
            if (!CheckConnectionStatus() && !await EnsureConnectedAsync().ConfigureAwait(false))
            {
                if (!hasLoggedSocketUnavailable)
                {
                    mainForm.Logit("Socket connection is not available.");
                    hasLoggedSocketUnavailable = true;
                }
                return null;
            }
            // Both directions are required because this method writes a request and then reads the
            // reply.
            if (SocketStream == null || SocketStream.CanWrite == false || SocketStream.CanRead == false)
            {
                mainForm.Logit("Socket stream is not writable.");
                return null;
            }
            // Rejected before the semaphore is taken, so an invalid call never blocks other
            // callers.
            if (Length <= 0)
            {
                mainForm.Logit("Invalid expected response length.");
                return null;
            }
            // Buffer to assemble the response
            using var ms = new MemoryStream();
            // Both catches below close the client. A timeout thrown anywhere in the exchange
            // therefore ends the connection and returns null.
            try
            {
                // Acquire stream lock; this is the critical serialization point
                // for WaitExportMSEED, WaitExportSAC, and other write+read operations.
                await streamSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Timeout to prevent indefinite blocking
                    using var timeoutCts = new CancellationTokenSource(ApplicationSetting.settingParameters.DataSource.TCPTimeout);

                    // Write the request
                    await SocketStream.WriteAsync(message, timeoutCts.Token);
                    // A single token bounds the write, the flush and every read, so the whole
                    // exchange has TCPTimeout milliseconds in total.
                    await SocketStream.FlushAsync(timeoutCts.Token);

                    // Reads one byte at a time so no byte past the LF is taken from the stream;
                    // anything that follows stays for the next caller.
                    if (readUntilNewline)
                    {
                        // Byte-by-byte read until '\n' — used for quick acknowledgment responses
                        using var lineMs = new MemoryStream();
                        var OneByte = new byte[1];
                        // Remembers the previous byte so a CR just before the LF is dropped. For
                        // example, the reply "OK\r\n" returns the two bytes "OK".
                        int prev = -1;
                        while (!timeoutCts.IsCancellationRequested)
                        {
                            int rd = 0;
                            try { rd = await SocketStream.ReadAsync(OneByte, timeoutCts.Token); }
                            catch (OperationCanceledException) { break; }
                            // Zero means the peer closed. The bytes collected so far are returned,
                            // and IsConnected is cleared.
                            if (rd == 0) { IsConnected = false; break; }
                            byte b = OneByte[0];
                            if (b == (byte)'\n')
                            {
                                if (prev == '\r' && lineMs.Length > 0)
                                    lineMs.SetLength(lineMs.Length - 1);
                                return lineMs.ToArray();
                            }
                            lineMs.WriteByte(b);
                            prev = b;
                        }
                        // A timeout in this mode does not throw, because the read's cancellation
                        // is caught above. The caller gets the partial line, which may be empty,
                        // and the connection stays open.
                        return lineMs.ToArray();
                    }

                    // ── Bulk read loop ──
                    // Collect the response in 64 KB reads until the socket has been idle
                    // for 150 ms after the reply began, the connection closes, or the timeout
                    // expires.
                    var idleTimer = Stopwatch.StartNew();
                    // Before the first byte arrives, the loop polls every 15 ms. After data
                    // starts, it stops once 150 ms pass without new data. For example, a reply in
                    // two bursts 100 ms apart is collected whole, while a second burst 200 ms
                    // later is left in the stream.
                    while (!timeoutCts.IsCancellationRequested)
                    {
                        // Both the stream and the socket counters are checked, so the loop only
                        // reads when bytes are already waiting and ReadAsync returns without
                        // blocking.
                        if (!SocketStream.DataAvailable && SocketClient.Available <= 0)
                        {
                            // Requires at least one received byte. An empty reply therefore never
                            // ends early and instead runs until the timeout.
                            if (ms.Length > 0 && idleTimer.ElapsedMilliseconds >= 150)
                                break; // nothing more available right now

                            // On timeout, Task.Delay throws. That escapes to the outer catch,
                            // which closes the connection and returns null even if some bytes had
                            // been collected.
                            await Task.Delay(15, timeoutCts.Token);
                            continue;
                        }

                        // Restarted on every read, so the 150 ms is measured from the most recent
                        // chunk, not from the start of the reply.
                        idleTimer.Restart();
                        var chunk = new byte[65536];

                        int n;
                        // A cancelled read breaks out and returns what was collected. Only a
                        // cancelled delay reaches the outer catch.
                        try { n = await SocketStream.ReadAsync(chunk, timeoutCts.Token); }
                        catch (OperationCanceledException) { break; }

                        // The peer closed; the bytes gathered so far are returned.
                        if (n == 0) { IsConnected = false; break; }

                        ms.Write(chunk, 0, n);
                    }

                    // Return everything received for the current request
                    return ms.ToArray();
                }
                finally
                {
                    streamSemaphore.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the write, the flush or the idle delay is cancelled. The client is
                // closed so the next gate reconnects.
                IsConnected = false;
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit("WriteGetResponse: Operation timed out, connection reset.");
                return null;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit("WriteGetResponse error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Requests a single SCNL line via MENUSCNL: {commId} SCNL.
        /// Returns the header line, or null on failure/timeout.
        /// </summary>
        public async Task<string> RequestMenuScnlLineAsync(string commId, EarthwormSCNL scnl, int timeoutMs)
        {
            // Every failure path returns null. The catch closes the client because a half-read
            // reply would leave the stream out of step.
            try
            {
                // Unavailability is logged once per outage and yields null.
                if (!CheckConnectionStatus() && !await EnsureConnectedAsync().ConfigureAwait(false))
                {
                    if (!hasLoggedSocketUnavailable)
                    {
                        mainForm.Logit("Socket connection is not available.");
                        hasLoggedSocketUnavailable = true;
                    }
                    return null;
                }

                // Both directions are needed for the command and its reply.
                if (SocketStream == null || SocketStream.CanWrite == false || SocketStream.CanRead == false)
                {
                    mainForm.Logit("Socket stream is not writable/readable.");
                    return null;
                }

                // Held through the drain, the command and all reads, so no other caller's bytes
                // can be mistaken for this reply.
                await streamSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Clear stale readAhead and stream data to prevent previous backlog
                    lock (readAheadLock)
                    {
                        // Read-ahead bytes from an earlier exchange must not be served as part of
                        // this one.
                        ReadAhead = null;
                        ReadAheadOffset = 0;
                    }
                    // Discards bytes that have already arrived, in pieces of at most 4096, using
                    // synchronous reads bounded by ReadTimeout. Only data present now is dropped;
                    // anything still in transit can reach the line reader below.
                    while (SocketStream.DataAvailable && SocketClient != null && SocketClient.Available > 0)
                    {
                        byte[] discard = new byte[Math.Min(4096, SocketClient.Available)];
                        if (SocketStream.Read(discard, 0, discard.Length) <= 0) break;
                    }

                    // Defaults to 5000 ms when timeoutMs is zero or negative. The single token
                    // covers the write and every line read.
                    using var cts = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : 5000);

                    // Build token parts; use "--" only if LocationCode is truly empty
                    var locPart = string.IsNullOrWhiteSpace(scnl.LocationCode) ? "--" : scnl.LocationCode;
                    var cmd = $"MENUSCNL: {commId} {scnl.StationName} {scnl.ChannelCode} {scnl.NetworkCode} {locPart}\n";
                    // Encoding.ASCII replaces characters outside ASCII with '?'.
                    var cmdBytes = Encoding.ASCII.GetBytes(cmd);
                    await SocketStream.WriteAsync(cmdBytes, cts.Token).ConfigureAwait(false);
                    await SocketStream.FlushAsync(cts.Token).ConfigureAwait(false);

                    // lineBuf holds socket bytes not yet consumed, in the window starting at
                    // lineBufStart with length lineBufLen. The local reader captures these
                    // variables, so leftover bytes carry from one line to the next within this
                    // request. They are dropped when the method returns.
                    var lineBuf = new byte[2048];
                    int lineBufStart = 0;
                    int lineBufLen = 0;

                    // Reads the next LF-terminated line, buffering socket reads in lineBuf
                    async Task<string> ReadNextLineAsync()
                    {
                        // Collects one line's bytes across several socket reads when a line spans
                        // reads.
                        using var lineMs = new MemoryStream(128);
                        while (!cts.IsCancellationRequested)
                        {
                            // Buffered bytes are scanned for a LF before the socket is read again.
                            if (lineBufLen > 0)
                            {
                                int newlineIndex = -1;
                                for (int i = 0; i < lineBufLen; i++)
                                {
                                    if (lineBuf[lineBufStart + i] == (byte)'\n')
                                    {
                                        newlineIndex = i;
                                        break;
                                    }
                                }

                                // For example, with start 0, length 10 and the LF at index 4, four
                                // bytes are added to the line and the window becomes start 5,
                                // length 5.
                                if (newlineIndex >= 0)
                                {
                                    if (newlineIndex > 0)
                                        lineMs.Write(lineBuf, lineBufStart, newlineIndex);
                                    lineBufStart += newlineIndex + 1;
                                    lineBufLen -= newlineIndex + 1;

                                    var lineBytes = lineMs.ToArray();
                                    int lineLength = lineBytes.Length;
                                    // A trailing CR is removed, then Trim strips surrounding
                                    // whitespace, so returned lines never begin or end with
                                    // spaces.
                                    if (lineLength > 0 && lineBytes[lineLength - 1] == (byte)'\r')
                                        lineLength--;
                                    return Encoding.ASCII.GetString(lineBytes, 0, lineLength).Trim();
                                }

                                // No LF in the window, so all of it joins the partial line and the
                                // window is emptied before the next read.
                                lineMs.Write(lineBuf, lineBufStart, lineBufLen);
                                lineBufStart = 0;
                                lineBufLen = 0;
                            }

                            // The next read fills lineBuf from index 0, so the window must restart
                            // there.
                            lineBufStart = 0;
                            int read;
                            // On timeout the partial line is dropped and null is returned.
                            try { read = await SocketStream.ReadAsync(lineBuf.AsMemory(0, lineBuf.Length), cts.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) { return null; }

                            // At end of stream an unfinished line is discarded, unlike in the MENU
                            // reader further down.
                            if (read == 0)
                            {
                                IsConnected = false;
                                return null;
                            }
                            lineBufLen = read;
                        }
                        // Reached only if the token was cancelled between reads.
                        return null;
                    }

                    string foundLine = null;
                    // At most 10 lines are examined. Blank lines and echoes of commId count toward
                    // the 10.
                    for (int tries = 0; tries < 10; tries++)
                    {
                        var line = await ReadNextLineAsync().ConfigureAwait(false);
                        // Null means timeout or a closed socket; the search stops with whatever
                        // was found.
                        if (line == null) break;
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // A line equal to commId, ignoring case, is skipped.
                        if (line.Equals(commId, StringComparison.OrdinalIgnoreCase)) continue; // ignore stray echo

                        var tok = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // Same echo check, applied to the tokens of the line.
                        if (tok.Length == 1 && tok[0].Equals(commId, StringComparison.OrdinalIgnoreCase)) continue; // echo
                        // A line is accepted with 7 or more tokens, or with an FN token in any
                        // position. For example, "7 FN" passes with 2 tokens, while a 5-token line
                        // without FN is skipped.
                        if (tok.Length < 7 && !tok.Contains("FN", StringComparer.OrdinalIgnoreCase)) continue;

                        foundLine = line;
                        // Only the socket counters are checked here, not bytes still held in
                        // lineBuf. With nothing waiting at the socket, the found line is returned
                        // at once.
                        if (!SocketStream.DataAvailable && (SocketClient == null || SocketClient.Available <= 0)) break;
                        
                        try
                        {
                            // Drain one trailing line that follows the response
                            line = await ReadNextLineAsync().ConfigureAwait(false);
                        }
                        catch { }
                        // At most one line is accepted, so the loop always ends after a match.
                        break;
                    }

                    return foundLine;
                }
                finally
                {
                    streamSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                IsConnected = false;
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit("Error in RequestMenuScnlLineAsync: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Requests all SCNLs via MENU: {commId}. Returns list of header lines.
        /// </summary>
        public async Task<List<string>> RequestAllMenuScnlLinesAsync(string commId, int timeoutMs)
        {
            // Always returns a list and never null; failures give an empty list.
            try
            {
                if (!CheckConnectionStatus() && !await EnsureConnectedAsync().ConfigureAwait(false))
                {
                    if (!hasLoggedSocketUnavailable)
                    {
                        mainForm.Logit("Socket connection is not available.");
                        hasLoggedSocketUnavailable = true;
                    }
                    // Unavailability gives an empty list and is logged once per outage.
                    return new List<string>();
                }

                // Both directions are needed for the command and its multi-line reply.
                if (SocketStream == null || SocketStream.CanWrite == false || SocketStream.CanRead == false)
                {
                    mainForm.Logit("Socket stream is not writable/readable.");
                    return new List<string>();
                }

                // Held for the drain, the command and every line read.
                await streamSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Clear stale readAhead and stream data to prevent previous backlog
                    lock (readAheadLock)
                    {
                        // Read-ahead from an earlier exchange must not leak into this listing.
                        ReadAhead = null;
                        ReadAheadOffset = 0;
                    }
                    // Drops bytes already received, in pieces of at most 4096, before the command
                    // is sent.
                    while (SocketStream.DataAvailable && SocketClient != null && SocketClient.Available > 0)
                    {
                        byte[] discard = new byte[Math.Min(4096, SocketClient.Available)];
                        if (SocketStream.Read(discard, 0, discard.Length) <= 0) break;
                    }

                    // Defaults to 10000 ms when timeoutMs is zero or negative, twice the
                    // single-line default.
                    using var cts = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : 10000);

                    // For example, commId 7 gives "MENU: 7 SCNL\n".
                    var cmdBytes = Encoding.ASCII.GetBytes($"MENU: {commId} SCNL\n");
                    await SocketStream.WriteAsync(cmdBytes, cts.Token).ConfigureAwait(false);
                    await SocketStream.FlushAsync(cts.Token).ConfigureAwait(false);

                    // Same window scheme as the single-line reader, with an 8192-byte buffer so a
                    // long listing needs fewer socket reads.
                    var lineBuf = new byte[8192]; // larger buffer for multi-line response
                    int lineBufStart = 0;
                    int lineBufLen = 0;

                    // Reads the next LF-terminated line; at end of stream returns any partial line
                    async Task<string> ReadNextLineAsync()
                    {
                        // Collects one line's bytes across several socket reads.
                        using var lineMs = new MemoryStream(256);
                        while (!cts.IsCancellationRequested)
                        {
                            // Buffered bytes are searched for a LF before the socket is read
                            // again.
                            if (lineBufLen > 0)
                            {
                                int newlineIndex = -1;
                                for (int i = 0; i < lineBufLen; i++)
                                {
                                    if (lineBuf[lineBufStart + i] == (byte)'\n')
                                    {
                                        newlineIndex = i;
                                        break;
                                    }
                                }

                                // Consumes the line and the LF and advances the window past them.
                                if (newlineIndex >= 0)
                                {
                                    if (newlineIndex > 0)
                                        lineMs.Write(lineBuf, lineBufStart, newlineIndex);
                                    lineBufStart += newlineIndex + 1;
                                    lineBufLen -= newlineIndex + 1;

                                    var lineBytes = lineMs.ToArray();
                                    int lineLength = lineBytes.Length;
                                    // A trailing CR is removed, then Trim strips surrounding
                                    // whitespace.
                                    if (lineLength > 0 && lineBytes[lineLength - 1] == (byte)'\r')
                                        lineLength--;
                                    return Encoding.ASCII.GetString(lineBytes, 0, lineLength).Trim();
                                }

                                // No LF yet, so all buffered bytes join the partial line.
                                lineMs.Write(lineBuf, lineBufStart, lineBufLen);
                                lineBufStart = 0;
                                lineBufLen = 0;
                            }

                            // The next read refills lineBuf from index 0.
                            lineBufStart = 0;
                            int read;
                            // On timeout the partial line is dropped and null is returned.
                            try { read = await SocketStream.ReadAsync(lineBuf.AsMemory(0, lineBuf.Length), cts.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) { return null; }

                            // At end of stream an unfinished last line is returned, so a listing
                            // whose final line lacks a LF is still kept.
                            if (read == 0)
                            {
                                if (lineMs.Length > 0)
                                {
                                    var restBytes = lineMs.ToArray();
                                    int restLength = restBytes.Length;
                                    if (restLength > 0 && restBytes[restLength - 1] == (byte)'\r')
                                        restLength--;
                                    return Encoding.ASCII.GetString(restBytes, 0, restLength).Trim();
                                }
                                // End of stream with nothing pending ends the listing.
                                return null;
                            }
                            lineBufLen = read;
                        }
                        return null;
                    }

                    var lines = new List<string>();
                    string line;
                    // Stops at the first null, empty or whitespace-only line, so a blank line from
                    // the server ends the list.
                    while (!string.IsNullOrWhiteSpace(line = await ReadNextLineAsync().ConfigureAwait(false)))
                    {
                        // Every non-blank line is kept, bare commId lines included.
                        lines.Add(line);

                        var tok = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // A lone commId gets no stop check, so the reader waits for the next line
                        // even if nothing is buffered yet.
                        if (tok.Length == 1 && tok[0].Equals(commId, StringComparison.OrdinalIgnoreCase)) continue; // bare id line, keep reading
                        // After each line except a bare commId line, reading stops unless more
                        // bytes are already buffered, in lineBuf or the socket. Lines that arrive
                        // later stay in the stream, and the next request drains them.
                        if (lineBufLen == 0 && (!SocketStream.DataAvailable || SocketClient == null || SocketClient.Available == 0)) break;
                    }

                    // May be empty if the first line read was blank or the reader timed out.
                    return lines;
                }
                finally
                {
                    // Released on every exit, including a cancelled or failed read.
                    streamSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves the connection closed and gives an empty list.
                IsConnected = false;
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit("Error in RequestAllMenuScnlLinesAsync: " + ex.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Issues GETRAW and returns (headerLine, binaryBytes). null on error/timeout.
        /// </summary>
        public async Task<(string headerLine, byte[] payload)> RequestWaveRawAtomicAsync(string getRawCommand, int timeout)
        {
            // Returns a header and payload tuple. (null, null) means no usable header; a header
            // with a null payload means the header arrived but carried no data.
            try
            {
                // Unavailability yields (null, null) and is logged once per outage.
                if (!CheckConnectionStatus() && !await EnsureConnectedAsync().ConfigureAwait(false))
                {
                    if (!hasLoggedSocketUnavailable)
                    {
                        mainForm.Logit("Socket connection is not available.");
                        hasLoggedSocketUnavailable = true;
                    }
                    return (null, null);
                }

                // Both directions are needed for the request and the header-plus-payload reply.
                if (SocketStream == null || SocketStream.CanWrite == false || SocketStream.CanRead == false)
                {
                    mainForm.Logit("Socket stream is not writable or readable.");
                    return (null, null);
                }

                // Held from sending the request to the last payload byte, so the whole reply is
                // read as one exchange.
                await streamSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // timeout is passed straight through, with no default; it bounds the request,
                    // the header and the payload together.
                    using var cts = new CancellationTokenSource(timeout);

                    // 1) Send GET RAW request with explicit LF
                    var reqBytes = Encoding.ASCII.GetBytes(getRawCommand);
                    // The command is sent exactly as given, in ASCII, so the caller's string must
                    // carry its own line ending.
                    await SocketStream.WriteAsync(reqBytes, cts.Token);
                    await SocketStream.FlushAsync(cts.Token);

                    // 2) Read header line up to LF in bulk; bytes after the LF start the payload
                    using var headerMs = new MemoryStream(128);
                    // Each read overwrites readBuf from index 0, so only the most recent read's
                    // bytes after the LF are left as the start of the payload.
                    var readBuf = new byte[4096];
                    int payloadStart = 0;
                    int bufferedCount = 0;
                    int newlineIndex = -1;
                    while (!cts.IsCancellationRequested)
                    {
                        // A cancelled read throws here and is handled by the outer catch, which
                        // closes the connection.
                        int rd = await SocketStream.ReadAsync(readBuf.AsMemory(0, readBuf.Length), cts.Token);
                        if (rd == 0)
                        {
                            IsConnected = false;
                            return (null, null);
                        }
                        bufferedCount = rd;
                        // The LF is searched for only in this read's bytes. For example, if a
                        // 100-byte read has the LF at index 60, the header gets those 60 bytes
                        // plus earlier reads, payloadStart is 61, and 39 payload bytes are already
                        // in readBuf.
                        newlineIndex = Array.IndexOf(readBuf, (byte)'\n', 0, bufferedCount);
                        if (newlineIndex >= 0)
                        {
                            if (newlineIndex > 0) headerMs.Write(readBuf, 0, newlineIndex);
                            payloadStart = newlineIndex + 1;
                            break;
                        }
                        // No LF yet, so the whole read belongs to the header.
                        headerMs.Write(readBuf, 0, bufferedCount);
                    }

                    // Only possible if the token was cancelled between reads without an exception
                    // being thrown.
                    if (newlineIndex < 0)
                        return (null, null);

                    // Only a trailing CR is removed; any leading spaces vanish in the split below.
                    var headerTrimmed = Encoding.ASCII.GetString(headerMs.ToArray()).TrimEnd('\r');

                    // 3) Parse header
                    var tokens = headerTrimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // With fewer than 7 tokens there is no status field to check, so the header is
                    // returned without a payload.
                    if (tokens.Length < 7)
                    {
                        mainForm.Logit($"Header parse warning: token count < 7: '{headerTrimmed}'");
                        return (headerTrimmed, null);
                    }

                    // tokens[6] is the status flag; only F carries binary data.
                    var statusTok = tokens[6].ToUpperInvariant();
                    // A status of FL, FR or FG in the seventh token means no payload follows.
                    if (statusTok == "FL") { mainForm.Logit("Header indicates FL (too old): no binary data."); return (headerTrimmed, null); }
                    if (statusTok == "FR") { mainForm.Logit("Header indicates FR (too young): no binary data."); return (headerTrimmed, null); }
                    if (statusTok == "FG") { mainForm.Logit("Header indicates FG (gap): no binary data."); return (headerTrimmed, null); }

                    // Some servers may place the status flag elsewhere; be tolerant and use the first status token found
                    if (statusTok != "F")
                    {
                        var foundF = tokens.FirstOrDefault(x => string.Equals(x, "F", StringComparison.OrdinalIgnoreCase) ||
                                                                string.Equals(x, "FL", StringComparison.OrdinalIgnoreCase) ||
                                                                string.Equals(x, "FR", StringComparison.OrdinalIgnoreCase) ||
                                                                string.Equals(x, "FG", StringComparison.OrdinalIgnoreCase));
                        if (foundF == null)
                        {
                            mainForm.Logit($"Header parse error: status token not found in '{headerTrimmed}'");
                            return (headerTrimmed, null);
                        }
                        statusTok = foundF.ToUpperInvariant();
                        if (statusTok != "F")
                        {
                            mainForm.Logit($"Status is {statusTok}: no binary payload.");
                            return (headerTrimmed, null);
                        }
                    }

                    // The payload size is the last header token, parsed with the invariant
                    // culture. For example, "4096" gives 4096 bytes, while "0" or non-numeric text
                    // returns the header without a payload.
                    if (!int.TryParse(tokens[tokens.Length - 1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int payloadLength) || payloadLength <= 0)
                    {
                        mainForm.Logit($"Header parse error: invalid payload byte count '{tokens[tokens.Length - 1]}' in '{headerTrimmed}'");
                        return (headerTrimmed, null);
                    }

                    // 4) Collect payload using bulk read
                    // Some servers send header + payload together; take the bytes already read
                    // after the header first, then continue reading from the stream to fulfil payloadLength.
                    using var payloadMs = new MemoryStream();
                    int payloadRead = 0;

                    // For example, with 100 bytes buffered and payloadStart 61, leftover is 39. If
                    // payloadLength were 20, only 20 would be taken and the other 19 dropped along
                    // with readBuf.
                    int leftover = bufferedCount - payloadStart;
                    if (leftover > 0)
                    {
                        int take = Math.Min(payloadLength, leftover);
                        payloadMs.Write(readBuf, payloadStart, take);
                        payloadRead += take;
                    }

                    // Payload is fixed-length (known from the last header token), so we read exactly
                    // payloadLength bytes in chunks, growing the buffer only as data actually arrives.
                    var payloadChunk = new byte[65536];
                    // Each read asks for no more than the bytes still owed, so nothing past the
                    // payload is taken from the stream. For example, 150,000 owed after 39
                    // leftover means reads of up to 65,536 until the rest is filled.
                    while (payloadRead < payloadLength && !cts.IsCancellationRequested)
                    {
                        var toRead = Math.Min(payloadChunk.Length, payloadLength - payloadRead);
                        // A cancelled read throws and is handled by the outer catch.
                        int rd = await SocketStream.ReadAsync(payloadChunk, 0, toRead, cts.Token);
                        // The socket closed mid-payload; the header is returned with a null
                        // payload and IsConnected is cleared.
                        if (rd == 0)
                        {
                            IsConnected = false;
                            mainForm.Logit($"Socket closed while reading binary payload ({payloadRead}/{payloadLength} bytes).");
                            return (headerTrimmed, null);
                        }
                        payloadMs.Write(payloadChunk, 0, rd);
                        payloadRead += rd;
                    }

                    // Only reachable if the loop ended on the cancellation flag before all bytes
                    // arrived.
                    if (payloadRead != payloadLength)
                    {
                        mainForm.Logit($"Warning: payload read incomplete ({payloadRead}/{payloadLength} bytes).");
                        return (headerTrimmed, null);
                    }

                    return (headerTrimmed, payloadMs.ToArray());
                }
                finally
                {
                    streamSemaphore.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // A timeout at any step closes the client so the next request starts on a fresh
                // connection.
                IsConnected = false;
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit("Wave raw request timed out, connection reset.");
                return (null, null);
            }
            catch (Exception ex)
            {
                IsConnected = false;
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit("Wave raw request error: " + ex.Message);
                return (null, null);
            }
        }

        /// <summary>
        /// Reads bytes from socket. Automatically uses readAhead buffer if present.
        /// Ensures connection is valid before attempting read.
        /// </summary>
        public async Task<byte[]> ReadBytes(int Length, int timeout, CancellationToken cancellationToken)
        {
            // Returns exactly Length bytes, a shorter array if the peer closes mid-read, or null
            // on unavailability, timeout or error.
            try
            {
                // Ensure connection is valid; will attempt reconnect if needed.
                // ConfigureAwait(false): called from the poll loop and export helpers --
                // no UI work follows, so release context to avoid SynchronizationContext hops.
                if (!CheckConnectionStatus() && !await EnsureConnectedAsync().ConfigureAwait(false))
                {
                    if (!hasLoggedSocketUnavailable)
                    {
                        mainForm.Logit("Cannot read bytes: Socket connection is not available.");
                        hasLoggedSocketUnavailable = true;
                    }
                    return null;
                }

                // Checked before the semaphore, together with the length check below.
                if (SocketStream == null || SocketStream.CanRead == false)
                {
                    mainForm.Logit("Cannot read bytes: Socket stream is not readable.");
                    return null;
                }

                // Rejected before any lock is taken.
                if (Length <= 0)
                {
                    mainForm.Logit($"Invalid read length: {Length}");
                    return null;
                }

                // Acquire stream lock for the entire read
                await streamSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Filled in place and returned as-is only when every byte has arrived.
                    byte[] ReadBuffer = new byte[Length];
                    int bytesRead = 0;

                    // Create timeout cancellation token (configurable timeout for complete read)
                    using var timeoutCts = new CancellationTokenSource(timeout);
                    // Either the timeout or the caller's token ends the read. Both cases close the
                    // connection and are logged as a timeout.
                    using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);

                    // First, check if readAhead has data to serve (under lock)
                    lock (readAheadLock)
                    {
                        // Read-ahead bytes are served before the socket. For example, with a
                        // 10-byte ReadAhead at offset 4 and Length 20, six bytes are copied, the
                        // offset reaches 10 and the buffer is cleared, and the other 14 come from
                        // the socket.
                        if (ReadAhead != null)
                        {
                            int unconsumedInReadAhead = ReadAhead.Length - ReadAheadOffset;
                            if (unconsumedInReadAhead > 0)
                            {
                                int takeFromReadAhead = Math.Min(Length - bytesRead, unconsumedInReadAhead);
                                Buffer.BlockCopy(ReadAhead, ReadAheadOffset, ReadBuffer, bytesRead, takeFromReadAhead);
                                ReadAheadOffset += takeFromReadAhead;
                                bytesRead += takeFromReadAhead;

                                // Clear readAhead if fully consumed
                                if (ReadAheadOffset >= ReadAhead.Length)
                                {
                                    ReadAhead = null;
                                    ReadAheadOffset = 0;
                                }
                            }
                        }
                    }

                    // Read remaining data from socket
                    while (bytesRead < Length)
                    {
                        // Each read asks for the bytes still missing, so nothing past Length is
                        // consumed from the stream.
                        int remaining = Length - bytesRead;
                        int bytesReadNow = 0;

                        try
                        {
                            // Reads land at offset bytesRead, so successive partial reads build up
                            // the result in place.
                            bytesReadNow = await SocketStream.ReadAsync(ReadBuffer, bytesRead, remaining, combinedCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // Timeout or cancellation occurred
                            IsConnected = false;
                            // Cancellation by the caller also closes the connection, not only the
                            // timeout.
                            try { SocketClient?.Close(); } catch { }
                            mainForm.Logit($"Read operation timed out after {timeout}ms, connection reset.");
                            return null;
                        }

                        // Zero means the peer closed. Callers must check the returned length,
                        // because a partial array is returned instead of null when some bytes
                        // arrived.
                        if (bytesReadNow == 0)
                        {
                            IsConnected = false;
                            mainForm.Logit($"Socket closed while reading. Read {bytesRead}/{Length} bytes before closure.");
                            if (bytesRead > 0)
                            {
                                byte[] PartialData = new byte[bytesRead];
                                Buffer.BlockCopy(ReadBuffer, 0, PartialData, 0, bytesRead);
                                mainForm.Logit($"Returning partial data: {bytesRead} bytes");
                                return PartialData;
                            }
                            return null;
                        }

                        bytesRead += bytesReadNow;
                    }

                    // Reached only when bytesRead equals Length.
                    return ReadBuffer;
                }
                finally
                {
                    streamSemaphore.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Catches cancellation thrown outside the read loop; the connection is closed the
                // same way.
                IsConnected = false;
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit($"Read operation timed out after {timeout}ms, connection reset.");
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure also closes the connection so the next call reconnects.
                IsConnected = false;
                try { SocketClient?.Close(); } catch { }
                mainForm.Logit("Error while reading bytes: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Requests a specific station's wave data and parses the returned TRACE2 binary payload into a Trace2Pack.
        /// </summary>
        /// <param name="SCNL">Station's SCNL</param>
        /// <param name="requester">Data Requester</param>
        /// <param name="waveServer_V">WaveServer V adapter</param>
        /// <param name="ApplicationSettings">Application's settings</param>
        /// <returns>Trace2Pack parsed from the received binary payload</returns>
        public async Task<EarthwormTrace.Trace2Pack> GetWaveData(EarthwormSCNL SCNL, WaveServerRequest requester,
            WaveServer_V.WaveServer_V waveServer_V, SettingForm ApplicationSettings)
        {
            // Every failure returns null; exceptions are logged and not rethrown.
            try
            {
                if (requester == null)
                {
                    mainForm.Logit("Error: WaveServerRequest is null.");
                    return null;
                }

                if (SCNL == null)
                {
                    mainForm.Logit("Error: EarthwormSCNL is null.");
                    return null;
                }

                // A value of 0 counts as unset. Both times are Unix seconds, as the conversions
                // below treat them.
                if (requester.StartTime == 0 || requester.EndTime == 0)
                {
                    mainForm.Logit("Error: StartTime or EndTime is not set.");
                    return null;
                }

                if (waveServer_V == null)
                {
                    mainForm.Logit("Error: WaveServer_V is null.");
                    return null;
                }

                // Use SeedLink path when the active profile is SEEDLink Server
                if (string.Equals(ApplicationSettings.ActiveProfile?.SourceType, "SEEDLink Server", StringComparison.OrdinalIgnoreCase))
                {
                    // Prefer buffered waveform data from latest live SeedLink tick
                    var stationBuffer = mainForm.WaveformPlotForm?.GetStationBuffer(SCNL);
                    // A SEEDLink profile never reaches the WaveServer path below. Buffered live
                    // data is used when it covers the requested range, and the ApplicationSettings
                    // parameter decides the path rather than this instance's field.
                    if (stationBuffer != null && stationBuffer.HasDataInRange(requester.StartTime, requester.EndTime))
                    {
                        return stationBuffer.ExtractTrace2Pack(requester.StartTime, requester.EndTime);
                    }

                    // Buffer miss -- fall back to on-demand historical query
                    try
                    {
                        // The casts drop fractions of a second, so 100.75 becomes 100 for the
                        // historical query. The untruncated times still go to CombineToTrace2Pack.
                        DateTime reqStart = DateTimeOffset.FromUnixTimeSeconds((long)requester.StartTime).UtcDateTime;
                        DateTime reqEnd = DateTimeOffset.FromUnixTimeSeconds((long)requester.EndTime).UtcDateTime;
                        var slHost = ApplicationSettings.settingParameters.DataSource.IPAddress;
                        int slPort = ApplicationSettings.settingParameters.DataSource.Port;
                        int slTimeout = ApplicationSettings.settingParameters.DataSource.TCPTimeout;
                        // Makes its own connection through SeedLinkClient, outside this instance's
                        // socket and semaphore. The caller cannot cancel it; slTimeout is the only
                        // limit passed in.
                        var records = await SeedLinkClient.FetchTimeWindowAsync(
                            slHost, slPort, SCNL, reqStart, reqEnd, slTimeout, CancellationToken.None);
                        if (records != null && records.Count > 0)
                        {
                            // The requested window is handed on so the combined records can be
                            // fitted to it.
                            return MiniSeedRecord.CombineToTrace2Pack(records, SCNL, requester.StartTime, requester.EndTime);
                        }
                    }
                    catch (Exception ex)
                    {
                        mainForm.Logit($"Error fetching historical wave data from SEEDLink for {SCNL.StationName}: {ex.Message}");
                    }
                    // A buffer miss with no historical records, or a failed fetch, gives null with
                    // no WaveServer fallback.
                    return null;
                }

                // ── WaveServer V path ──
                mainForm.Logit($"Wave server: Requesting wave data for {SCNL.StationName} from {DateTimeOffset.FromUnixTimeSeconds((long)requester.StartTime):yyyy-MM-dd HH:mm:ss.fff} to {DateTimeOffset.FromUnixTimeSeconds((long)requester.EndTime):yyyy-MM-dd HH:mm:ss.fff}.");

                // 1. Construct the GETRAW request for the specified wave data segment
                string GETRAW_Request_Package = waveServer_V.GenerateGETRAW(SCNL, requester.StartTime, requester.EndTime);

                // 2. Atomically request header + payload from the server
                var (headerLine, rawResponse) = await RequestWaveRawAtomicAsync(GETRAW_Request_Package, ApplicationSettings.settingParameters.DataSource.TCPTimeout);

                // Covers every outcome of the raw request without data: no header, a status other
                // than F, a bad size, a short payload or a timeout.
                if (string.IsNullOrEmpty(headerLine) || rawResponse == null || rawResponse.Length == 0)
                {
                    // No wave data returned
                    return null;
                }

                // 3. Parse the response and returned a Trace2Pack object
                EarthwormTrace.Trace2Pack Data = Trace2Parser.ParsePayload(rawResponse, msg => mainForm.Logit(msg));
                // A null from the parser means the payload held no TRACE2 message.
                if (Data == null)
                {
                    mainForm.Logit("TRACE2 parse error: no messages found in payload.");
                    return null;
                }

                // Diagnostic extra logging to verify parameters for display panel
                string station = new string(Encoding.ASCII.GetString(Data.header.sta).TrimEnd('\0').Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray());
                // Header times are seconds; multiplying by 1000 and casting keeps whole
                // milliseconds and truncates the rest.
                string rawStartTime = DateTimeOffset.FromUnixTimeMilliseconds((long)(Data.header.starttime * 1000)).ToString("yyyy-MM-dd HH:mm:ss.fff");
                string rawEndTime = DateTimeOffset.FromUnixTimeMilliseconds((long)(Data.header.endtime * 1000)).ToString("yyyy-MM-dd HH:mm:ss.fff");
                string startTime = new string(rawStartTime.Where(ch => ch != '\r' && ch != '\n').ToArray());
                string endTime = new string(rawEndTime.Where(ch => ch != '\r' && ch != '\n').ToArray());
                // Control characters are removed so the datatype prints cleanly in the log line.
                string type = new string(Trace2Parser.DatatypeString(Data.header).TrimEnd('\0').Where(ch => !char.IsControl(ch)).ToArray());

                // Extra diagnostic: compute durations and expected sample counts
                double sampRate = Data.header.samprate;
                // Clamped at zero so an end time before the start time cannot give a negative
                // expected count.
                double duration = Math.Max(0, Data.header.endtime - Data.header.starttime);
                int payloadSampleCount = Data.data?.Length ?? 0;
                // For example, samprate 100 and duration 10.00 give 1000 expected samples and a
                // tolerance of max(5, 10) = 10. With 1001 samples the delta is 1 and nothing is
                // logged; with 985 the delta is 15 and a warning is logged.
                int expectedSamples = (int)Math.Round(sampRate * duration);
                int smallDelta = Math.Abs(payloadSampleCount - expectedSamples);
                int smallTol = Math.Max(5, (int)(0.01 * Math.Max(1, expectedSamples)));

                mainForm.Logit($"Wave server: Parsed aggregated TRACE2 payload, total {payloadSampleCount} samples of type {type} for {station}, start {startTime} end {endTime}");
                // The warning fires when the difference is at or above the tolerance. It only
                // logs; the data is returned either way.
                if (smallDelta >= smallTol)
                {
                    mainForm.Logit($"Wave server: Warning - aggregated samples ({payloadSampleCount}) differ from expected ({expectedSamples}) beyond tolerance (Δ={smallDelta} > {smallTol}). This can occur due to buffer alignment or inclusive end-times.");
                }

                return Data;
            }
            catch (Exception ex)
            {
                // Exceptions from the parser or the SEEDLink buffer end up here and give null.
                mainForm.Logit("Error during wave data retrieval: " + ex.Message);
                return null;
            }
        }

        // Helper
        private void UpdateStatusBarDisconnected()
        {
            // Writes to the status bar directly, so a caller off the UI thread would have to
            // marshal through BeginInvoke as DisconnectDataSource does.
            if (!mainForm.IsDisposed && mainForm.StatusBar?.Items?.Count > 1)
                mainForm.StatusBar.Items[1].Text = "Disconnected";
        }
    }
}
