/*
 * Turns BGRA pixel buffers into H264 packets through FFmpeg. A one-time static setup finds the
 * native DLLs and binds them. Each instance then opens an H264 codec context together with a
 * reusable YUV420P frame, a packet and a BGRA-to-YUV420P converter. Each encode call converts the
 * pixels into the frame, stamps the next pts, marks the frame as an I-frame if a keyframe was
 * requested, sends it, and drains every packet the encoder has ready, tagging each with flags from
 * VideoFrameHeader.DetectNalFlags. Dispose frees whichever native objects exist.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using ObviRo.Helpers;
using ObviRo.Protocol;

namespace ObviRo.Capture;

/// <summary>
/// H264 video encoder using FFmpeg.AutoGen.
/// Low-latency: single frame encode with zero-latency tuning.
/// </summary>
public class H264Encoder : IDisposable
{
    /// <summary>
    /// Process-wide flag, set only after binding succeeds, so a failed search or load is tried
    /// again by the next constructor.
    /// </summary>
    private static bool _ffmpegInitialized;

    /// <summary>
    /// Win32 call that adds one directory to the search path the loader uses for later DLL loads in
    /// this process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// Native objects owned by this instance: allocated in Initialize, used by both encode methods,
    /// released in Dispose.
    /// </summary>
    private unsafe AVCodecContext* _codecCtx;
    private unsafe AVFrame* _frame;
    private unsafe AVPacket* _packet;
    private unsafe SwsContext* _swsCtx;
    /// <summary>
    /// Presentation timestamp in time_base units (1/Fps), advanced once per frame sent, so the n-th
    /// frame gets pts n-1.
    /// </summary>
    private long _pts;
    /// <summary>
    /// Runs from construction; GetTimestampMs reports its elapsed milliseconds.
    /// </summary>
    private readonly Stopwatch _timer = Stopwatch.StartNew();
    /// <summary>
    /// Set by ForceKeyframe and cleared by the next encode call, so one request affects exactly one
    /// frame.
    /// </summary>
    private bool _forceKeyframe;

    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    public int Bitrate { get; }

    /// <summary>
    /// Width and height go straight into a YUV420P codec context, so callers pass even values;
    /// FitToMax makes them even.
    /// </summary>
    public H264Encoder(int width, int height, int bitrate = 3_000_000, int fps = 30)
    {
        Width = width;
        Height = height;
        Bitrate = bitrate;
        Fps = fps;

        // The static setup must come first, because Initialize calls FFmpeg functions that exist
        // only after binding.
        InitializeFFmpeg();
        // A failed open frees what was already allocated, since no caller gets an encoder to dispose.
        try { Initialize(); }
        catch { Dispose(); throw; }
    }

    private static void InitializeFFmpeg()
    {
        if (_ffmpegInitialized) return;

        DebugLog.Log("FFmpeg", "Searching for FFmpeg DLLs...");

        // Checked in order and the first directory holding a file named "avcodec-…" wins, so an
        // ffmpeg folder beside the executable takes precedence over the base directory itself.
        var searchPaths = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "ffmpeg"),
            AppContext.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin"),
        };

        string? ffmpegPath = null;
        foreach (var p in searchPaths)
        {
            DebugLog.Log("FFmpeg", $"Checking: {p}");
            if (Directory.Exists(p))
            {
                var dlls = Directory.GetFiles(p, "*.dll");
                DebugLog.Log("FFmpeg", $"  Found {dlls.Length} DLLs: {string.Join(", ", dlls.Select(Path.GetFileName))}");
                if (dlls.Any(d => Path.GetFileName(d).StartsWith("avcodec-")))
                {
                    ffmpegPath = p;
                    break;
                }
            }
        }

        if (ffmpegPath == null)
        {
            DebugLog.Error("FFmpeg", "No FFmpeg DLLs found!");
            throw new Exception("FFmpeg DLLs not found. Place ALL DLLs from FFmpeg bin/ folder into the ffmpeg/ folder.");
        }

        // Add FFmpeg path to PATH environment variable
        var currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepending puts the found directory ahead of all others, so DLLs that avcodec depends on
        // resolve from the same folder.
        if (!currentPath.Contains(ffmpegPath))
        {
            Environment.SetEnvironmentVariable("PATH", ffmpegPath + ";" + currentPath);
            DebugLog.Log("FFmpeg", $"Added to PATH: {ffmpegPath}");
        }

        // Also add via SetDllDirectory
        SetDllDirectory(ffmpegPath);

        // Test loading avcodec directly
        var avcodecDll = Directory.GetFiles(ffmpegPath, "avcodec-*.dll").FirstOrDefault();
        // A trial load by full path makes a missing dependency fail here with a specific message,
        // rather than later during binding; the handle is freed at once because the load is only a
        // check.
        if (avcodecDll != null)
        {
            DebugLog.Log("FFmpeg", $"Testing load of {Path.GetFileName(avcodecDll)}...");
            if (NativeLibrary.TryLoad(avcodecDll, out var handle))
            {
                DebugLog.Log("FFmpeg", $"  Direct load SUCCESS! Handle={handle}");
                NativeLibrary.Free(handle);
            }
            else
            {
                DebugLog.Error("FFmpeg", $"  Direct load FAILED! Missing dependency DLLs?");
                DebugLog.Error("FFmpeg", "  You need ALL DLLs from FFmpeg bin/ folder, not just 4!");
                DebugLog.Error("FFmpeg", "  Missing: libx264-164.dll, libgcc_s_seh-1.dll, libwinpthread-1.dll, etc.");
                throw new Exception($"Cannot load {Path.GetFileName(avcodecDll)}. Copy ALL DLLs from the FFmpeg bin/ folder to ffmpeg/, not just the 4 main ones. Run fix-ffmpeg.bat to fix this automatically.");
            }
        }

        // Configure AutoGen
        ffmpeg.RootPath = ffmpegPath;
        // RootPath has to be set before the bindings load, since they resolve the libraries from
        // it.
        DebugLog.Log("FFmpeg", $"ffmpeg.RootPath = {ffmpegPath}");

        // Then initialize
        try
        {
            // Binds the managed ffmpeg.* entry points to the native libraries; until this
            // succeeds, calls such as avcodec_find_encoder cannot be used.
            DynamicallyLoadedBindings.Initialize();
            DebugLog.Log("FFmpeg", "DynamicallyLoadedBindings.Initialize() succeeded!");
        }
        catch (Exception ex)
        {
            DebugLog.Error("FFmpeg", "DynamicallyLoadedBindings.Initialize() FAILED", ex);
            throw;
        }

        _ffmpegInitialized = true;
    }

    private unsafe void Initialize()
    {
        DebugLog.Log("FFmpeg", "Looking for H264 encoder (libx264)...");
        // Find H264 encoder (libx264)
        var codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
        // A null result means the loaded FFmpeg libraries contain no H264 encoder.
        if (codec == null)
        {
            DebugLog.Error("FFmpeg", "H264 encoder NOT FOUND! Your FFmpeg DLLs may not include libx264 (need GPL build).");
            throw new Exception("H264 encoder not found. Download FFmpeg GPL build with libx264 from https://ffmpeg-builds.example/releases");
        }
        DebugLog.Log("FFmpeg", $"H264 encoder found: {Marshal.PtrToStringAnsi((IntPtr)codec->name)}");

        // The context is freed in Dispose, which the constructor also calls if any later step here
        // throws.
        _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_codecCtx == null)
            throw new Exception("Failed to allocate codec context");

        // Configure for low latency
        _codecCtx->width = Width;
        _codecCtx->height = Height;
        _codecCtx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
        _codecCtx->bit_rate = Bitrate;
        // A 1/Fps time base makes each pts step one frame interval; at 30 fps, pts 45 is 1.5
        // seconds.
        _codecCtx->time_base = new AVRational { num = 1, den = Fps };
        _codecCtx->framerate = new AVRational { num = Fps, den = 1 };
        // With no B-frames, every frame sent can come out in the same encode call instead of
        // waiting for later frames.
        _codecCtx->gop_size = Fps; // keyframe every 1 second
        _codecCtx->max_b_frames = 0; // no B-frames for low latency
        _codecCtx->thread_count = 2;
        _codecCtx->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;

        // Zero-latency x264 params
        ffmpeg.av_opt_set(_codecCtx->priv_data, "preset", "ultrafast", 0);
        // These options go to priv_data, the encoder's private option set. Repeat-headers makes
        // x264 resend the stream headers with keyframes, so a decoder that joins mid-stream can
        // start at the next keyframe.
        ffmpeg.av_opt_set(_codecCtx->priv_data, "tune", "zerolatency", 0);
        ffmpeg.av_opt_set(_codecCtx->priv_data, "profile", "high", 0);
        ffmpeg.av_opt_set(_codecCtx->priv_data, "repeat-headers", "1", 0);

        // A negative return is an FFmpeg error code, logged and thrown as is.
        var ret = ffmpeg.avcodec_open2(_codecCtx, codec, null);
        if (ret < 0)
        {
            DebugLog.Error("FFmpeg", $"avcodec_open2 failed with code {ret}");
            throw new Exception($"Failed to open codec: {ret}");
        }
        DebugLog.Log("FFmpeg", $"Codec opened: {Width}x{Height} @ {Bitrate}bps, {Fps}fps");

        // Allocate frame
        _frame = ffmpeg.av_frame_alloc();
        // With alignment 0, FFmpeg picks the row alignment itself, so linesize can exceed the
        // width; the encode methods therefore take their destination strides from linesize.
        _frame->width = Width;
        _frame->height = Height;
        _frame->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
        ffmpeg.av_frame_get_buffer(_frame, 0);

        // Allocate packet
        _packet = ffmpeg.av_packet_alloc();

        // Create BGRA→YUV420P converter
        _swsCtx = ffmpeg.sws_getContext(
            Width, Height, AVPixelFormat.AV_PIX_FMT_BGRA,
            Width, Height, AVPixelFormat.AV_PIX_FMT_YUV420P,
            ffmpeg.SWS_FAST_BILINEAR, null, null, null);

        // Same size on both sides, so this converter only changes the pixel format;
        // EncodeWithScale builds its own when the sizes differ.
        if (_swsCtx == null)
            throw new Exception("Failed to create swscale context");

        _pts = 0;
    }

    /// <summary>
    /// Encode a BGRA frame into H264 NAL units.
    /// Returns a list of (data, nalFlags) tuples — may return 0 or more packets.
    /// </summary>
    public unsafe List<(byte[] data, byte nalFlags)> Encode(byte[] bgraData)
    {
        // Stays empty when the encoder buffers the frame or the send fails.
        var results = new List<(byte[], byte)>();

        // Convert BGRA to YUV420P
        fixed (byte* src = bgraData)
        {
            byte*[] srcPlanes = { src };
            // BGRA uses 4 bytes per pixel and rows are taken as tightly packed: width 1920 gives a
            // stride of 7680 bytes.
            int[] srcStride = { Width * 4 };
            byte*[] dstPlanes = { _frame->data[0], _frame->data[1], _frame->data[2] };
            int[] dstStride = { _frame->linesize[0], _frame->linesize[1], _frame->linesize[2] };

            // The encoder may still reference the previous frame's buffers, so they are made
            // writable before sws_scale overwrites them.
            ffmpeg.av_frame_make_writable(_frame);
            ffmpeg.sws_scale(_swsCtx, srcPlanes, srcStride, 0, Height, dstPlanes, dstStride);
        }

        // The pts advances even when the send below fails, so a dropped frame leaves a gap in the
        // sequence.
        _frame->pts = _pts++;

        if (_forceKeyframe)
        {
            _frame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
            _frame->key_frame = 1;
            _forceKeyframe = false;
        }
        else
        {
            // NONE lets the encoder choose the type again, so a forced I-frame does not carry over
            // to the next frame.
            _frame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
            _frame->key_frame = 0;
        }

        // Send frame to encoder
        int ret = ffmpeg.avcodec_send_frame(_codecCtx, _frame);
        if (ret < 0) return results;

        // Receive all available packets
        while (true)
        {
            ret = ffmpeg.avcodec_receive_packet(_codecCtx, _packet);
            // EAGAIN means the encoder needs more input and EOF means it is flushed; both are
            // negative, like any error, and all of them end the drain.
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                break;

            // The bytes are copied out because the packet's buffer is released just below and the
            // packet is reused.
            var data = new byte[_packet->size];
            fixed (byte* dst = data)
            {
                Buffer.MemoryCopy(_packet->data, dst, data.Length, _packet->size);
            }

            var nalFlags = VideoFrameHeader.DetectNalFlags(data);
            results.Add((data, nalFlags));

            // Unreferencing empties _packet so that the next avcodec_receive_packet can fill it.
            ffmpeg.av_packet_unref(_packet);
        }

        return results;
    }

    /// <summary>
    /// Encode a BGRA frame that may have a different dimension than the encoder.
    /// Automatically scales the input.
    /// </summary>
    public unsafe List<(byte[] data, byte nalFlags)> EncodeWithScale(byte[] bgraData, int srcWidth, int srcHeight)
    {
        // Matching sizes take the plain path, which reuses the cached converter.
        if (srcWidth == Width && srcHeight == Height)
            return Encode(bgraData);

        // Need to scale - create a temporary scale context
        var scaleCtx = ffmpeg.sws_getContext(
            srcWidth, srcHeight, AVPixelFormat.AV_PIX_FMT_BGRA,
            Width, Height, AVPixelFormat.AV_PIX_FMT_YUV420P,
            ffmpeg.SWS_FAST_BILINEAR, null, null, null);

        if (scaleCtx == null)
            return Encode(bgraData); // fallback: just encode as is

        var results = new List<(byte[], byte)>();

        fixed (byte* src = bgraData)
        {
            byte*[] srcPlanes = { src };
            // Source rows are srcWidth*4 bytes apart: 2560 pixels give 10240. All srcHeight rows
            // are scaled into the encoder's Width×Height frame.
            int[] srcStride = { srcWidth * 4 };
            byte*[] dstPlanes = { _frame->data[0], _frame->data[1], _frame->data[2] };
            int[] dstStride = { _frame->linesize[0], _frame->linesize[1], _frame->linesize[2] };

            ffmpeg.av_frame_make_writable(_frame);
            ffmpeg.sws_scale(scaleCtx, srcPlanes, srcStride, 0, srcHeight, dstPlanes, dstStride);
        }

        // This context is created and freed on every call that needs scaling.
        ffmpeg.sws_freeContext(scaleCtx);

        // From here on the steps match Encode: pts stamp, keyframe request, send, then drain.
        _frame->pts = _pts++;

        if (_forceKeyframe)
        {
            _frame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
            _frame->key_frame = 1;
            _forceKeyframe = false;
        }
        else
        {
            _frame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
            _frame->key_frame = 0;
        }

        int ret = ffmpeg.avcodec_send_frame(_codecCtx, _frame);
        if (ret < 0) return results;

        while (true)
        {
            ret = ffmpeg.avcodec_receive_packet(_codecCtx, _packet);
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                break;

            var data = new byte[_packet->size];
            fixed (byte* dst = data)
            {
                Buffer.MemoryCopy(_packet->data, dst, data.Length, _packet->size);
            }

            var nalFlags = VideoFrameHeader.DetectNalFlags(data);
            results.Add((data, nalFlags));

            ffmpeg.av_packet_unref(_packet);
        }

        return results;
    }

    /// <summary>
    /// Force the next frame to be a keyframe (IDR).
    /// </summary>
    public void ForceKeyframe()
    {
        // Takes effect at the next Encode or EncodeWithScale call.
        _forceKeyframe = true;
    }

    /// <summary>
    /// Milliseconds since construction, truncated to 32 bits, so the value wraps after 2^32 ms,
    /// about 49.7 days.
    /// </summary>
    public uint GetTimestampMs() => (uint)_timer.ElapsedMilliseconds;

    public unsafe void Dispose()
    {
        // Each pointer is null-checked because the constructor's failure path calls Dispose before
        // every object exists.
        if (_swsCtx != null)
        {
            ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
        }

        if (_packet != null)
        {
            // The free functions take the field's address and null it, so a second Dispose skips
            // them.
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
