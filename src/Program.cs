/*
 * Dispatches on command-line arguments to the decoder pipe, the decoder test, the desktop stream,
 * the synthetic encoder test, an API listing or an encoder probe. Each Media Foundation mode pairs
 * MFStartup with MFShutdown in a finally block. The production modes print a short message and
 * exit with 2 on any failure. The test modes print the full exception and exit with 1.
 */
using Vortice.MediaFoundation;
namespace Connect.VideoHost;

static class Program
{
    static int Main(string[] args)
    {
        // The decode, stream and synthetic-test modes are chosen only by exact argument counts and
        // a first argument that matches.
        if (args.Length == 2 && args[0] == "--decode")
        {
            MediaFactory.MFStartup(false).CheckError();
            try { return DecodePipe.Run(int.Parse(args[1])); }
            catch { Console.Error.WriteLine("Video decoding unavailable."); return 2; }
            finally { MediaFactory.MFShutdown(); }
        }
        if (args.Length == 2 && args[0] == "--decode-test")
        {
            MediaFactory.MFStartup(false).CheckError();
            try { return DecoderTest.Run(args[1]); }
            catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
            finally { MediaFactory.MFShutdown(); }
        }

        if (args.Length == 5 && args[0] == "--stream")
        {
            // DPI awareness is set before Media Foundation starts.
            DesktopStream.SetProcessDPIAware();
            MediaFactory.MFStartup(false).CheckError();
            try { return DesktopStream.Run(int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4])); }
            catch { Console.Error.WriteLine("Video engine unavailable; return to compatibility mode."); return 2; }
            finally { MediaFactory.MFShutdown(); }
        }
        if (args.Length >= 2 && args[0] == "--synthetic-test")
        {
            MediaFactory.MFStartup(false).CheckError();
            try { return SyntheticTest.Run(args[1], args.Contains("--hardware")); }
            catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
            finally { MediaFactory.MFShutdown(); }
        }

        // The API listing is chosen when the flag appears anywhere among the arguments, and every
        // argument after the first is treated as a Vortice type name.
        if (args.Contains("--api"))
        {
            var asm = typeof(IMFTransform).Assembly;
            foreach (var name in args.Skip(1))
            {
                var t = asm.GetType("Vortice.MediaFoundation." + name);
                Console.WriteLine(t?.FullName ?? "Missing " + name);
                if (t is not null) foreach (var member in t.GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)) Console.WriteLine(member);
            }
            return 0;
        }
        if (args.Contains("--probe"))
        {
            MediaFactory.MFStartup(false).CheckError();
            try
            {
                // HARDWARE | SORTANDFILTER, then SYNCMFT | SORTANDFILTER
                foreach (var flags in new uint[] { 0x44, 0x41 })
                using (var activates = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, null, new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 }))
                {
                    // Each activation object is disposed after its name is printed.
                    foreach (var a in activates) { Console.WriteLine((flags == 0x44 ? "Hardware: " : "System: ") + a.GetString(TransformAttributeKeys.MftFriendlyNameAttribute)); a.Dispose(); }
                }
                return 0;
            }
            finally { MediaFactory.MFShutdown(); }
        }
        // Unrecognized arguments fall through to here and still exit with 0.
        Console.Error.WriteLine("Video engine prototype; no capture started.");
        return 0;
    }
}
