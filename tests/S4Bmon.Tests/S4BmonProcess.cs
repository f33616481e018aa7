using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace S4Bmon.Tests
{
    // Runs the built S4Bmon as the program that starts it does, on the Lync client stand-in
    // played from the script file that LYNC_STANDIN names.
    class S4BmonProcess : IDisposable
    {
        /// <summary>
        /// Each instance gets a new name, so processes running side by side never read each other's
        /// script.
        /// </summary>
        readonly string script = Path.Combine(Path.GetTempPath(), "s4bmon-" + Guid.NewGuid() + ".txt");
        readonly BlockingCollection<string> output = new BlockingCollection<string>();
        readonly Process process;

        public S4BmonProcess(params string[] scriptLines)
        {
            // With no lines, no file is written, so S4Bmon finds no client until Write is called.
            if (scriptLines.Length > 0)
            {
                Write(scriptLines);
            }
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "S4Bmon.dll");
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.Environment["LYNC_STANDIN"] = script;
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) =>
            {
                // The null Data marks the end of the output.
                if (e.Data != null)
                {
                    output.Add(e.Data);
                }
            };
            process.BeginOutputReadLine();
        }

        // Writes the script whole, so that S4Bmon never reads half of it.
        public void Write(params string[] scriptLines)
        {
            // File.Move without overwrite throws if the script already exists, so Write works only
            // once for each instance.
            File.WriteAllLines(script + ".new", scriptLines);
            File.Move(script + ".new", script);
        }

        // The lines S4Bmon writes up to the given one, which is the last of them.
        public List<string> ReadUntil(string last)
        {
            List<string> lines = new List<string>();
            Stopwatch watch = Stopwatch.StartNew();
            string line;
            do
            {
                // The 10 s limit covers the whole call, not each line.
                int timeLeft = Math.Max(0, 10000 - (int)watch.ElapsedMilliseconds);
                Assert.True(output.TryTake(out line, timeLeft), "no line " + last + " in 10 s after:\n" + string.Join("\n", lines));
                lines.Add(line);
            }
            while (line != last);
            return lines;
        }

        // Types the line, or closes the input where it is null, and checks that S4Bmon ends well.
        public void End(string typed)
        {
            if (typed == null)
            {
                process.StandardInput.Close();
            }
            else
            {
                process.StandardInput.WriteLine(typed);
            }
            Assert.True(process.WaitForExit(5000), "S4Bmon did not end");
            Assert.Equal(0, process.ExitCode);
        }

        public void Dispose()
        {
            // A test that failed leaves S4Bmon running, and it is killed here.
            if (!process.HasExited)
            {
                process.Kill();
            }
            File.Delete(script);
        }
    }
}
