/*
 * Launches a built helper program through dotnet and reads its standard output until a line
 * reading ready. Each key=value line before that is kept in Info, so tests can learn values such
 * as ports. Dispose kills the process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace JalteTec.Tests
{
    /// <summary>
    /// Starts one of the stand-ins in stubs/ (a .NET program built by JalteTec.sln) and reads
    /// what it prints before "ready": lines "key=value", such as "port=41234".
    /// </summary>
    public sealed class Stub : IDisposable
    {
        readonly Process process;
        public readonly Dictionary<string, string> Info = new Dictionary<string, string>();

        public static string Root
        {
            get
            {
                // Walks up parent folders from the test binaries until one contains the solution
                // file.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "JalteTec.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
                return dir;
            }
        }

        public Stub(string name, string args)
        {
            // Expects the Debug net10.0 build under stubs/<name>.
            string dll = Path.Combine(Root, "stubs", name, "bin", "Debug", "net10.0", name + ".dll");
            if (!File.Exists(dll)) throw new FileNotFoundException("stand-in not built (dotnet build JalteTec.sln)", dll);
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            process = Process.Start(info);
            string line;
            // The constructor blocks until ready appears or output ends. Lines with no = or a
            // leading = are ignored, and a repeated key keeps its last value.
            while ((line = process.StandardOutput.ReadLine()) != null && line != "ready")
            {
                int eq = line.IndexOf('=');
                if (eq > 0) Info[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            // A null line means output closed before ready, so startup failed.
            if (line == null) throw new InvalidOperationException("stand-in " + name + " ended before it was ready");
        }

        public int Port(string key = "port") { return int.Parse(Info[key]); }

        public void Dispose()
        {
            // Kill can throw if the process exits at that moment. The error is swallowed so the
            // handle is still released.
            try { if (!process.HasExited) process.Kill(); } catch { }
            process.Dispose();
        }
    }
}
