using System.Buffers.Binary;

namespace ObviRo.Protocol;

/// <summary>
/// Header placed in front of each encoded video frame:
///   version: u8, flags: u8, timestamp_ms: u32, sequence_number: u32, payload_length: u32
/// Binary format: 14 bytes total, big-endian.
/// </summary>
public readonly struct VideoFrameHeader
{
    /// <summary>
    /// Fixed header length: 1 + 1 + 4 + 4 + 4 bytes; H264Decoder.DecodeFrame hard-codes the same 14
    /// and offset 10 for the payload length.
    /// </summary>
    public const int Size = 14;
    public const byte CurrentVersion = 1;

    // Flags
    public const byte FlagKeyframe      = 0x01;
    public const byte FlagParameterSets = 0x02; // SPS/PPS/VPS included

    public byte Version { get; }
    public byte Flags { get; }
    public uint TimestampMs { get; }
    public uint SequenceNumber { get; }
    public uint PayloadLength { get; }

    public bool IsKeyframe => (Flags & FlagKeyframe) != 0;
    public bool ContainsParameterSets => (Flags & FlagParameterSets) != 0;

    /// <summary>
    /// Version is always set to CurrentVersion; this constructor cannot build a header for another
    /// version.
    /// </summary>
    public VideoFrameHeader(byte flags, uint timestampMs, uint sequenceNumber, uint payloadLength)
    {
        Version = CurrentVersion;
        Flags = flags;
        TimestampMs = timestampMs;
        SequenceNumber = sequenceNumber;
        PayloadLength = payloadLength;
    }

    /// <summary>Encode to 14-byte big-endian binary.</summary>
    public byte[] Encode()
    {
        var buf = new byte[Size];
        buf[0] = Version;
        buf[1] = Flags;
        // Offsets 2, 6 and 10 follow the two single-byte fields; a payload of 1000 bytes writes 00
        // 00 03 E8 at bytes 10-13.
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(2), TimestampMs);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(6), SequenceNumber);
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(10), PayloadLength);
        return buf;
    }

    /// <summary>Build a complete frame: header + payload.</summary>
    public static byte[] BuildFrame(byte flags, uint timestampMs, uint sequenceNumber, byte[] payload)
    {
        // The payload length comes from the array itself, so header and payload cannot disagree.
        var hdr = new VideoFrameHeader(flags, timestampMs, sequenceNumber, (uint)payload.Length);
        var headerBytes = hdr.Encode();
        var frame = new byte[Size + payload.Length];
        Buffer.BlockCopy(headerBytes, 0, frame, 0, Size);
        Buffer.BlockCopy(payload, 0, frame, Size, payload.Length);
        return frame;
    }

    /// <summary>Detect keyframe and parameter sets from H.264 NAL data.</summary>
    public static byte DetectNalFlags(ReadOnlySpan<byte> data)
    {
        byte flags = 0;
        // Scans only four-byte start codes (00 00 00 01); NAL units behind three-byte start codes
        // are not seen and add no flag.
        for (int i = 0; i < data.Length - 4; i++)
        {
            if (data[i] == 0 && data[i+1] == 0 && data[i+2] == 0 && data[i+3] == 1 && i + 4 < data.Length)
            {
                // The low five bits of the byte after the start code give the NAL unit type, e.g.
                // 0x65 & 0x1F = 5 (IDR), 0x67 & 0x1F = 7 (SPS).
                int nalType = data[i + 4] & 0x1F;
                if (nalType == 5) // IDR
                    flags |= FlagKeyframe;
                if (nalType == 7 || nalType == 8) // SPS or PPS
                    flags |= FlagParameterSets;
            }
        }
        return flags;
    }
}
