/*
 * Turns one raw MiniSEED record into a MiniSeedRecord. TryParse checks the length and the
 * indicator byte, infers the header byte order from the year field, reads the identifiers and
 * start time, derives the sample rate and walks the blockette chain looking for blockette 1000. It
 * then passes the payload to one of four decoders, chosen by the encoding code. Steim1Decoder and
 * Steim2Decoder share one loop: 64-byte frames, each led by a word of 2-bit codes, with each
 * decoded difference added to the previous sample. Errors come back through the false return and
 * errorMessage, and exceptions thrown while decoding are caught and turned into messages.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace BelriFen.Model;

/// <summary>
/// MiniSEED (Fixed Section Data Header v2) binary parser.
/// Parses the 48-byte fixed section header, scans for blockette 1000 (encoding and word order),
/// and decodes Steim-1, Steim-2, 16-bit and 32-bit integer payloads.
/// </summary>
public static class MiniSeedParser
{
    /// <summary>
    /// Reference point for StartTimeEpoch and EndTimeEpoch, which are seconds since this UTC
    /// instant.
    /// </summary>
    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Returns false with errorMessage set, and record left null, when the buffer is under 48
    /// bytes, the indicator is not D/R/Q/M, the start time cannot be built or the payload fails to
    /// decode. Otherwise it returns true and record holds the decoded samples. The span must start
    /// at the record's first byte, because every offset is counted from there.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> recordBytes, out MiniSeedRecord? record, out string? errorMessage)
    {
        record = null;
        errorMessage = null;

        // 48 bytes is the fixed header. Everything read before the blockette scan sits inside it,
        // so no later fixed-offset read can overrun.
        if (recordBytes.Length < 48)
        {
            errorMessage = $"Data buffer too short for MiniSEED record ({recordBytes.Length} bytes, minimum 48 bytes).";
            return false;
        }

        // Offset 6: Data record indicator character (D, R, Q or M)
        char indicator = (char)recordBytes[6];
        if (indicator != 'D' && indicator != 'R' && indicator != 'Q' && indicator != 'M')
        {
            errorMessage = $"Invalid MiniSEED data header indicator '{indicator}' (expected D, R, Q, or M).";
            return false;
        }

        // Determine byte order: a big-endian year outside 1950-2100 means the header is little-endian.
        ushort yearPre = BinaryPrimitives.ReadUInt16BigEndian(recordBytes.Slice(20, 2));
        // Example: year 2023 is 0x07E7. Stored little-endian as E7 07, a big-endian read gives
        // 0xE707 = 59143, which is out of range, so littleEndian becomes true. This flag controls
        // every later header read and the blockette scan.
        bool littleEndian = yearPre < 1950 || yearPre > 2100;

        // Fixed Section Header fields
        string station = Encoding.ASCII.GetString(recordBytes.Slice(8, 5)).Trim();
        string locationId = Encoding.ASCII.GetString(recordBytes.Slice(13, 2)).Trim();
        // An all-blank location code becomes "--" instead of an empty string.
        if (string.IsNullOrEmpty(locationId)) locationId = "--";
        string channel = Encoding.ASCII.GetString(recordBytes.Slice(15, 3)).Trim();
        string network = Encoding.ASCII.GetString(recordBytes.Slice(18, 2)).Trim();

        ushort year = ReadUInt16(recordBytes.Slice(20, 2), littleEndian);
        ushort julianDay = ReadUInt16(recordBytes.Slice(22, 2), littleEndian);
        byte hour = recordBytes[24];
        byte minute = recordBytes[25];
        byte second = recordBytes[26];
        ushort tenthMillisecs = ReadUInt16(recordBytes.Slice(28, 2), littleEndian);

        DateTime startTime;
        try
        {
            // Hour, minute and second are added rather than validated, so out-of-range values roll
            // over into the next unit. Only values that DateTime itself rejects, such as year 0 or
            // a day that lands before year 1, reach the catch.
            DateTime baseTime = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            baseTime = baseTime.AddDays(julianDay - 1);
            baseTime = baseTime.AddHours(hour);
            baseTime = baseTime.AddMinutes(minute);
            baseTime = baseTime.AddSeconds(second);
            // One tick is 100 ns, so 0.0001 s is 1000 ticks. Example: 5000 adds 0.5 s.
            startTime = baseTime.AddTicks(tenthMillisecs * 1000L);
        }
        catch (Exception ex)
        {
            errorMessage = $"Failed to parse BTIME ({year}-{julianDay} {hour}:{minute}:{second}.{tenthMillisecs}): {ex.Message}";
            return false;
        }

        ushort sampleCount = ReadUInt16(recordBytes.Slice(30, 2), littleEndian);
        short sampleRateFactor = ReadInt16(recordBytes.Slice(32, 2), littleEndian);
        short sampleRateMultiplier = ReadInt16(recordBytes.Slice(34, 2), littleEndian);

        // A zero factor or zero multiplier leaves the rate at 0, which later keeps endEpoch equal
        // to startEpoch.
        double sampleRate = 0.0;
        if (sampleRateFactor > 0 && sampleRateMultiplier > 0)
        {
            // Example: factor 100, multiplier 1 gives 100 Hz.
            sampleRate = (double)sampleRateFactor * sampleRateMultiplier;
        }
        else if (sampleRateFactor > 0 && sampleRateMultiplier < 0)
        {
            // A negative multiplier divides. Example: factor 1, multiplier -10 gives 0.1 Hz.
            sampleRate = -(double)sampleRateFactor / sampleRateMultiplier;
        }
        else if (sampleRateFactor < 0 && sampleRateMultiplier > 0)
        {
            // A negative factor means a period in seconds, scaled by the multiplier. Example:
            // factor -10, multiplier 1 gives 0.1 Hz.
            sampleRate = -(double)sampleRateMultiplier / sampleRateFactor;
        }
        else if (sampleRateFactor < 0 && sampleRateMultiplier < 0)
        {
            // Example: factor -10, multiplier -10 gives 1 / 100 = 0.01 Hz.
            sampleRate = 1.0 / ((double)sampleRateFactor * sampleRateMultiplier);
        }

        int timeCorrection = ReadInt32(recordBytes.Slice(40, 4), littleEndian);
        byte activityFlags = recordBytes[36];

        // Apply time correction (units of 0.0001 s) unless activity flag bit 1 marks it as already applied
        if (timeCorrection != 0 && ((activityFlags & 0x02) == 0))
        {
            // Uses the same 1000-ticks-per-0.0001-s conversion as the BTIME fraction. A negative
            // correction moves the start earlier.
            startTime = startTime.AddTicks(timeCorrection * 1000L);
        }

        ushort firstDataOffset = ReadUInt16(recordBytes.Slice(44, 2), littleEndian);
        ushort firstBlocketteOffset = ReadUInt16(recordBytes.Slice(46, 2), littleEndian);

        // Scan blockettes to find encoding and byte order (blockette 1000)
        byte encodingFormat = 11; // default to Steim-2
        // These defaults stay in force when no blockette 1000 is found: Steim-2, with the payload
        // in the header's byte order.
        bool wordOrderLittleEndian = littleEndian;

        int currentOffset = firstBlocketteOffset;
        // An offset of 0 means there are no blockettes. The +4 guard ensures the type and
        // next-offset fields fit in the buffer.
        while (currentOffset > 0 && (currentOffset + 4) <= recordBytes.Length)
        {
            ushort blocketteType = ReadUInt16(recordBytes.Slice(currentOffset, 2), littleEndian);
            ushort nextOffset = ReadUInt16(recordBytes.Slice(currentOffset + 2, 2), littleEndian);

            // The extra +8 guard ensures bytes 4 and 5 of the blockette, the encoding and word
            // order, are inside the buffer.
            if (blocketteType == 1000 && (currentOffset + 8) <= recordBytes.Length)
            {
                encodingFormat = recordBytes[currentOffset + 4];
                wordOrderLittleEndian = recordBytes[currentOffset + 5] == 0; // 0 = little-endian, 1 = big-endian
                break;
            }

            // The chain must move strictly forward. A next offset of 0 ends it, and a backward or
            // repeated offset would otherwise loop forever.
            if (nextOffset <= currentOffset)
            {
                break;
            }
            currentOffset = nextOffset;
        }

        // Decode samples
        int[] samples = Array.Empty<int>();
        // The payload is decoded only when the header announces samples and the data offset lies
        // inside the buffer. Otherwise samples stays empty and parsing still succeeds.
        if (sampleCount > 0 && firstDataOffset < recordBytes.Length)
        {
            ReadOnlySpan<byte> dataSpan = recordBytes.Slice(firstDataOffset);
            try
            {
                // Codes 10 and 11 are Steim-1 and Steim-2, and 1 and 3 are plain 16-bit and 32-bit
                // integers. Any other code throws, and the catch below turns that into a false
                // return.
                samples = encodingFormat switch
                {
                    10 => Steim1Decoder.Decode(dataSpan, sampleCount, wordOrderLittleEndian),
                    11 => Steim2Decoder.Decode(dataSpan, sampleCount, wordOrderLittleEndian),
                    1 => DecodeInt16(dataSpan, sampleCount, wordOrderLittleEndian),
                    3 => DecodeInt32(dataSpan, sampleCount, wordOrderLittleEndian),
                    _ => throw CreateNotSupportedException($"Unsupported MiniSEED encoding format: {encodingFormat}")
                };
            }
            catch (Exception ex)
            {
                errorMessage = $"Failed to decode MiniSEED payload (format {encodingFormat}): {ex.Message}";
                return false;
            }
        }

        double startEpoch = (startTime - UnixEpoch).TotalSeconds;
        double endEpoch = startEpoch;
        if (samples.Length > 0 && sampleRate > 0.0)
        {
            // The end is the time of the last sample, not the time after it. Example: 100 samples
            // at 100 Hz end 0.99 s after the start.
            endEpoch = startEpoch + (samples.Length - 1) / sampleRate;
        }

        // SampleCount takes the decoded length, which can be smaller than the header's count when
        // the payload runs short.
        record = new MiniSeedRecord
        {
            Station = station,
            Channel = channel,
            Network = network,
            Location = locationId,
            StartTime = startTime,
            StartTimeEpoch = startEpoch,
            EndTimeEpoch = endEpoch,
            SampleRate = sampleRate,
            SampleCount = samples.Length,
            Samples = samples
        };

        return true;
    }

    /// <summary>
    /// Builds the exception without throwing it, so the switch arm's throw expression raises it.
    /// </summary>
    private static Exception CreateNotSupportedException(string msg) => new NotSupportedException(msg);

    private static ushort ReadUInt16(ReadOnlySpan<byte> span, bool littleEndian)
    {
        return littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(span) : BinaryPrimitives.ReadUInt16BigEndian(span);
    }

    private static short ReadInt16(ReadOnlySpan<byte> span, bool littleEndian)
    {
        return littleEndian ? BinaryPrimitives.ReadInt16LittleEndian(span) : BinaryPrimitives.ReadInt16BigEndian(span);
    }

    private static int ReadInt32(ReadOnlySpan<byte> span, bool littleEndian)
    {
        return littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(span) : BinaryPrimitives.ReadInt32BigEndian(span);
    }

    private static int[] DecodeInt16(ReadOnlySpan<byte> data, int numSamples, bool littleEndian)
    {
        // Stops at whichever comes first, the header count or the whole 2-byte values in the
        // buffer. Example: 10 samples over 15 bytes yields 7.
        int n = Math.Min(numSamples, data.Length / 2);
        int[] result = new int[n];
        for (int i = 0; i < n; i++)
        {
            result[i] = ReadInt16(data.Slice(i * 2, 2), littleEndian);
        }
        return result;
    }

    private static int[] DecodeInt32(ReadOnlySpan<byte> data, int numSamples, bool littleEndian)
    {
        // Same truncation rule as DecodeInt16, with 4-byte values.
        int n = Math.Min(numSamples, data.Length / 4);
        int[] result = new int[n];
        for (int i = 0; i < n; i++)
        {
            result[i] = ReadInt32(data.Slice(i * 4, 4), littleEndian);
        }
        return result;
    }
}

/// <summary>
/// Steim-1 decompression algorithm decoder.
/// </summary>
public static class Steim1Decoder
{
    /// <summary>
    /// Reconstructs samples by adding up differences. samples[0] comes from the first frame's X0
    /// word, and each later sample is the previous one plus the next difference. Returns an empty
    /// array when there are no samples to produce or less than one frame of data.
    /// </summary>
    public static int[] Decode(ReadOnlySpan<byte> frameData, int numSamples, bool littleEndian)
    {
        if (numSamples <= 0 || frameData.Length < 64)
            return Array.Empty<int>();

        // When the frames hold fewer differences than numSamples, only the decoded part is returned.
        int[] samples = new int[numSamples];
        int sampleIndex = 0;
        // A frame is 16 words, 64 bytes in all. Any trailing partial frame is ignored.
        int numFrames = frameData.Length / 64;

        // A frame has 15 data words of up to 4 differences each, so at most 60 differences. The
        // buffer is reused for each frame, with diffCount reset.
        int[] differenceBuffer = new int[64];

        for (int f = 0; f < numFrames && sampleIndex < numSamples; f++)
        {
            ReadOnlySpan<byte> frame = frameData.Slice(f * 64, 64);
            int diffCount = 0;

            int wStart;
            if (f == 0)
            {
                // First frame: Word W0 is nibble codes, Word W1 is X0, Word W2 is Xn (last sample)
                samples[0] = ReadInt32(frame.Slice(4, 4), littleEndian);
                sampleIndex = 1;
                wStart = 3;
            }
            else
            {
                wStart = 1;
            }

            uint w0 = ReadUInt32(frame.Slice(0, 4), littleEndian);

            for (int w = wStart; w < 16; w++)
            {
                // Word 0 holds 16 two-bit codes, with word 0's own code in the top two bits.
                // Example: w = 3 shifts right by 24 to reach bits 25..24.
                int nibbleCode = (int)((w0 >> (30 - 2 * w)) & 0x03);
                switch (nibbleCode)
                {
                    case 0x00: // Empty
                        break;
                    case 0x01: // 4 bytes
                        for (int b = 0; b < 4; b++)
                        {
                            // Each byte is its own signed 8-bit difference. The bytes are taken in
                            // stored order, whatever the word order.
                            differenceBuffer[diffCount++] = (sbyte)frame[w * 4 + b];
                        }
                        break;
                    case 0x02: // 2 halfwords
                        for (int h = 0; h < 2; h++)
                        {
                            differenceBuffer[diffCount++] = ReadInt16(frame.Slice(w * 4 + h * 2, 2), littleEndian);
                        }
                        break;
                    case 0x03: // 1 fullword
                        differenceBuffer[diffCount++] = ReadInt32(frame.Slice(w * 4, 4), littleEndian);
                        break;
                }
            }

            // Accumulate differences into samples
            int startDiffIndex = f == 0 ? 1 : 0;
            for (int d = startDiffIndex; d < diffCount && sampleIndex < numSamples; d++, sampleIndex++)
            {
                samples[sampleIndex] = samples[sampleIndex - 1] + differenceBuffer[d];
            }
        }

        return sampleIndex == numSamples ? samples : samples.Take(sampleIndex).ToArray();
    }

    private static short ReadInt16(ReadOnlySpan<byte> span, bool littleEndian)
    {
        return littleEndian ? System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(span) : System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(span);
    }

    private static int ReadInt32(ReadOnlySpan<byte> span, bool littleEndian)
    {
        return littleEndian ? System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span) : System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(span);
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> span, bool littleEndian)
    {
        return littleEndian ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(span) : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(span);
    }
}

/// <summary>
/// Steim-2 decompression algorithm decoder. Handles 30/15/10-bit and 6/5/4-bit index packings.
/// </summary>
public static class Steim2Decoder
{
    /// <summary>
    /// Same frame loop and first-frame handling as Steim1Decoder. Codes 2 and 3 use the top two
    /// bits of the data word as a second selector, which sets how many differences the remaining 30
    /// bits carry.
    /// </summary>
    public static int[] Decode(ReadOnlySpan<byte> frameData, int numSamples, bool littleEndian)
    {
        if (numSamples <= 0 || frameData.Length < 64)
            return Array.Empty<int>();

        int[] samples = new int[numSamples];
        int sampleIndex = 0;
        int numFrames = frameData.Length / 64;

        // Max differences per frame in Steim-2: 15 words of up to 7 differences each.
        int[] differenceBuffer = new int[105];

        for (int f = 0; f < numFrames && sampleIndex < numSamples; f++)
        {
            ReadOnlySpan<byte> frame = frameData.Slice(f * 64, 64);
            int diffCount = 0;

            int wStart;
            if (f == 0)
            {
                // First frame: Word W0 is nibble codes, Word W1 is X0, Word W2 is Xn (last sample)
                samples[0] = ReadInt32(frame.Slice(4, 4), littleEndian);
                sampleIndex = 1;
                wStart = 3;
            }
            else
            {
                wStart = 1;
            }

            uint w0 = ReadUInt32(frame.Slice(0, 4), littleEndian);

            for (int w = wStart; w < 16; w++)
            {
                int nibbleCode = (int)((w0 >> (30 - 2 * w)) & 0x03);
                // The whole word is read in the payload byte order, so the bit-field extraction
                // below does not depend on how the word was stored.
                uint wordVal = ReadUInt32(frame.Slice(w * 4, 4), littleEndian);

                switch (nibbleCode)
                {
                    case 0x00: // Empty
                        break;
                    case 0x01: // 4 bytes
                        for (int b = 0; b < 4; b++)
                        {
                            differenceBuffer[diffCount++] = (sbyte)frame[w * 4 + b];
                        }
                        break;
                    case 0x02: // Steim-2 variable integer coding
                    {
                        // Under code 2, selector 1 means one 30-bit difference, 2 means two 15-bit
                        // ones and 3 means three 10-bit ones. A selector of 0 matches no case, and
                        // the word adds nothing.
                        int ctrl = (int)((wordVal >> 30) & 0x03);
                        switch (ctrl)
                        {
                            case 0x01: // 1 difference (30 bits)
                                differenceBuffer[diffCount++] = SignExtend((int)(wordVal & 0x3FFFFFFF), 30);
                                break;
                            case 0x02: // 2 differences (15 bits each)
                                for (int i = 0; i < 2; i++)
                                {
                                    // i = 0 takes bits 29..15 and i = 1 takes bits 14..0, so
                                    // differences come out from the most significant field down.
                                    differenceBuffer[diffCount++] = SignExtend((int)((wordVal >> (15 - i * 15)) & 0x7FFF), 15);
                                }
                                break;
                            case 0x03: // 3 differences (10 bits each)
                                for (int i = 0; i < 3; i++)
                                {
                                    // Shifts of 20, 10 and 0 take three 10-bit fields from bits
                                    // 29..0.
                                    differenceBuffer[diffCount++] = SignExtend((int)((wordVal >> (20 - i * 10)) & 0x3FF), 10);
                                }
                                break;
                        }
                        break;
                    }
                    case 0x03: // Steim-2 variable integer coding
                    {
                        // Under code 3, selectors 0, 1 and 2 pick 5, 6 or 7 differences. Selector
                        // 3 matches no case and the word contributes nothing.
                        int ctrl = (int)((wordVal >> 30) & 0x03);
                        switch (ctrl)
                        {
                            case 0x00: // 5 differences (6 bits each)
                                for (int i = 0; i < 5; i++)
                                {
                                    // Shifts of 24, 18, 12, 6 and 0 cover bits 29..0.
                                    differenceBuffer[diffCount++] = SignExtend((int)((wordVal >> (24 - i * 6)) & 0x3F), 6);
                                }
                                break;
                            case 0x01: // 6 differences (5 bits each)
                                for (int i = 0; i < 6; i++)
                                {
                                    // Shifts of 25 down to 0, in steps of 5, cover bits 29..0.
                                    differenceBuffer[diffCount++] = SignExtend((int)((wordVal >> (25 - i * 5)) & 0x1F), 5);
                                }
                                break;
                            case 0x02: // 7 differences (4 bits each)
                                for (int i = 0; i < 7; i++)
                                {
                                    // Shifts of 24 down to 0, in steps of 4, cover bits 27..0.
                                    // Bits 29..28 are not read.
                                    differenceBuffer[diffCount++] = SignExtend((int)((wordVal >> (24 - i * 4)) & 0x0F), 4);
                                }
                                break;
                        }
                        break;
                    }
                }
            }

            // Accumulate differences into samples
            int startDiffIndex = f == 0 ? 1 : 0;
            for (int d = startDiffIndex; d < diffCount && sampleIndex < numSamples; d++, sampleIndex++)
            {
                samples[sampleIndex] = samples[sampleIndex - 1] + differenceBuffer[d];
            }
        }

        return sampleIndex == numSamples ? samples : samples.Take(sampleIndex).ToArray();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int SignExtend(int val, int bits)
    {
        int mask = 1 << (bits - 1);
        return (val ^ mask) - mask;
    }

    private static int ReadInt32(ReadOnlySpan<byte> span, bool littleEndian)
    {
        return littleEndian ? System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span) : System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(span);
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> span, bool littleEndian)
    {
        return littleEndian ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(span) : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(span);
    }
}
