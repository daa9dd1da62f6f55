/*
 * Decodes Earthworm TRACE2 messages: each is a 64-byte header followed by nsamp integer samples of
 * 2 or 4 bytes, and a payload may hold several of them back to back. TryParseHeader reads one
 * header in a given byte order. ParsePackets and ParsePayload parse each header twice, first to
 * read the datatype and then in the byte order it selects. They reach the next message by adding
 * the header size and the sample bytes. ParsePackets keeps each message separate, while
 * ParsePayload joins all samples into one trace and checks that the sample rates agree.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace BelriFen.Model
{
    public static class Trace2Parser
    {
        /// <summary>
        /// Parse header TRACE2_HEADER dari buffer (endianness diset oleh caller).
        /// Layout harus 64 byte persis (Pack=1) – field tanpa NULL terminator (7 chars asli).
        /// Optimasi: Menggunakan BinaryPrimitives.Read untuk pembacaan langsung dari ReadOnlySpan.
        /// </summary>
        public static bool TryParseHeader(ReadOnlySpan<byte> src, out EarthwormTrace.TRACE2_HEADER header, out int bytesConsumed, bool littleEndian = true)
        {
            // Outputs are reset first, so a false return leaves a default header and a
            // bytesConsumed of 0.
            header = default;
            bytesConsumed = 0;
            // Longer input is accepted; only the first 64 bytes are read.
            if (src.Length < EarthwormTrace.EW_TRACE2HEAD_SIZE) return false;

            // Each call creates fresh arrays sized to the fixed field widths, so the header shares
            // no storage with src.
            var h = new EarthwormTrace.TRACE2_HEADER
            {
                sta = new byte[EarthwormTrace.TRACE2_STA_LEN],
                net = new byte[EarthwormTrace.TRACE2_NET_LEN],
                chan = new byte[EarthwormTrace.TRACE2_CHAN_LEN],
                loc = new byte[EarthwormTrace.TRACE2_LOC_LEN],
                version = new byte[2],
                datatype = new byte[3],
                quality = new byte[2],
                pad = new byte[2]
            };

            int offset = 0;

            // Read numeric fields directly using BinaryPrimitives for performance
            if (littleEndian)
            {
                // Byte offsets: pinno 0, nsamp 4, starttime 8, endtime 16, samprate 24, sta 32,
                // net 39, chan 48, loc 52, version 55, datatype 57, quality 60, pad 62, ending at
                // 64.
                h.pinno = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(offset, 4)); offset += 4;
                h.nsamp = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(offset, 4)); offset += 4;
                // Each double is read as a 64-bit integer in the chosen byte order, then
                // reinterpreted bit for bit.
                long startTimeBits = BinaryPrimitives.ReadInt64LittleEndian(src.Slice(offset, 8));
                h.starttime = BitConverter.Int64BitsToDouble(startTimeBits); offset += 8;
                long endTimeBits = BinaryPrimitives.ReadInt64LittleEndian(src.Slice(offset, 8));
                h.endtime = BitConverter.Int64BitsToDouble(endTimeBits); offset += 8;
                long sampRateBits = BinaryPrimitives.ReadInt64LittleEndian(src.Slice(offset, 8));
                h.samprate = BitConverter.Int64BitsToDouble(sampRateBits);
                offset += 8;
            }
            else
            {
                h.pinno = BinaryPrimitives.ReadInt32BigEndian(src.Slice(offset, 4)); offset += 4;
                h.nsamp = BinaryPrimitives.ReadInt32BigEndian(src.Slice(offset, 4)); offset += 4;
                long startTimeBits = BinaryPrimitives.ReadInt64BigEndian(src.Slice(offset, 8));
                h.starttime = BitConverter.Int64BitsToDouble(startTimeBits); offset += 8;
                long endTimeBits = BinaryPrimitives.ReadInt64BigEndian(src.Slice(offset, 8));
                h.endtime = BitConverter.Int64BitsToDouble(endTimeBits); offset += 8;
                long sampRateBits = BinaryPrimitives.ReadInt64BigEndian(src.Slice(offset, 8));
                h.samprate = BitConverter.Int64BitsToDouble(sampRateBits);
                offset += 8;
            }

            // The text fields are single bytes, so they are copied the same way in either byte
            // order.
            src.Slice(offset, EarthwormTrace.TRACE2_STA_LEN).CopyTo(h.sta); offset += EarthwormTrace.TRACE2_STA_LEN;
            src.Slice(offset, EarthwormTrace.TRACE2_NET_LEN).CopyTo(h.net); offset += EarthwormTrace.TRACE2_NET_LEN;
            src.Slice(offset, EarthwormTrace.TRACE2_CHAN_LEN).CopyTo(h.chan); offset += EarthwormTrace.TRACE2_CHAN_LEN;
            src.Slice(offset, EarthwormTrace.TRACE2_LOC_LEN).CopyTo(h.loc); offset += EarthwormTrace.TRACE2_LOC_LEN;
            src.Slice(offset, 2).CopyTo(h.version); offset += 2;
            src.Slice(offset, 3).CopyTo(h.datatype); offset += 3;
            src.Slice(offset, 2).CopyTo(h.quality); offset += 2;
            src.Slice(offset, 2).CopyTo(h.pad); offset += 2;

            // On success this is always 64, the same as EW_TRACE2HEAD_SIZE.
            bytesConsumed = offset;
            header = h;
            return true;
        }

        public static string StaString(EarthwormTrace.TRACE2_HEADER h) => BytesToString(h.sta);
        public static string NetString(EarthwormTrace.TRACE2_HEADER h) => BytesToString(h.net);
        public static string ChanString(EarthwormTrace.TRACE2_HEADER h) => BytesToString(h.chan);
        public static string LocString(EarthwormTrace.TRACE2_HEADER h) => BytesToString(h.loc);
        public static string VersionString(EarthwormTrace.TRACE2_HEADER h) => BytesToString(h.version);
        public static string DatatypeString(EarthwormTrace.TRACE2_HEADER h) => BytesToString(h.datatype);

        private static string BytesToString(byte[] a)
        {
            // treat field pendek tanpa terminator, stop di 0 jika ada
            int nul = Array.IndexOf(a, (byte)0);
            // Uses the bytes up to the first zero, or the whole field when it has no zero. For
            // example, three letters followed by four zeros give a 3-character string. ASCII
            // decoding turns bytes above 127 into '?'.
            if (nul < 0) nul = a.Length;
            return Encoding.ASCII.GetString(a, 0, nul);
        }

        public static List<EarthwormTrace.Trace2Pack> ParsePackets(byte[] payload)
        {
            var packets = new List<EarthwormTrace.Trace2Pack>();
            int offset = 0;

            while (offset + EarthwormTrace.EW_TRACE2HEAD_SIZE <= payload.Length)
            {
                // Parse awal dengan little-endian sementara untuk memeriksa datatype
                if (!TryParseHeader(payload.AsSpan(offset), out var h0, out var hb0, littleEndian: true))
                    break;

                string dtype0 = DatatypeString(h0).TrimEnd('\0');
                // The datatype bytes read the same in either byte order, so the first pass only
                // locates them. A type starting with 'i' in either case selects little-endian and
                // any other type big-endian: "i4" parses little-endian, "s4" big-endian.
                bool little = dtype0.Length > 0 && char.ToLowerInvariant(dtype0[0]) == 'i';

                // Parse ulang header dengan endianness yang tepat
                if (!TryParseHeader(payload.AsSpan(offset), out var h, out var hb, littleEndian: little))
                    break;

                string dtype = DatatypeString(h).TrimEnd('\0');
                // The sample width comes from the last character: '4' means 4 bytes, '2' means 2,
                // and anything else gives 0.
                int sampSize = dtype.EndsWith("4") ? 4 : dtype.EndsWith("2") ? 2 : 0;
                // Parsing stops here rather than skipping, because these headers give no length to
                // step over. That message and everything after it are dropped, and only the
                // earlier packets are returned.
                if (sampSize == 0 || h.nsamp <= 0 || h.samprate <= 0) break;

                // Worked step: a message at offset 0 with nsamp 100 and type i4 has 400 data bytes
                // starting at 64, so the next header is read at 464. The product is computed as a
                // long so a large nsamp cannot overflow int.
                long dataBytes = (long)h.nsamp * sampSize;
                int dataOffset = offset + hb;
                long next = dataOffset + dataBytes;
                if (next > payload.Length) break; // Incomplete packet

                // next is at most payload.Length here, so it fits in an int.
                int advance = (int)next;

                // Parse data samples menggunakan BinaryPrimitives untuk kinerja maksimum
                var dataSpan = payload.AsSpan(dataOffset, advance - dataOffset);
                var data = new int[h.nsamp];

                if (sampSize == 4)
                {
                    for (int i = 0; i < h.nsamp; i++)
                    {
                        data[i] = little ? BinaryPrimitives.ReadInt32LittleEndian(dataSpan.Slice(i * 4, 4))
                                         : BinaryPrimitives.ReadInt32BigEndian(dataSpan.Slice(i * 4, 4));
                    }
                }
                else
                {
                    for (int i = 0; i < h.nsamp; i++)
                    {
                        // Two-byte samples are widened to int with their sign kept, so a stored -1
                        // stays -1.
                        data[i] = little ? BinaryPrimitives.ReadInt16LittleEndian(dataSpan.Slice(i * 2, 2))
                                         : BinaryPrimitives.ReadInt16BigEndian(dataSpan.Slice(i * 2, 2));
                    }
                }

                packets.Add(new EarthwormTrace.Trace2Pack { header = h, data = data });
                offset = advance;
            }

            return packets;
        }

        /// <summary>
        /// Returns the first message's header with the last message's endtime. The header's nsamp
        /// still holds only the first message's count, so data.Length gives the real total. Unlike
        /// ParsePackets, it accepts an nsamp of 0 and does not require a positive sample rate. It
        /// returns null, reporting to the optional logger, when no message parses or the sample
        /// rates disagree.
        /// </summary>
        public static EarthwormTrace.Trace2Pack ParsePayload(byte[] payload, Action<string> logger = null)
        {
            int offset = 0;
            int parsedMessages = 0;
            int totalSamples = 0;
            EarthwormTrace.TRACE2_HEADER? firstHeader = null;
            EarthwormTrace.TRACE2_HEADER? lastHeader = null;
            
            // Optimasi: Pre-allocate List untuk mencegah reka-ulang memori dan overhead boxing
            var allSamples = new List<int>(payload.Length / 4);

            // Track Sample Rate message pertama
            double? expectedSampleRate = null;

            while (offset + EarthwormTrace.EW_TRACE2HEAD_SIZE <= payload.Length)
            {
                // Parse awal dengan little-endian sementara untuk memeriksa datatype
                // karena datatype yang akan menentukan endianness payload
                if (!TryParseHeader(payload.AsSpan(offset), out var h0, out var hb0, littleEndian: true))
                    break;

                string dtype0 = DatatypeString(h0).TrimEnd('\0');
                bool little = dtype0.Length > 0 && char.ToLowerInvariant(dtype0[0]) == 'i';

                // Parse ulang header dengan endianness yang tepat
                if (!TryParseHeader(payload.AsSpan(offset), out var h, out var hb, littleEndian: little))
                    break;

                string dtype = DatatypeString(h).TrimEnd('\0');
                int sampSize = dtype.EndsWith("4") ? 4 : dtype.EndsWith("2") ? 2 : 0;
                if (sampSize == 0) break;

                // hb sudah berisi panjang header sebenarnya (64 byte, termasuk quality[2] dan pad[2])
                // Computed in long, as in ParsePackets, so a negative or very large nsamp ends the
                // loop here.
                long dataBytes = (long)h.nsamp * sampSize;
                int dataOffset = offset + hb;
                long next = dataOffset + dataBytes;
                // An nsamp of 0 passes this check; that message adds no samples but still counts
                // as parsed.
                if (h.nsamp < 0 || next > payload.Length) break;

                // Parse data samples menggunakan ReadOnlySpan yang aman dan cepat
                var dataSpan = payload.AsSpan(dataOffset, (int)dataBytes);

                if (sampSize == 4)
                {
                    for (int i = 0; i < h.nsamp; i++)
                    {
                        int val = little ? BinaryPrimitives.ReadInt32LittleEndian(dataSpan.Slice(i * 4, 4))
                                         : BinaryPrimitives.ReadInt32BigEndian(dataSpan.Slice(i * 4, 4));
                        allSamples.Add(val);
                    }
                }
                else // i2
                {
                    for (int i = 0; i < h.nsamp; i++)
                    {
                        short val = little ? BinaryPrimitives.ReadInt16LittleEndian(dataSpan.Slice(i * 2, 2))
                                           : BinaryPrimitives.ReadInt16BigEndian(dataSpan.Slice(i * 2, 2));
                        allSamples.Add(val); // Span memastikan penanganan tanda bit tepat tanpa unsafe pointer
                    }
                }

                // Cek sample rate konsistensi dengan toleransi ±0.5 Hz
                if (!expectedSampleRate.HasValue)
                {
                    expectedSampleRate = h.samprate; // Simpan sample rate message pertama
                }
                else
                {
                    // Validasi konsistensi sample rate dengan toleransi ±0.5 Hz
                    double tolerance = 0.5;
                    // For example, with a first message at 100 Hz, a later 100.4 Hz passes, while
                    // 100.6 Hz aborts and discards every sample collected so far.
                    if (Math.Abs(h.samprate - expectedSampleRate.Value) > tolerance)
                    {
                        // Log error tapi jangan throw exception agar aplikasi tetap berjalan
                        logger?.Invoke($"TRACE2 parse error: inconsistent sample rate across messages. First {expectedSampleRate.Value:0.###} Hz, now {h.samprate:0.###} Hz at offset {offset}. Aborting.");
                        return null;
                    }
                }

                // Simpan header message pertama dan terakhir
                if (!firstHeader.HasValue)
                {
                    firstHeader = h;
                }
                lastHeader = h;

                // Update statistik
                totalSamples += h.nsamp;
                parsedMessages++;

                // Advance ke message berikutnya
                offset = (int)next;
            }

            // Cek apakah ada message yang berhasil di-parse
            if (parsedMessages == 0)
            {
                logger?.Invoke("TRACE2 parse error: no messages found in payload.");
                return null;
            }

            // Return header dari message pertama dengan endtime dari message terakhir
            var resultHeader = firstHeader.Value;
            // Samples are joined in payload order without checking for gaps or overlaps, and the
            // time span runs from the first starttime to the last endtime.
            resultHeader.endtime = lastHeader.Value.endtime;
            return new EarthwormTrace.Trace2Pack
            {
                header = resultHeader,
                data = allSamples.ToArray()
            };
        }
    }
}
