using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Cli.Tests
{
    /// <summary>
    /// Runs bin/Debug/selrizo-cli.exe under Mono as its own process, in a fresh workspace folder
    /// with its own config folder, and deletes the folder afterwards.
    /// </summary>
    public abstract class CliProcess : IDisposable
    {
        internal static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(CliProcess).Assembly.Location), "selrizo-cli.exe");
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "selrizo-cli-tests-" + Guid.NewGuid().ToString("N"));

        protected CliProcess()
        {
            Directory.CreateDirectory(Dir);
            Write("vba_project.json", "{\"HostFile\":\"" + Path.Combine(Dir, "book.xlsm") + "\",\"HostType\":\"excel\"}");
        }

        protected string Write(string relativePath, string text)
        {
            string path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        protected (int Code, string Output) Run(params string[] args)
        {
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")))
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, ".config");
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error.Wait();
                return (process.ExitCode, output);
            }
        }

        /// <summary>The last line of the output, read as JSON.</summary>
        protected static JObject Json((int Code, string Output) run)
        {
            return JObject.Parse(run.Output.Trim().Split('\n').Last());
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
