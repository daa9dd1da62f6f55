/*
 * Talks to a wave server over one TCP connection: ASCII commands go out, and replies come back as
 * newline-terminated text lines or as fixed-length binary payloads. Both read paths share one 64
 * KB receive buffer whose unread window is _bufferStart/_bufferLength. Bytes that arrive after a
 * line stay queued there and are handed out first by the next line or payload read. ConnectAsync
 * must succeed before anything is sent or read. It and Disconnect reset the buffer window under a
 * semaphore, while the send and read methods take no lock. RequestMenuScnlTimesAsync uses these to
 * send a MENUSCNL request and parse start and end times from the reply.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelriFen.Model
{
    /// <summary>
    /// Owns one socket and its stream at a time; a new ConnectAsync call first closes whatever
    /// connection was open.
    /// </summary>
    public sealed class WaveServerRealtimeClient : IDisposable
    {
        private TcpClient? _tcpClient;
        private NetworkStream? _stream;
        /// <summary>
        /// Holds bytes received from the socket but not yet returned to a caller.
        /// </summary>
        private readonly byte[] _readBuffer = new byte[65536];
        /// <summary>
        /// Unread bytes occupy _readBuffer[_bufferStart .. _bufferStart + _bufferLength); a length
        /// of 0 means nothing is queued.
        /// </summary>
        private int _bufferStart;
        private int _bufferLength;
        /// <summary>
        /// Limits ConnectAsync and Disconnect to one caller at a time so they cannot interleave on
        /// the client, stream and buffer fields.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        /// <summary>
        /// Requires the client, its Connected flag, the stream and a zero-wait socket poll to
        /// agree, because Connected alone can stay true after the peer has gone.
        /// </summary>
        public bool IsConnected => _tcpClient != null && _tcpClient.Connected && _stream != null && CheckSocketHealth();

        private bool CheckSocketHealth()
        {
            try
            {
                var socket = _tcpClient?.Client;
                if (socket == null) return false;
                // A socket that polls readable yet has zero bytes available has seen the peer
                // close the connection.
                if (socket.Poll(0, SelectMode.SelectRead) && (socket.Available == 0)) return false;
                if (socket.Poll(0, SelectMode.SelectError)) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the socket connects within timeoutMs. Every failure, including
        /// the TimeoutException raised below, is caught by the outer catch, which tears the
        /// connection down and returns false. Cancelling the token while waiting for the semaphore
        /// throws before the try, so the semaphore is not released for a wait that never acquired
        /// it.
        /// </summary>
        public async Task<bool> ConnectAsync(string host, int port, int timeoutMs, CancellationToken token)
        {
            await _semaphore.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Drops any previous connection and queued bytes so replies from an old socket
                // cannot mix with the new one.
                DisconnectInternal();

                _tcpClient = new TcpClient
                {
                    NoDelay = true,
                    ReceiveBufferSize = 524288, // 512 KB receive buffer
                    SendBufferSize = 65536,     // 64 KB send buffer
                    ReceiveTimeout = timeoutMs,
                    SendTimeout = timeoutMs
                };
                try
                {
                    // Keep-alive is optional; a platform that rejects the option still gets a
                    // connection.
                    _tcpClient.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.KeepAlive,
                        true);
                }
                catch { }

                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The linked token fires on either the caller's cancellation or the connect
                    // deadline, whichever comes first.
                    cts.CancelAfter(timeoutMs);
                    try
                    {
                        await _tcpClient.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        throw new TimeoutException($"Connection to wave server at {host}:{port} timed out after {timeoutMs}ms.");
                    }

                    if (_tcpClient.Connected)
                    {
                        _stream = _tcpClient.GetStream();
                        _stream.ReadTimeout = timeoutMs;
                        _stream.WriteTimeout = timeoutMs;
                        // A fresh connection starts with an empty receive window.
                        _bufferStart = 0;
                        _bufferLength = 0;
                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                DisconnectInternal();
                return false;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Blocks the calling thread until any running ConnectAsync has released the semaphore.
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
        /// Each resource is closed in its own try, so a failure disposing the stream still lets the
        /// client close. It is called under the semaphore by ConnectAsync and Disconnect.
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

            _bufferStart = 0;
            _bufferLength = 0;
        }

        /// <summary>
        /// Sends the text as-is, so the caller must include any line terminator, as
        /// RequestMenuScnlTimesAsync does with "\n". Encoding.ASCII turns non-ASCII characters into
        /// '?'.
        /// </summary>
        public async Task SendAsciiCommandAsync(string command, CancellationToken token)
        {
            if (_stream == null || !IsConnected)
                throw new InvalidOperationException("Not connected to wave server.");

            byte[] data = Encoding.ASCII.GetBytes(command);
            await _stream.WriteAsync(data, token).ConfigureAwait(false);
            await _stream.FlushAsync(token).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the next line without its "\n" and without one trailing "\r". Bytes after the
        /// newline stay in the buffer for the next read. For example, if "ACK\r\nDATA" is buffered,
        /// the method returns "ACK" and leaves 4 bytes queued with _bufferStart advanced by 5.
        /// timeoutMs limits each wait for network data rather than the whole line, because the
        /// deadline is re-armed before every socket read.
        /// </summary>
        public async Task<string?> ReadAsciiLineAsync(int timeoutMs, CancellationToken token)
        {
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            idleCts.CancelAfter(timeoutMs);

            using MemoryStream lineStream = new(128);

            while (!idleCts.Token.IsCancellationRequested)
            {
                // Check if there is a newline in the current buffer
                if (_bufferLength > 0)
                {
                    // Only the unread window is scanned; bytes before _bufferStart were already
                    // consumed.
                    int newlineOffset = -1;
                    for (int i = 0; i < _bufferLength; i++)
                    {
                        if (_readBuffer[_bufferStart + i] == (byte)'\n')
                        {
                            newlineOffset = i;
                            break;
                        }
                    }

                    if (newlineOffset >= 0)
                    {
                        if (newlineOffset > 0)
                        {
                            lineStream.Write(_readBuffer, _bufferStart, newlineOffset);
                        }
                        _bufferStart += newlineOffset + 1;
                        _bufferLength -= newlineOffset + 1;

                        // Trim trailing carriage return
                        byte[] lineBytes = lineStream.ToArray();
                        int len = lineBytes.Length;
                        if (len > 0 && lineBytes[len - 1] == (byte)'\r')
                        {
                            len--;
                        }
                        return Encoding.ASCII.GetString(lineBytes, 0, len);
                    }
                    else
                    {
                        // With no newline yet, the whole window becomes part of the line, and the
                        // buffer is emptied so the next socket read can fill it from index 0.
                        lineStream.Write(_readBuffer, _bufferStart, _bufferLength);
                        _bufferStart = 0;
                        _bufferLength = 0;
                    }
                }

                // Buffer empty or no newline found, fetch from stream
                _bufferStart = 0;
                // Re-arming here restarts the idle deadline for each network read, so a slow but
                // steady sender does not time out.
                idleCts.CancelAfter(timeoutMs);
                int read;
                try
                {
                    read = await _stream!.ReadAsync(_readBuffer.AsMemory(0, _readBuffer.Length), idleCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException($"Timed out ({timeoutMs}ms) while reading line from wave server.");
                }

                // A zero-byte read means the peer closed its side.
                if (read == 0)
                    throw new IOException("Remote wave server closed the connection.");

                _bufferLength = read;
            }

            // Reached when the linked token is already cancelled at the loop check, which also
            // covers caller cancellation noticed there.
            throw new TimeoutException("Timed out while reading line from wave server.");
        }

        /// <summary>
        /// Returns exactly count bytes. Queued bytes are used first, and the rest is read straight
        /// into the result, so no bytes beyond count are taken from the socket. onProgress receives
        /// (bytes so far, count). For example, with count 1000 and 300 bytes queued, it copies 300,
        /// reports (300, 1000), then reads the remaining 700 from the stream.
        /// </summary>
        public async Task<byte[]> ReadExactBytesAsync(int count, int timeoutMs, CancellationToken token, Action<int, int>? onProgress = null)
        {
            // Zero or negative counts return an empty array without touching the stream.
            if (count <= 0) return Array.Empty<byte>();

            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            idleCts.CancelAfter(timeoutMs);

            byte[] destination = new byte[count];
            int totalCopied = 0;

            // First, copy from any buffered data
            if (_bufferLength > 0)
            {
                // If more bytes are queued than requested, the surplus stays queued for later
                // reads.
                int copyLen = Math.Min(count, _bufferLength);
                Buffer.BlockCopy(_readBuffer, _bufferStart, destination, 0, copyLen);
                _bufferStart += copyLen;
                _bufferLength -= copyLen;
                totalCopied += copyLen;
                onProgress?.Invoke(totalCopied, count);
            }

            // Then read the rest from the stream directly into the destination
            while (totalCopied < count)
            {
                // Each read gets a fresh timeoutMs, so the limit is per stall and not for the
                // whole payload.
                idleCts.CancelAfter(timeoutMs);
                int bytesToRead = count - totalCopied;
                int read;
                try
                {
                    // Reads land at the current fill position of the result array and may return
                    // fewer bytes than asked, so the loop repeats until count is reached.
                    read = await _stream!.ReadAsync(destination.AsMemory(totalCopied, bytesToRead), idleCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException($"Timed out ({timeoutMs}ms) while reading binary payload from wave server ({totalCopied}/{count} bytes).");
                }

                // The error message reports how many of the expected bytes had arrived.
                if (read == 0)
                    throw new IOException($"Remote wave server closed connection while reading binary payload ({totalCopied}/{count} bytes).");

                totalCopied += read;
                onProgress?.Invoke(totalCopied, count);
            }

            return destination;
        }

        /// <summary>
        /// Returns the first reply line's start and end times, or null if none of up to five lines
        /// yields them. Timeouts and closed connections from line reads propagate to the caller.
        /// </summary>
        public async Task<(double StartTimeSeconds, double EndTimeSeconds)?> RequestMenuScnlTimesAsync(
            string commId,
            string station,
            string channel,
            string network,
            string location,
            int timeoutMs,
            CancellationToken token)
        {
            if (_stream == null || !IsConnected)
                throw new InvalidOperationException("Not connected to wave server.");

            // A blank location is sent as "--".
            string normalizedLoc = string.IsNullOrWhiteSpace(location) ? "--" : location;
            string command = $"MENUSCNL: {commId} {station} {channel} {network} {normalizedLoc}\n";
            await SendAsciiCommandAsync(command, token).ConfigureAwait(false);

            (double StartTimeSeconds, double EndTimeSeconds)? result = null;

            // At most five reply lines are examined before giving up with whatever result is held.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                string? line = await ReadAsciiLineAsync(timeoutMs, token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(line))
                {
                    if (result != null) break;
                    continue;
                }

                var splitLine = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A line holding only the request's id, compared case-insensitively, carries no
                // times, so the loop waits for the next line.
                if (splitLine.Length == 1 && splitLine[0].Equals(commId, StringComparison.OrdinalIgnoreCase))
                {
                    // Read ACK; wait for the data line
                    continue;
                }

                // Any line with an "FN" token, matched case-insensitively, yields no times and
                // clears the result.
                if (splitLine.Contains("FN", StringComparer.OrdinalIgnoreCase))
                {
                    result = null;
                    continue;
                }

                // When the first token is not an integer and the line has at least 8 tokens, every
                // field is treated as shifted right by one. For example, in "X 12 STA HHZ NET --
                // 100.5 200.25" the times are read from tokens 6 and 7 instead of 5 and 6.
                int offset = 0;
                if (!int.TryParse(splitLine[0], out _) && splitLine.Length >= 8)
                {
                    offset = 1;
                }

                int startTimeIdx = offset + 5;
                int endTimeIdx = offset + 6;

                // Times are parsed with the invariant culture, so a '.' decimal point works under
                // any locale.
                if (splitLine.Length > endTimeIdx &&
                    double.TryParse(splitLine[startTimeIdx], NumberStyles.Float, CultureInfo.InvariantCulture, out double start) &&
                    double.TryParse(splitLine[endTimeIdx], NumberStyles.Float, CultureInfo.InvariantCulture, out double end))
                {
                    result = (start, end);

                    // Consume the remaining "ENDOFLIST" or "*PARM*" line if available instantly in network buffer
                    if (_bufferLength > 0)
                    {
                        // Failures while draining the trailing line are ignored so that the parsed
                        // times are still returned.
                        try { await ReadAsciiLineAsync(500, token).ConfigureAwait(false); } catch { }
                    }
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Closes the connection without taking the semaphore, then disposes the semaphore itself.
        /// </summary>
        public void Dispose()
        {
            DisconnectInternal();
            _semaphore.Dispose();
        }
    }
}
