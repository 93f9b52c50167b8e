using System.Threading.Channels;
using ObviRo.Helpers;
using ObviRo.Models;
using ObviRo.Protocol;

namespace ObviRo.Capture;

/// <summary>
/// Orchestrates the capture pipeline:
/// DesktopDuplicator → H264Encoder → FrameChannel → OutputPipeline
/// </summary>
public class ScreenCaptureManager : IDisposable
{
    private DesktopDuplicator? _duplicator;
    private H264Encoder? _encoder;
    private CancellationTokenSource? _captureCts;
    private Task? _captureTask;
    private uint _sequenceNumber;
    private int _targetFps = 30;
    private int _targetBitrate = 3_000_000;
    private int _maxWidth = 1920;
    private int _maxHeight = 1080;
    private int _activeMonitor;
    // Set by UpdateQuality and SwitchMonitor; only the loop thread, which may be using them,
    // disposes and rebuilds the encoder and the duplicator.
    private volatile bool _encoderStale;
    private volatile bool _monitorSwitched;

    /// <summary>
    /// Channel for encoded H264 frames (length-prefixed VideoFrameHeader + H264 data).
    /// </summary>
    public Channel<byte[]> FrameChannel { get; } = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.Wait
        });

    public ScreenInfo? CurrentScreenInfo { get; private set; }

    /// <summary>
    /// This is replaced on every Start, so a waiter must call WaitForInitAsync after Start to
    /// observe the current run.
    /// </summary>
    private TaskCompletionSource<bool> _initTcs = new();

    /// <summary>
    /// Start capturing the specified monitor.
    /// </summary>
    public void Start(int monitorIndex = 0)
    {
        // Any running loop is stopped first so two loops never share the duplicator and encoder
        // fields.
        Stop();

        _activeMonitor = monitorIndex;
        _sequenceNumber = 0;
        _initTcs = new TaskCompletionSource<bool>();
        _captureCts = new CancellationTokenSource();
        _captureTask = Task.Run(() => CaptureLoopAsync(_captureCts.Token));
    }

    /// <summary>
    /// Wait for the capture pipeline to initialize.
    /// Returns true if init succeeded (FFmpeg + encoder + duplicator OK).
    /// </summary>
    public async Task<bool> WaitForInitAsync(int timeoutMs = 15000)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            return await _initTcs.Task.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The message says 15 seconds whatever timeoutMs was passed.
            InitError = "Capture initialization timed out after 15 seconds";
            DebugLog.Error("Capture", InitError);
            return false;
        }
    }

    /// <summary>
    /// Stop capturing.
    /// </summary>
    public void Stop()
    {
        _captureCts?.Cancel();
        // The wait is capped at 2 seconds; a loop still running past that keeps going while the
        // CTS is disposed.
        try { _captureTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _captureCts?.Dispose();
        _captureCts = null;
        _captureTask = null;
    }

    /// <summary>
    /// Force next frame to be a keyframe (for reconnection).
    /// </summary>
    public void ForceKeyframe()
    {
        _encoder?.ForceKeyframe();
    }

    /// <summary>
    /// Update quality settings. Encoder will be recreated on next frame.
    /// </summary>
    public void UpdateQuality(int bitrate, int fps, int maxWidth = 1920, int maxHeight = 1080)
    {
        _targetBitrate = bitrate;
        _targetFps = fps;
        _maxWidth = maxWidth;
        _maxHeight = maxHeight;
        _encoderStale = true;
    }

    /// <summary>
    /// Switch to a different monitor.
    /// </summary>
    public void SwitchMonitor(int monitorIndex)
    {
        _activeMonitor = monitorIndex;
        // The flag makes the loop rebuild both the duplicator and the encoder for the new
        // monitor's size.
        _monitorSwitched = true;
    }

    private async Task CaptureLoopAsync(CancellationToken ct)
    {
        int frameCount = 0;

        try
        {
            DebugLog.Log("Capture", $"Starting capture on monitor {_activeMonitor}");

            // Initialize duplicator
            _duplicator = new DesktopDuplicator(_activeMonitor);
            DebugLog.Log("Capture", $"Screen: {_duplicator.Width}x{_duplicator.Height} at ({_duplicator.OffsetX},{_duplicator.OffsetY})");

            // Calculate encoder resolution (may be downscaled from original)
            int encWidth = _duplicator.Width;
            int encHeight = _duplicator.Height;
            FitToMax(ref encWidth, ref encHeight, _maxWidth, _maxHeight);

            DebugLog.Log("Capture", $"Encoder size: {encWidth}x{encHeight}, bitrate={_targetBitrate}, fps={_targetFps}");

            // Initialize encoder
            _encoder = new H264Encoder(encWidth, encHeight, _targetBitrate, _targetFps);
            DebugLog.Log("Capture", "H264 encoder initialized successfully!");

            CurrentScreenInfo = new ScreenInfo(_duplicator.Width, _duplicator.Height, _duplicator.OffsetX, _duplicator.OffsetY);

            // Signal init success
            _initTcs.TrySetResult(true);

            while (!ct.IsCancellationRequested)
            {
                var frameStart = DateTime.UtcNow;

                // Recreate encoder if quality settings changed
                if ((_encoder == null || _encoderStale) && _duplicator != null)
                {
                    _encoderStale = false;
                    _encoder?.Dispose();
                    encWidth = _duplicator.Width;
                    encHeight = _duplicator.Height;
                    FitToMax(ref encWidth, ref encHeight, _maxWidth, _maxHeight);
                    _encoder = new H264Encoder(encWidth, encHeight, _targetBitrate, _targetFps);
                    DebugLog.Log("Capture", $"Encoder recreated: {encWidth}x{encHeight}");
                }

                // Recreate duplicator if monitor switched or lost
                if (_duplicator == null || _monitorSwitched)
                {
                    _monitorSwitched = false;
                    _duplicator?.Dispose();
                    _duplicator = new DesktopDuplicator(_activeMonitor);
                    CurrentScreenInfo = new ScreenInfo(
                        _duplicator.Width, _duplicator.Height,
                        _duplicator.OffsetX, _duplicator.OffsetY);

                    encWidth = _duplicator.Width;
                    encHeight = _duplicator.Height;
                    FitToMax(ref encWidth, ref encHeight, _maxWidth, _maxHeight);
                    _encoder?.Dispose();
                    _encoder = new H264Encoder(encWidth, encHeight, _targetBitrate, _targetFps);
                }

                // Capture frame
                var dup = _duplicator;
                var pixels = dup.CaptureFrame();

                if (pixels != null)
                {
                    // Encode to H264
                    var encoded = _encoder.EncodeWithScale(pixels, dup.Width, dup.Height);

                    foreach (var (data, nalFlags) in encoded)
                    {
                        // Every packet from one captured frame is stamped at send time, not at
                        // capture time.
                        var timestamp = _encoder.GetTimestampMs();

                        // Build the full packet: VideoFrameHeader + H264 NALs
                        var packet = VideoFrameHeader.BuildFrame(
                            nalFlags,
                            timestamp,
                            _sequenceNumber++,
                            data);

                        // When the channel is full this waits for the sender, so no packet is
                        // dropped and the stream stays decodable.
                        await FrameChannel.Writer.WriteAsync(packet, ct);
                    }

                    frameCount++;

                    if (frameCount == 1)
                        DebugLog.Log("Capture", $"First frame encoded! pixels={pixels.Length} bytes, packets={encoded.Count}");
                    if (frameCount % 300 == 0)
                        DebugLog.Log("Capture", $"Frames: {frameCount}, seq={_sequenceNumber}");
                }
                else
                {
                    if (frameCount == 0)
                        DebugLog.Log("Capture", "WARNING: CaptureFrame returned null (first attempt)");
                }

                // Frame timing
                var elapsed = DateTime.UtcNow - frameStart;
                // The sleep fills the remainder of one frame period: at 30 fps the target is 33.3
                // ms, so after a 20 ms capture and encode the loop waits 13 ms. A slower frame is
                // not made up later.
                var targetMs = 1000.0 / _targetFps;
                var sleepMs = targetMs - elapsed.TotalMilliseconds;
                if (sleepMs > 0)
                {
                    await Task.Delay((int)sleepMs, ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            InitError = ex.Message;
            DebugLog.Error("Capture", $"Fatal error in capture loop", ex);
            // This sets false only if init had not already reported success; a later fatal error
            // leaves true in place.
            _initTcs.TrySetResult(false);
        }
        finally
        {
            DebugLog.Log("Capture", $"Capture loop ended. Total frames: {frameCount}");
            _encoder?.Dispose();
            _encoder = null;
            _duplicator?.Dispose();
            _duplicator = null;
        }
    }

    public string? InitError { get; private set; }

    private static void FitToMax(ref int w, ref int h, int maxW, int maxH)
    {
        // A single ratio keeps the aspect: 2560×1440 into 1920×1080 gives 0.75, which yields
        // 1920×1080; a size that already fits keeps ratio 1.
        var ratio = Math.Min(1.0, Math.Min((double)maxW / w, (double)maxH / h));
        w = (int)(w * ratio);
        h = (int)(h * ratio);
        // Ensure even dimensions (required by H264)
        w = w & ~1;
        h = h & ~1;
    }

    public void Dispose()
    {
        Stop();
    }
}
