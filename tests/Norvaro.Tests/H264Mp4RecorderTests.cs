/*
 * Checks the H264Mp4Recorder end to end. It feeds the recorder a JPEG frame every 40 ms, then
 * inspects the finished file with the external ffprobe and ffmpeg tools. Each test gets its own
 * temporary folder, so checks on which files exist see only that test's output. SubmitForAsync
 * supplies a 640x480 picture, red on top and blue below. Run captures a tool's standard output as
 * bytes, and IsColor reads one pixel from ffmpeg's raw rgb24 dump of the first frame.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using Norvaro.Recording;

namespace Norvaro.Tests;

public sealed class H264Mp4RecorderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder, which Dispose
    /// deletes with its contents.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("norvaro-recording-");

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public async Task FramesBecomeAnUprightLetterboxedH264Mp4()
    {
        var path = Path.Combine(_folder.FullName, "sessao.mp4");
        // await using disposes the recorder even when an assertion below throws.
        await using var recorder = await H264Mp4Recorder.CreateAsync(path);

        await SubmitForAsync(recorder, TimeSpan.FromSeconds(1));
        await recorder.StopAsync();

        Assert.True(File.Exists(path));
        // The intermediate ".gravando.mp4" name must be gone once StopAsync returns.
        Assert.False(File.Exists(Path.Combine(_folder.FullName, "sessao.gravando.mp4")));
        // One second of 40 ms submissions is at most about 25 frames, so 30 leaves slack, and at
        // least one frame must reach the file.
        Assert.InRange(recorder.FrameCount, 1, 30);
        // Duration is frame count over 15 fps: for example, 12 frames gives 0.8 s.
        Assert.Equal(TimeSpan.FromSeconds(recorder.FrameCount / 15d), recorder.RecordedDuration);
        // ffprobe prints codec, width, height, frame rate and decoded frame count as one CSV line,
        // and the count must match the recorder's own.
        Assert.Equal(
            $"h264,854,480,15/1,{recorder.FrameCount}",
            System.Text.Encoding.ASCII.GetString(Run("ffprobe", "-v error -select_streams v:0 -count_frames -show_entries stream=codec_name,width,height,r_frame_rate,nb_read_frames -of csv=p=0", path)).Trim());

        // The 4:3 frame is red above and blue below, drawn at 640x480 in the middle of 854x480.
        var rgb = Run("ffmpeg", "-v error -i", path, "-frames:v 1 -f rawvideo -pix_fmt rgb24 -");
        // x 427 is the middle of the 854-wide frame; y 60 and y 420 fall in the top and bottom
        // halves of the 480 rows.
        Assert.True(IsColor(rgb, 427, 60, Color.Red), "top");
        Assert.True(IsColor(rgb, 427, 420, Color.Blue), "bottom");
        // Centring 640 in 854 places the picture at x 107 to 747, so x 40 and x 814 lie in the
        // black bars.
        Assert.True(IsColor(rgb, 40, 240, Color.Black), "left border");
        Assert.True(IsColor(rgb, 814, 240, Color.Black), "right border");
    }

    [Fact]
    public async Task PausedRecorderCountsNoFramesUntilResumed()
    {
        await using var recorder = await H264Mp4Recorder.CreateAsync(Path.Combine(_folder.FullName, "pausa.mp4"));

        recorder.Pause();
        await SubmitForAsync(recorder, TimeSpan.FromMilliseconds(500));
        // Frames submitted while paused must not be counted.
        Assert.Equal(0, recorder.FrameCount);

        recorder.Resume();
        await SubmitForAsync(recorder, TimeSpan.FromMilliseconds(500));
        await recorder.StopAsync();
        Assert.True(recorder.FrameCount > 0);
    }

    [Fact]
    public async Task RunWithoutFramesLeavesNoFile()
    {
        var recorder = await H264Mp4Recorder.CreateAsync(Path.Combine(_folder.FullName, "vazia.mp4"));

        // The recorder runs briefly with no input before stopping, and neither a final nor an
        // intermediate file may remain.
        await Task.Delay(200);
        await recorder.StopAsync();

        Assert.Empty(_folder.GetFiles());
    }

    [Fact]
    public async Task PathWithoutMp4ExtensionIsRefused()
        => await Assert.ThrowsAsync<ArgumentException>(
            () => H264Mp4Recorder.CreateAsync(Path.Combine(_folder.FullName, "sessao.avi")));

    [Fact]
    public async Task FrameThatIsNotJpegFaultsTheRecording()
    {
        var recorder = await H264Mp4Recorder.CreateAsync(Path.Combine(_folder.FullName, "falha.mp4"));
        // TrySetResult keeps the first reported exception and ignores later raises instead of
        // throwing.
        var faulted = new TaskCompletionSource<Exception>();
        recorder.Faulted += exception => faulted.TrySetResult(exception);

        // UTF-8 text bytes, which cannot decode as an image.
        recorder.SubmitJpegFrame("isto não é um JPEG"u8.ToArray());

        // Throws TimeoutException if Faulted is not raised within 5 seconds.
        await faulted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // After a fault, stopping reports the failure as an IOException.
        await Assert.ThrowsAsync<IOException>(recorder.StopAsync);
    }

    private static async Task SubmitForAsync(H264Mp4Recorder recorder, TimeSpan duration)
    {
        // The same encoded bytes are reused for every submission.
        var frame = DrawJpeg();
        var clock = Stopwatch.StartNew();
        // The loop is bounded by wall-clock time, so the number of submissions depends on how long
        // each delay really takes.
        while (clock.Elapsed < duration)
        {
            recorder.SubmitJpegFrame(frame);
            await Task.Delay(40);
        }
    }

    private static byte[] DrawJpeg()
    {
        // A 4:3 picture, so fitting it into the 854x480 output leaves side bars.
        using var bitmap = new Bitmap(640, 480);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.FillRectangle(Brushes.Red, 0, 0, 640, 240);
            graphics.FillRectangle(Brushes.Blue, 0, 240, 640, 240);
        }
        using var jpeg = new MemoryStream();
        bitmap.Save(jpeg, ImageFormat.Jpeg);
        return jpeg.ToArray();
    }

    private static bool IsColor(byte[] rgb, int x, int y, Color expected)
    {
        // rgb24 stores 3 bytes per pixel, row by row, 854 pixels wide: (427, 60) gives
        // (60*854+427)*3 = 155001.
        var offset = (y * 854 + x) * 3;
        // A tolerance under 40 per channel absorbs the colour shifts of lossy JPEG and H.264
        // coding.
        return Math.Abs(rgb[offset] - expected.R) < 40
            && Math.Abs(rgb[offset + 1] - expected.G) < 40
            && Math.Abs(rgb[offset + 2] - expected.B) < 40;
    }

    private static byte[] Run(string program, string arguments, string path, string trailing = "")
    {
        // Quoting keeps a path with spaces as one argument, and the null-forgiving operator
        // assumes a process was started.
        using var process = Process.Start(new ProcessStartInfo(program, $"{arguments} \"{path}\" {trailing}")
        {
            RedirectStandardOutput = true,
        })!;
        using var output = new MemoryStream();
        // Standard output is read to the end before waiting, so a full pipe cannot stall the child
        // while the test waits for it to exit.
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        return output.ToArray();
    }
}
