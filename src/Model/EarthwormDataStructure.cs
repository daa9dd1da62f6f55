using System;
using System.Runtime.InteropServices;



namespace BelriFen.Model
{
    public class WaveServerRequest
    {
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public int RetryCount { get; set; }
        public bool InitFirst { get; set; } = true;
    }
    /// <summary>
    /// Every required member must be set in the object initializer; the compiler rejects a
    /// construction that leaves one out.
    /// </summary>
    public class EarthwormSCNL
    {
        public required string StationName { get; set; }
        public required string ChannelCode { get; set; }
        public required string NetworkCode { get; set; }
        public required string LocationCode { get; set; }
    }

    /// <summary>
    /// Satu item SCNL pada menu response (udp_list_item).
    /// Layout baris teks: 5 bidang + start + end -> ada 7 string dipisah whitespace.
    /// Contoh: &quot;412 MKL SHZ QUAVEVIO -- 1653723271.245 1653726450.830&quot;
    /// </summary>
    public class MenuListItem
    {
        public required int Pin { get; set; }
        public required string StationName { get; set; }
        public required string ChannelCode { get; set; }
        public required string NetworkCode { get; set; }
        public required string LocationCode { get; set; }
        public required double StartTime { get; set; }
        public required double EndTime { get; set; }
    }

    /// <summary>
    /// Holds the TRACE2 wire layout constants and the parsed result types.
    /// </summary>
    public class EarthwormTrace
    {
        /// <summary>
        /// From ParsePackets, data.Length equals header.nsamp. From ParsePayload, data holds the
        /// samples of every message, while header is the first message's header with the last
        /// message's endtime. For example, three 100-sample messages give data.Length 300 but
        /// header.nsamp 100.
        /// </summary>
        public class Trace2Pack
        {
            public TRACE2_HEADER header;
            public int[] data;
        }

        // Karena struct TRACE2_HEADER di C tidak memiliki char null-terminator,
        // kita buat representasi C# yang mudah di-parse
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SCNLData
        {
            public string SiteCode;       // Maksimal 7 karakter
            public string Component;       // Maksimal 4 karakter
            public string Location;        // Maksimal 3 karakter
            public string Network;         // Maksimal 9 karakter
            public bool IsGap;          // Gap flag: True jika ada gap
            public string DataType;        // Ei4, Ei2, Ec4, Ec2, ...
            public ushort SampRate;       // Sample rate data geser (dalam format tertentu dari server)
            public ushort DataSize;         // Ukuran data geser (byte)
            public double StartTime;      // Epoch
            public double EndTime;        // Epoch
            public int SampleSize;      // Ukuran sample data dalam bytes (i4 atau i2)
            public byte[] TraceData;        // Data geser mentah
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SCNLMenu
        {
            public ushort pin;          // Posisi
            public string SiteCode;     // Maksimal 7 karakter
            public string Component;    // Maksimal 4 karakter
            public string Location;     // Maksimal 3 karakter
            public string Network;      // Maksimal 9 karakter
            public double StartTime;    // Epoch
            public double EndTime;      // Epoch
            public string DataType;     // Ei4, Ei2, Ec4, Ec2, ...
        }

        /// <summary>
        /// These are exact on-wire field widths with no room reserved for a terminator, so a name
        /// that fills its field has no zero byte.
        /// </summary>
        public const int    TRACE2_STA_LEN = 7;
        public const int    TRACE2_NET_LEN = 9;
        public const int    TRACE2_CHAN_LEN = 4;
        public const int    TRACE2_LOC_LEN = 3;

        /* 'version' editions for TRACE2 messsages
         * (needed for byte-order character in TRACE2_HEADER)
         ********************************************/
        public const int    TRACE2_VERSION0 = 50;   /* 50 == '2' original wave_server version  */
        public const int    TRACE2_VERSION1 = 48;   /* 48 == '0' added byte-order char         */
        public const int    TRACE2_VERSION11 = 49;   /* 49 == '1' added quality char and pad bytes */

        /// <summary>
        /// This is the sum of the TRACE2_HEADER fields: 4+4+8+8+8 numeric bytes, 7+9+4+3 name bytes
        /// and 2+3+2+2 trailing bytes, totalling 64. Changing a length constant shifts every later
        /// offset in TryParseHeader and breaks this total.
        /// </summary>
        public const int    EW_TRACE2HEAD_SIZE = 64;   /* Or, as computed by sizeof() on the C side */
        // TRACE2 Header Structure
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TRACE2_HEADER
        {
            /// <summary>
            /// Field order must match the read order in TryParseHeader.
            /// </summary>
            public int pinno;           // Posisi
            public int nsamp;           // Total sample dalam SCNL
            public double starttime;    // Epoch
            public double endtime;      // Epoch
            public double samprate;     // Sample rate per detik

            /// <summary>
            /// The arrays must exist at these SizeConst lengths before they are filled, and
            /// TryParseHeader allocates them that way. Because the struct holds array references,
            /// copying a header shares these arrays with the original.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = TRACE2_STA_LEN)]
            public byte[] sta;         // Net Kode Stasiun atau Wilayah
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = TRACE2_NET_LEN)]
            public byte[] net;          // Net Kode seismograf
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = TRACE2_CHAN_LEN)]
            public byte[] chan;         // Net Kode Component
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = TRACE2_LOC_LEN)]
            public byte[] loc;          // Net Kode Lokasi sensor

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] version;      // '0', '1', or '2' -
            // '0' means that there is no byte-order char in
            //            the file.
            // '1' means there is a byte-order char in this
            //            structure.
            // '2' means there is a quality char and a pad 
            //            char in this structure.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] datatype;     // TPP4, TPP2, etc (i4 -  integer, s-4  short integer, t-4  float or c-4  comples) p-4  ASCII-formatted (byte-order)


            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] quality;      // Quality data-start-stop
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] pad;          // was used for padding at the end
        }
    }
}
