/*
 * End-to-end tests that start the built VideoHost.dll through dotnet as a child process for each
 * command-line mode and check its exit code, standard output and standard error. Run is the one
 * launcher: it pipes optional bytes to standard input and returns output as both bytes and UTF-8
 * text. SyntheticFrames is an xUnit class fixture, so its two synthetic runs happen once and
 * JobTests shares its folder; the decode test reads the .frames files those runs wrote, and piping
 * --stream output into --decode checks those two modes against each other.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Connect.VideoHost.Tests;

/// <summary>Runs both synthetic tests once, into one folder, for the tests that read their files.</summary>
public sealed class SyntheticFrames
{
    /// <summary>
    /// A new GUID per fixture keeps each test run's files in a separate temporary folder.
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "videohost-" + Guid.NewGuid());
    public (int Code, string Output) Software { get; }
    public (int Code, string Output) Hardware { get; }

    public SyntheticFrames()
    {
        // The software run comes first; both runs write into the same folder, and only the exit
        // code and text output are kept.
        var software = JobTests.Run($"--synthetic-test {Directory}");
        var hardware = JobTests.Run($"--synthetic-test {Directory} --hardware");
        Software = (software.Code, software.Text);
        Hardware = (hardware.Code, hardware.Text);
    }
}

/// <summary>Each job of the program, started as a user starts it.</summary>
public class JobTests(SyntheticFrames synthetic) : IClassFixture<SyntheticFrames>
{
    internal static (int Code, byte[] Output, string Text, string Error) Run(string arguments, byte[]? input = null, int holdInputMs = 0)
    {
        // Runs the program from the test output folder, so VideoHost.dll must be built alongside
        // the tests.
        var start = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "VideoHost.dll")} {arguments}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        var output = new MemoryStream();
        // Standard output and error are read in the background before any input is written, so the
        // child cannot stall on a full pipe while the test is still writing.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        var error = process.StandardError.ReadToEndAsync();
        try { if (input != null) process.StandardInput.BaseStream.Write(input); }
        catch (IOException) { } // the program stopped reading
        // Standard input stays open for holdInputMs before it is closed; the stream tests hold it
        // for 2000 ms.
        Thread.Sleep(holdInputMs);
        try { process.StandardInput.Close(); } catch (IOException) { }
        process.WaitForExit();
        // Waiting on the copy after the exit ensures every output byte is in the buffer before it
        // is returned.
        copy.Wait();
        var bytes = output.ToArray();
        return (process.ExitCode, bytes, System.Text.Encoding.UTF8.GetString(bytes), error.Result);
    }

    [Fact]
    public void NoModePrintsThePrototypeNotice()
    {
        // With no arguments the program exits 0 and writes its notice to standard error.
        var run = Run("");
        Assert.Equal(0, run.Code);
        Assert.Contains("Video engine prototype; no capture started.", run.Error);
    }

    [Fact]
    public void ProbeListsHardwareAndSystemEncoders()
    {
        var run = Run("--probe");
        Assert.Equal(0, run.Code);
        Assert.Contains("Hardware: ", run.Text);
        Assert.Contains("System: ", run.Text);
    }

    [Fact]
    public void ApiPrintsMembersOrMissing()
    {
        // One known type and one unknown: the known one is printed with its full namespace and
        // members, the unknown as a Missing line.
        var run = Run("--api IMFTransform NoSuchType");
        Assert.Equal(0, run.Code);
        Assert.Contains("Vortice.MediaFoundation.IMFTransform", run.Text);
        Assert.Contains("ProcessOutput", run.Text);
        Assert.Contains("Missing NoSuchType", run.Text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SyntheticTestEncodesWithKeyframesAtStartAndRecovery(bool hardware)
    {
        // Results come from the fixture, so both cases check runs made once: 120 encoded frames
        // with exactly 2 keyframes and a .frames file per mode.
        var (code, output) = hardware ? synthetic.Hardware : synthetic.Software;
        Assert.Equal(0, code);
        var json = JsonDocument.Parse(output).RootElement;
        Assert.Equal(hardware, json.GetProperty("hardware").GetBoolean());
        Assert.Equal(120, json.GetProperty("encodedFrames").GetInt32());
        Assert.Equal(2, json.GetProperty("keyFrames").GetInt32());
        Assert.True(File.Exists(Path.Combine(synthetic.Directory, (hardware ? "hardware" : "software") + ".frames")));
    }

    [Fact]
    public void DecodeTestDecodesBothModesAndFailsOnTruncatedFrames()
    {
        // Expects one JSON line per mode, both with the same recoveryKeyFrame value, and a PNG
        // written for the hardware run.
        var run = Run($"--decode-test {synthetic.Directory}");
        Assert.Equal(0, run.Code);
        var lines = run.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.All(lines, line => Assert.Equal(20_333_333, JsonDocument.Parse(line).RootElement.GetProperty("recoveryKeyFrame").GetInt64()));
        Assert.True(File.Exists(Path.Combine(synthetic.Directory, "hardware.png")));

        // A fresh folder holding only the first half of software.frames must make the decode test
        // exit 1.
        var truncated = Directory.CreateTempSubdirectory().FullName;
        var frames = File.ReadAllBytes(Path.Combine(synthetic.Directory, "software.frames"));
        File.WriteAllBytes(Path.Combine(truncated, "software.frames"), frames[..(frames.Length / 2)]);
        Assert.Equal(1, Run($"--decode-test {truncated}").Code);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void StreamedDesktopDecodesToPictures(int hardware)
    {
        // Streams 320x240 at 3000000 with standard input held open for 2000 ms, then feeds the
        // captured bytes to --decode 3, which must yield three BGRA pictures of 320 * 240 * 4 =
        // 307,200 bytes each.
        var stream = Run($"--stream 320 240 3000000 {hardware}", holdInputMs: 2000);
        Assert.Equal(0, stream.Code);
        var decode = Run("--decode 3", stream.Output);
        Assert.Equal(0, decode.Code);
        Assert.Equal(3 * 320 * 240 * 4, decode.Output.Length);
    }

    [Fact]
    public void StreamAndDecodeReportFailures()
    {
        // An odd width makes stream exit 2 with its fallback notice, and text that is not a video
        // stream makes decode exit 2 as well.
        var stream = Run("--stream 321 240 3000000 0");
        Assert.Equal(2, stream.Code);
        Assert.Contains("Video engine unavailable; return to compatibility mode.", stream.Error);
        var decode = Run("--decode 3", "not a video stream"u8.ToArray());
        Assert.Equal(2, decode.Code);
        Assert.Contains("Video decoding unavailable.", decode.Error);
    }
}
