/*
 * Records a stream of JPEG images into an H.264 MP4 at a fixed 854x480, 15 frames per second,
 * through a Media Foundation sink writer. Callers submit frames from any thread into a two-slot
 * channel that drops the oldest entry. A background loop, started by the constructor, wakes on a
 * periodic timer, decodes the newest queued JPEG into a letterboxed RGB32 buffer, and writes it as
 * one sample; it repeats the last image while submissions stay fresh. CreateAsync waits until that
 * loop has opened the writer. StopAsync completes the channel, cancels the timer and awaits the
 * loop, which finalizes the file and renames it from a temporary sibling.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;
using DrawingDrawing2D = System.Drawing.Drawing2D;
using Vortice.MediaFoundation;

namespace Norvaro.Recording;

/// <summary>
/// Gravador local em Media Foundation para quadros JPEG.
/// O MP4 final usa H.264 decodificável por players comuns.
/// </summary>
public sealed class H264Mp4Recorder : IAsyncDisposable
{
    public const int VideoWidth = 854;
    public const int VideoHeight = 480;
    public const int FramesPerSecond = 15;
    public const int VideoBitrate = 500_000;

    /// <summary>
    /// 512 MiB, checked once at creation and again every DiskCheckIntervalFrames written frames.
    /// </summary>
    private const long MinimumFreeDiskBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Media Foundation sample times are in 100-nanosecond units, so one second is ten million
    /// ticks.
    /// </summary>
    private const long MediaFoundationTicksPerSecond = 10_000_000;
    /// <summary>
    /// 15 * 10 = 150 frames, so the disk is rechecked about every ten seconds of recorded video.
    /// </summary>
    private const int DiskCheckIntervalFrames = FramesPerSecond * 10;
    private static readonly Guid H264VideoFormat = new("34363248-0000-0010-8000-00AA00389B71");

    /// <summary>
    /// With capacity 2 and DropOldest, a writer never waits; if submissions outpace the loop, only
    /// the two most recent frames are kept, and the loop ends up encoding just the newest.
    /// </summary>
    private readonly Channel<byte[]> _frames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
        SingleWriter = false
    });
    private readonly CancellationTokenSource _stopCancellation = new();
    /// <summary>
    /// Completed by the loop once the sink writer is ready, or faulted if startup fails;
    /// continuations run asynchronously so CreateAsync does not resume on the worker thread.
    /// </summary>
    private readonly TaskCompletionSource _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task _worker;
    private readonly string _temporaryPath;
    private Exception? _failure;
    private int _frameCount;
    /// <summary>
    /// Stopwatch timestamp of the last accepted submission; zero means nothing was submitted yet,
    /// which the loop treats as not fresh.
    /// </summary>
    private long _lastFrameSubmittedAt;
    /// <summary>
    /// Flags are ints so they can be read with Volatile and swapped with Interlocked from any
    /// thread.
    /// </summary>
    private int _paused;
    private int _stopRequested;

    private H264Mp4Recorder(string path)
    {
        Path = path;
        // For example, "videos\aula.mp4" gets the temporary name "videos\aula.gravando.mp4" in the
        // same directory; CreateAsync passes a full path whose directory it has already created.
        _temporaryPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(path)!,
            System.IO.Path.GetFileNameWithoutExtension(path) + ".gravando.mp4");
        _worker = Task.Run(RecordLoopAsync);
    }

    public event Action<Exception>? Faulted;

    public string Path { get; }
    public bool IsPaused => Volatile.Read(ref _paused) != 0;
    public int FrameCount => Volatile.Read(ref _frameCount);
    /// <summary>
    /// Derived from written frames rather than wall-clock time: 45 frames / 15 = 3 seconds, so
    /// paused or stale periods add nothing.
    /// </summary>
    public TimeSpan RecordedDuration =>
        TimeSpan.FromSeconds(FrameCount / (double)FramesPerSecond);

    public long FileSizeBytes
    {
        get
        {
            // While recording, this is the size of the temporary file; after the rename it is the
            // final file's size, and 0 when neither exists.
            var target = File.Exists(_temporaryPath) ? _temporaryPath : Path;
            return File.Exists(target) ? new FileInfo(target).Length : 0;
        }
    }

    public static async Task<H264Mp4Recorder> CreateAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = System.IO.Path.GetFullPath(path);
        if (!string.Equals(System.IO.Path.GetExtension(fullPath), ".mp4", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A gravação deve usar a extensão .mp4.", nameof(path));

        Directory.CreateDirectory(
            System.IO.Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("O destino da gravação é inválido.", nameof(path)));
        // The space check runs before any worker starts, so a nearly full drive fails at once with
        // an IOException.
        EnsureDiskSpace(fullPath);

        var recorder = new H264Mp4Recorder(fullPath);
        try
        {
            // Cancellation only stops this wait; the catch disposes the recorder, which stops the
            // worker, and since no frame was written the temporary file is deleted.
            await recorder._ready.Task.WaitAsync(cancellationToken);
            return recorder;
        }
        catch
        {
            await recorder.DisposeAsync();
            throw;
        }
    }

    public void SubmitJpegFrame(byte[] jpegFrame)
    {
        ArgumentNullException.ThrowIfNull(jpegFrame);
        // Empty arrays and frames arriving after StopAsync are silently ignored.
        if (jpegFrame.Length == 0 || Volatile.Read(ref _stopRequested) != 0) return;
        // Freshness is driven by this timestamp, not by the channel: the loop keeps re-encoding
        // the last decoded image as long as some submission arrived within the last second.
        Volatile.Write(ref _lastFrameSubmittedAt, Stopwatch.GetTimestamp());
        // The frame is copied so later changes to the caller's array cannot alter a queued frame.
        _frames.Writer.TryWrite(jpegFrame.ToArray());
    }

    /// <summary>
    /// Pausing only skips writing; sample times come from FrameCount, so the video resumes with the
    /// next frame number and leaves no gap for the paused time.
    /// </summary>
    public void Pause() => Interlocked.Exchange(ref _paused, 1);
    public void Resume() => Interlocked.Exchange(ref _paused, 0);

    public async Task StopAsync()
    {
        // Only the first call completes the channel and cancels; later calls, including
        // DisposeAsync after StopAsync, just await the same worker and rethrow the stored failure.
        if (Interlocked.Exchange(ref _stopRequested, 1) == 0)
        {
            _frames.Writer.TryComplete();
            // Cancelling ends WaitForNextTickAsync with OperationCanceledException, which the loop
            // treats as a normal stop; frames still queued at that point are not encoded.
            _stopCancellation.Cancel();
        }

        await _worker;
        if (_failure is not null)
            throw new IOException("A gravação não pôde ser concluída.", _failure);
    }

    public async ValueTask DisposeAsync()
    {
        // The IOException from a failed recording is swallowed here, so callers who need it must
        // call StopAsync themselves or subscribe to Faulted.
        try { await StopAsync(); }
        catch (IOException) { }
        finally { _stopCancellation.Dispose(); }
    }

    private async Task RecordLoopAsync()
    {
        IMFSinkWriter? writer = null;
        var mediaFoundationStarted = false;
        int streamIndex = 0;
        byte[]? previousFrame = null;

        try
        {
            // Removes a leftover temporary file before the sink writer creates a new one at this
            // path.
            DeleteIfExists(_temporaryPath);
            MediaFactory.MFStartup().CheckError();
            mediaFoundationStarted = true;
            writer = CreateSinkWriter(_temporaryPath, out streamIndex);
            _ready.TrySetResult();

            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1d / FramesPerSecond));
            while (await timer.WaitForNextTickAsync(_stopCancellation.Token))
            {
                // Drains the channel, decoding each JPEG, and keeps only the last result; a JPEG
                // that fails to decode throws and ends the recording through the general catch.
                while (_frames.Reader.TryRead(out var jpegFrame))
                    previousFrame = ConvertJpegToTopDownRgb32(jpegFrame);

                var submittedAt = Volatile.Read(ref _lastFrameSubmittedAt);
                // If the last submission was 1.5 s ago, the frame is not fresh, so a stalled
                // source stops the video from growing instead of repeating a frozen image.
                var frameIsFresh = submittedAt != 0
                    && Stopwatch.GetElapsedTime(submittedAt) <= TimeSpan.FromSeconds(1);

                if (previousFrame is not null && !IsPaused && frameIsFresh)
                {
                    var frameNumber = FrameCount;
                    // At 150, 300 and so on the space is rechecked; a throw ends the recording,
                    // and the finally block still finalizes the file.
                    if (frameNumber > 0 && frameNumber % DiskCheckIntervalFrames == 0)
                        EnsureDiskSpace(_temporaryPath);

                    // frameNumber is read before the increment, so the first sample gets time 0.
                    WriteFrame(writer, streamIndex, previousFrame, frameNumber);
                    Interlocked.Increment(ref _frameCount);
                }
            }
        }
        catch (OperationCanceledException) when (_stopCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Kept for StopAsync to wrap; if startup had not finished, CreateAsync also sees this
            // exception. Faulted is raised on the worker thread.
            _failure = exception;
            _ready.TrySetException(exception);
            Faulted?.Invoke(exception);
        }
        finally
        {
            // Covers a cancellation before the writer existed, so CreateAsync never waits forever
            // on _ready.
            if (!_ready.Task.IsCompleted)
                _ready.TrySetException(new IOException("O codificador de vídeo não pôde ser iniciado."));
            if (writer is not null)
            {
                // Finalize completes the MP4; its error is recorded only if no earlier failure was
                // kept, because of the ??=.
                try { writer.Finalize(); }
                catch (Exception exception) { _failure ??= exception; }
                finally { writer.Dispose(); }
            }
            // MFShutdown runs only when MFStartup succeeded.
            if (mediaFoundationStarted)
            {
                try { MediaFactory.MFShutdown().CheckError(); }
                catch (Exception exception) { _failure ??= exception; }
            }

            try
            {
                // After a failure with frames written, neither branch runs, so the temporary file
                // stays on disk; it is deleted only when nothing was recorded.
                if (_failure is null && FrameCount > 0 && File.Exists(_temporaryPath))
                    File.Move(_temporaryPath, Path, overwrite: true);
                else if (FrameCount == 0)
                    DeleteIfExists(_temporaryPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _failure ??= exception;
            }
        }
    }

    /// <summary>
    /// The output type is H.264 with the bitrate, size, rate and square pixels; the input is
    /// uncompressed RGB32 of the same size, and the sink writer places the encoder between them.
    /// </summary>
    private static IMFSinkWriter CreateSinkWriter(string path, out int streamIndex)
    {
        using var sinkAttributes = MediaFactory.MFCreateAttributes(2);
        sinkAttributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u).CheckError();
        sinkAttributes.Set(SinkWriterAttributeKeys.DisableThrottling, 1u).CheckError();

        // If any later setup step throws, the writer is disposed before rethrowing, so callers
        // only ever receive a writer on which BeginWriting succeeded.
        var writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, sinkAttributes);
        try
        {
            using var outputType = MediaFactory.MFCreateMediaType();
            outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            outputType.Set(MediaTypeAttributeKeys.Subtype, H264VideoFormat).CheckError();
            outputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)VideoBitrate).CheckError();
            outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
            MediaFactory.MFSetAttributeSize(
                outputType, MediaTypeAttributeKeys.FrameSize, VideoWidth, VideoHeight).CheckError();
            MediaFactory.MFSetAttributeRatio(
                outputType, MediaTypeAttributeKeys.FrameRate, FramesPerSecond, 1).CheckError();
            MediaFactory.MFSetAttributeRatio(
                outputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1).CheckError();
            streamIndex = writer.AddStream(outputType);

            using var inputType = MediaFactory.MFCreateMediaType();
            inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32).CheckError();
            inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
            // The stride is 4 bytes per pixel: 854*4 = 3416 bytes per row, which matches the
            // buffer that ConvertJpegToTopDownRgb32 builds.
            inputType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(VideoWidth * 4)).CheckError();
            MediaFactory.MFSetAttributeSize(
                inputType, MediaTypeAttributeKeys.FrameSize, VideoWidth, VideoHeight).CheckError();
            MediaFactory.MFSetAttributeRatio(
                inputType, MediaTypeAttributeKeys.FrameRate, FramesPerSecond, 1).CheckError();
            MediaFactory.MFSetAttributeRatio(
                inputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1).CheckError();
            writer.SetInputMediaType(streamIndex, inputType, null);
            writer.BeginWriting();
            return writer;
        }
        catch
        {
            writer.Dispose();
            throw;
        }
    }

    private static void WriteFrame(
        IMFSinkWriter writer,
        int streamIndex,
        byte[] frame,
        int frameNumber)
    {
        // Sized exactly to the frame: 854 * 480 * 4 = 1,639,680 bytes.
        using var buffer = MediaFactory.MFCreateMemoryBuffer(frame.Length);
        buffer.Lock(out var destination, out _, out _);
        try
        {
            Marshal.Copy(frame, 0, destination, frame.Length);
        }
        finally
        {
            buffer.Unlock();
        }
        // Without setting CurrentLength the buffer would report no valid data to the encoder.
        buffer.CurrentLength = frame.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // Frame 30 gives 30 * 10,000,000 / 15 = 20,000,000 ticks, which is 2 s; multiplying first
        // in long keeps the time exact, while the duration truncates to 666,666 ticks.
        sample.SampleTime = frameNumber * MediaFoundationTicksPerSecond / FramesPerSecond;
        sample.SampleDuration = MediaFoundationTicksPerSecond / FramesPerSecond;
        writer.WriteSample(streamIndex, sample);
    }

    private static byte[] ConvertJpegToTopDownRgb32(byte[] jpegFrame)
    {
        using var input = new MemoryStream(jpegFrame, writable: false);
        // With validateImageData set, invalid JPEG data makes this call throw.
        using var source = Drawing.Image.FromStream(input, useEmbeddedColorManagement: false,
            validateImageData: true);
        using var canvas = new Drawing.Bitmap(VideoWidth, VideoHeight,
            DrawingImaging.PixelFormat.Format32bppRgb);
        using (var graphics = Drawing.Graphics.FromImage(canvas))
        {
            graphics.Clear(Drawing.Color.Black);
            // SourceCopy overwrites the black background instead of blending with it.
            graphics.CompositingMode = DrawingDrawing2D.CompositingMode.SourceCopy;
            graphics.CompositingQuality = DrawingDrawing2D.CompositingQuality.HighSpeed;
            graphics.InterpolationMode = DrawingDrawing2D.InterpolationMode.Bilinear;
            graphics.PixelOffsetMode = DrawingDrawing2D.PixelOffsetMode.HighSpeed;
            graphics.SmoothingMode = DrawingDrawing2D.SmoothingMode.None;

            // The image is fitted inside the frame and centered: a 640x480 source gets scale
            // min(1.334, 1.0) = 1.0, is drawn at 640x480, and sits at left = 107, top = 0, with
            // black bars on both sides.
            var scale = Math.Min(
                VideoWidth / (double)source.Width,
                VideoHeight / (double)source.Height);
            // Math.Max keeps a very thin source from rounding down to a zero-sized rectangle.
            var drawnWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            var drawnHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            var left = (VideoWidth - drawnWidth) / 2;
            var top = (VideoHeight - drawnHeight) / 2;
            graphics.DrawImage(source, new Drawing.Rectangle(left, top, drawnWidth, drawnHeight));
        }

        var bounds = new Drawing.Rectangle(0, 0, VideoWidth, VideoHeight);
        var data = canvas.LockBits(
            bounds, DrawingImaging.ImageLockMode.ReadOnly, DrawingImaging.PixelFormat.Format32bppRgb);
        try
        {
            const int stride = VideoWidth * 4;
            // 3,416 * 480 = 1,639,680 bytes, matching the DefaultStride set on the input type.
            var output = new byte[stride * VideoHeight];
            for (var row = 0; row < VideoHeight; row++)
            {
                // The row address is computed from the locked bitmap's stride, handling both its
                // positive and negative sign.
                var sourceRow = data.Stride >= 0
                    ? IntPtr.Add(data.Scan0, row * data.Stride)
                    : IntPtr.Add(data.Scan0, (VideoHeight - 1 - row) * -data.Stride);
                // Rows are written top-down because the RGB32 input type with a positive default
                // stride is treated by Media Foundation as top-down; copying them in reverse would
                // record the video upside down.
                var destinationRow = row * stride;
                // Copies exactly 3,416 bytes per row, leaving out any padding the locked bitmap
                // might have beyond that.
                Marshal.Copy(sourceRow, output, destinationRow, stride);
            }
            return output;
        }
        finally
        {
            canvas.UnlockBits(data);
        }
    }

    private static void EnsureDiskSpace(string path)
    {
        // A path with no drive root cannot be measured, so it fails instead of skipping the check.
        var root = System.IO.Path.GetPathRoot(path);
        if (string.IsNullOrWhiteSpace(root))
            throw new IOException("Não foi possível identificar a unidade da gravação.");
        var drive = new DriveInfo(root);
        if (drive.AvailableFreeSpace < MinimumFreeDiskBytes)
            throw new IOException("A gravação foi interrompida porque restam menos de 512 MB livres.");
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
