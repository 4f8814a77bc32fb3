// Stand-in for Windows Media Foundation as the recorder reaches it through the Vortice.MediaFoundation
// package, which is not served here and needs Windows. Only the members H264Mp4Recorder calls; the sink
// writer hands the raw frames to Debian's ffmpeg (libx264), which writes the MP4.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

/// <summary>An HRESULT; negative codes are failures.</summary>
public readonly record struct Result(int Code)
{
    public static readonly Result Ok = new(0);

    public void CheckError()
    {
        if (Code < 0)
            throw new COMException($"Media Foundation falhou com 0x{Code:X8}.", Code);
    }
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
}

public static class VideoFormatGuids
{
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
    public static readonly Guid Subtype = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
    public static readonly Guid AvgBitrate = new("20332624-FB0D-4D9E-BD0D-CBF6786C102E");
    public static readonly Guid InterlaceMode = new("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");
    public static readonly Guid FrameSize = new("1652C33D-D6B2-4012-B834-72030849A37D");
    public static readonly Guid FrameRate = new("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
    public static readonly Guid PixelAspectRatio = new("C6376A1E-8D0A-4027-BE45-6D9A0AD39BB6");
    public static readonly Guid DefaultStride = new("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("A634A91C-822B-41B9-A494-4DE4643612B0");
    public static readonly Guid DisableThrottling = new("08B845D8-2B74-4AFE-9D53-BE16D2D5AE4F");
}

/// <summary>A key/value store of Guid keys, as Media Foundation's attribute holders are.</summary>
public class IMFAttributes : IDisposable
{
    private readonly Dictionary<Guid, object> _values = [];

    public Result Set(Guid key, uint value) => Store(key, value);
    public Result Set(Guid key, ulong value) => Store(key, value);
    public Result Set(Guid key, Guid value) => Store(key, value);

    internal T Get<T>(Guid key, T fallback) => _values.TryGetValue(key, out var value) ? (T)value : fallback;

    public void Dispose() => _values.Clear();

    private Result Store(Guid key, object value)
    {
        _values[key] = value;
        return Result.Ok;
    }
}

public sealed class IMFMediaType : IMFAttributes;

/// <summary>Unmanaged memory that the caller fills between Lock and Unlock.</summary>
public sealed class IMFMediaBuffer(int maxLength) : IDisposable
{
    private IntPtr _memory = Marshal.AllocHGlobal(maxLength);

    public int CurrentLength { get; set; }

    public void Lock(out IntPtr buffer, out int maxLengthOut, out int currentLength)
    {
        buffer = _memory;
        maxLengthOut = maxLength;
        currentLength = CurrentLength;
    }

    public void Unlock()
    {
    }

    internal byte[] ToArray()
    {
        var bytes = new byte[CurrentLength];
        Marshal.Copy(_memory, bytes, 0, CurrentLength);
        return bytes;
    }

    public void Dispose()
    {
        Marshal.FreeHGlobal(_memory);
        _memory = IntPtr.Zero;
    }
}

public sealed class IMFSample : IDisposable
{
    internal List<IMFMediaBuffer> Buffers { get; } = [];

    /// <summary>Start and length in 100-nanosecond units.</summary>
    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => Buffers.Add(buffer);

    public void Dispose() => Buffers.Clear();
}

/// <summary>
/// One video stream: BeginWriting starts ffmpeg reading raw RGB32 frames of the input type from its
/// standard input and encoding them as H.264 at the output type's bitrate into an MP4 at the path.
/// </summary>
public sealed class IMFSinkWriter(string path) : IDisposable
{
    private IMFMediaType? _outputType;
    private IMFMediaType? _inputType;
    private Process? _ffmpeg;
    private Task<string>? _ffmpegErrors;

    public int AddStream(IMFMediaType outputType)
    {
        _outputType = outputType;
        return 0;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputType, IMFAttributes? encodingParameters)
        => _inputType = inputType;

    public void BeginWriting()
    {
        var input = _inputType ?? throw new InvalidOperationException("O tipo de entrada não foi definido.");
        var output = _outputType ?? throw new InvalidOperationException("Nenhum fluxo foi adicionado.");
        var size = input.Get(MediaTypeAttributeKeys.FrameSize, 0UL);
        var rate = input.Get(MediaTypeAttributeKeys.FrameRate, 0UL);
        // Media Foundation reads RGB32 with a positive default stride as top-down rows, and with a
        // negative (or absent) one as bottom-up rows.
        var bottomUp = (int)input.Get(MediaTypeAttributeKeys.DefaultStride, 0u) <= 0;
        var arguments = string.Create(
            CultureInfo.InvariantCulture,
            $"-hide_banner -loglevel error -y -f rawvideo -pix_fmt bgr0 -s {size >> 32}x{(uint)size} " +
            $"-r {rate >> 32}/{(uint)rate} -i - {(bottomUp ? "-vf vflip " : "")}-c:v libx264 " +
            $"-b:v {output.Get(MediaTypeAttributeKeys.AvgBitrate, 0u)} -pix_fmt yuv420p -f mp4");

        var startInfo = new ProcessStartInfo("ffmpeg", [.. arguments.Split(' '), path])
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        _ffmpeg = Process.Start(startInfo)!;
        _ffmpegErrors = _ffmpeg.StandardError.ReadToEndAsync();
    }

    public void WriteSample(int streamIndex, IMFSample sample)
    {
        var input = (_ffmpeg ?? throw new InvalidOperationException("BeginWriting não foi chamado.")).StandardInput.BaseStream;
        foreach (var buffer in sample.Buffers)
            input.Write(buffer.ToArray());
    }

#pragma warning disable CS0465 // Media Foundation's own name for closing the file.
    public void Finalize()
#pragma warning restore CS0465
    {
        if (_ffmpeg is null)
            throw new InvalidOperationException("BeginWriting não foi chamado.");
        _ffmpeg.StandardInput.Close();
        _ffmpeg.WaitForExit();
        if (_ffmpeg.ExitCode != 0)
            throw new IOException($"ffmpeg terminou com o código {_ffmpeg.ExitCode}: {_ffmpegErrors!.Result.Trim()}");
    }

    public void Dispose()
    {
        if (_ffmpeg is { HasExited: false })
            _ffmpeg.Kill();
        _ffmpeg?.Dispose();
    }
}

public static class MediaFactory
{
    public static Result MFStartup() => Result.Ok;

    public static Result MFShutdown() => Result.Ok;

    public static IMFAttributes MFCreateAttributes(int initialSize) => new();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, object? byteStream, IMFAttributes? attributes)
        => new(url);

    public static IMFMediaType MFCreateMediaType() => new();

    /// <summary>Packs width and height into one 64-bit value, width in the high half.</summary>
    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height)
        => attributes.Set(key, ((ulong)width << 32) | height);

    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator)
        => attributes.Set(key, ((ulong)numerator << 32) | denominator);

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);

    public static IMFSample MFCreateSample() => new();
}
