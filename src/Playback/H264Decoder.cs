/*
 * Decodes H.264 video frames that arrive behind a 14-byte header and raises each picture FFmpeg
 * produces as a BGRA byte array. The constructor first points the process at FFmpeg's native
 * libraries, which happens once per process through a static flag, and then opens a low-latency
 * H.264 codec context. DecodeFrame checks the payload length, sends the payload as one packet and
 * drains every finished picture, and ConvertAndEmit reuses one pixel converter until the picture
 * size changes. Dispose frees this instance's native objects.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using ObviRo.Helpers;
using ObviRo.Protocol;

namespace ObviRo.Playback;

public class H264Decoder : IDisposable
{
    /// <summary>
    /// Shared by every instance in the process, so the directory search and binding below run only
    /// until one succeeds.
    /// </summary>
    private static bool _ffmpegInitialized = false;
    
    /// <summary>
    /// Native objects owned by this instance and released in Dispose; _swsCtx stays null until the
    /// first picture is converted.
    /// </summary>
    private unsafe AVCodecContext* _codecCtx;
    private unsafe AVFrame* _frame;
    private unsafe AVPacket* _packet;
    private unsafe SwsContext* _swsCtx;
    
    /// <summary>
    /// The size _swsCtx was built for; a picture of any other size makes ConvertAndEmit rebuild it.
    /// </summary>
    private int _lastWidth;
    private int _lastHeight;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetDllDirectory(string? lpPathName);

    /// <summary>
    /// Each call gets a new array whose rows are width * 4 bytes with no padding, so a handler may
    /// keep it.
    /// </summary>
    public event Action<byte[], int, int> OnDecodedFrame;

    public H264Decoder()
    {
        InitializeFFmpeg();
        // A failed open frees what was already allocated, since no caller gets a decoder to dispose.
        try { Initialize(); }
        catch { Dispose(); throw; }
    }

    private static void InitializeFFmpeg()
    {
        if (_ffmpegInitialized)
            return;

        // Searched in this order; the first folder holding a DLL whose name starts with "avcodec-"
        // is used.
        var paths = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "ffmpeg"),
            AppContext.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin")
        };

        string? ffmpegDir = null;
        foreach (var path in paths)
        {
            if (Directory.Exists(path) && Directory.GetFiles(path, "*.dll").Any(d => Path.GetFileName(d).StartsWith("avcodec-")))
            {
                ffmpegDir = path;
                break;
            }
        }

        if (ffmpegDir == null)
            throw new Exception("FFmpeg DLLs not found.");

        var currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Contains is a substring test on the whole PATH, so the folder is added in front only
        // when its text isn't already there.
        if (!currentPath.Contains(ffmpegDir))
        {
            Environment.SetEnvironmentVariable("PATH", ffmpegDir + ";" + currentPath);
        }

        // The Win32 DLL search directory and FFmpeg.AutoGen's RootPath both name the chosen
        // folder, so the bindings load their libraries from it.
        SetDllDirectory(ffmpegDir);
        ffmpeg.RootPath = ffmpegDir;

        try
        {
            // A failed bind is thrown before the flag is set, so the next decoder tries again.
            DynamicallyLoadedBindings.Initialize();
        }
        catch (Exception ex)
        {
            DebugLog.Error("H264Decoder", "DynamicallyLoadedBindings.Initialize() failed", ex);
            throw;
        }
        
        _ffmpegInitialized = true;
    }

    private unsafe void Initialize()
    {
        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        if (codec == null)
            throw new Exception("H264 decoder not found.");

        _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_codecCtx == null)
            throw new Exception("Failed to allocate decoder context.");

        // Set flags for lowest latency
        _codecCtx->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
        _codecCtx->flags2 |= ffmpeg.AV_CODEC_FLAG2_FAST; // Some codecs support fast decoding
        _codecCtx->thread_count = 2; // Low delay prefers fewer frames buffered across threads

        int ret = ffmpeg.avcodec_open2(_codecCtx, codec, null);
        if (ret < 0)
            throw new Exception($"Failed to open decoder: {ret}");

        _frame = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();
        
        DebugLog.Log("H264Decoder", "Decoder initialized successfully.");
    }

    public unsafe void DecodeFrame(byte[] data)
    {
        if (data.Length < 14) return; // header: version(1) + flags(1) + timestamp(4) + seq(4) + payload_len(4)
        
        // Extract payload length from offset 10 (big endian) - 4 bytes
        uint payloadLength = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(10));
        
        // Drops frames whose declared payload is empty or runs past the buffer; the comparison is
        // made before any cast, so no length turns negative.
        if (payloadLength == 0 || payloadLength > data.Length - 14) return;

        // Bytes after the declared payload are ignored. For a 1,000-byte buffer, lengths 1 to 986
        // are accepted and 987 or more are dropped, so the int cast stays within the array.
        int payloadOffset = 14;
        int payloadSize = (int)payloadLength;

        // The array is pinned only inside this block, so the packet points straight at the managed
        // bytes and both sending and receiving happen within it.
        fixed (byte* ptr = &data[payloadOffset])
        {
            _packet->data = ptr;
            _packet->size = payloadSize;

            // A packet the decoder refuses is dropped with no log or event.
            int ret = ffmpeg.avcodec_send_packet(_codecCtx, _packet);
            if (ret < 0)
                return;

            // One packet can yield zero or more pictures. Each is converted and raised before the
            // next receive overwrites _frame, and EAGAIN, end of stream or any error ends the
            // loop.
            while (ret >= 0)
            {
                ret = ffmpeg.avcodec_receive_frame(_codecCtx, _frame);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                    break;

                ConvertAndEmit();
            }
        }
    }

    private unsafe void ConvertAndEmit()
    {
        int width = _frame->width;
        int height = _frame->height;

        if (width <= 0 || height <= 0)
            return;

        // Reallocate swscontext if dimensions changed
        if (_swsCtx == null || width != _lastWidth || height != _lastHeight)
        {
            if (_swsCtx != null)
                ffmpeg.sws_freeContext(_swsCtx);

            // Source and target sizes match, so only the pixel format changes, to BGRA. If this
            // returns null the picture is skipped, and the next one tries again because the check
            // above tests for null.
            _swsCtx = ffmpeg.sws_getContext(
                width, height, (AVPixelFormat)_frame->format,
                width, height, AVPixelFormat.AV_PIX_FMT_BGRA,
                ffmpeg.SWS_FAST_BILINEAR, null, null, null);
            _lastWidth = width;
            _lastHeight = height;
            
            DebugLog.Log("H264Decoder", $"Frame size: {width}x{height}");
        }

        if (_swsCtx == null)
            return;

        // BGRA: 4 bytes per pixel
        var outBuffer = new byte[width * height * 4];
        
        // For a 1920x1080 picture the buffer is 1920 * 1080 * 4 = 8,294,400 bytes, filled from row
        // 0 through all 1080 rows.
        fixed (byte* dstPtr = outBuffer)
        {
            byte*[] dstData = { dstPtr };
            int[] dstLinesize = { width * 4 };

            byte*[] srcData = { _frame->data[0], _frame->data[1], _frame->data[2] };
            int[] srcLinesize = { _frame->linesize[0], _frame->linesize[1], _frame->linesize[2] };

            ffmpeg.sws_scale(_swsCtx, srcData, srcLinesize, 0, height, dstData, dstLinesize);
        }

        OnDecodedFrame?.Invoke(outBuffer, width, height);
    }

    /// <summary>
    /// Each pointer is checked first, so a constructor that failed partway frees only what it got.
    /// The FFmpeg free calls take the field's address and clear it, so a second Dispose frees
    /// nothing twice.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_swsCtx != null)
        {
            ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
        }

        if (_packet != null)
        {
            fixed (AVPacket** p = &_packet)
            {
                ffmpeg.av_packet_free(p);
            }
        }

        if (_frame != null)
        {
            fixed (AVFrame** f = &_frame)
            {
                ffmpeg.av_frame_free(f);
            }
        }

        if (_codecCtx != null)
        {
            fixed (AVCodecContext** c = &_codecCtx)
            {
                ffmpeg.avcodec_free_context(c);
            }
        }
    }
}
