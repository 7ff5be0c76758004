using System.Diagnostics;
using System.Linq;

namespace AudioConverter.Engine
{
    /// <summary>
    /// Stand-in for the bundled ffmpeg engine, which cannot be had here. It runs Debian's ffmpeg
    /// from PATH with the arguments it was given, quoted back the way ConversionEngine quotes
    /// them. Standard input, output and error are inherited, so "-progress pipe:1" lines and the
    /// error text reach the caller, and ffmpeg's exit code becomes this process's exit code.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // setpriv has ffmpeg killed when this process dies, so killing the engine to cancel
            // stops the conversion itself, as it does with the real engine.
            ProcessStartInfo info = new ProcessStartInfo("setpriv", "--pdeathsig KILL -- ffmpeg " + string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false
            };
            using (Process ffmpeg = Process.Start(info))
            {
                ffmpeg.WaitForExit();
                return ffmpeg.ExitCode;
            }
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
