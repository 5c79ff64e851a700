/*
 * Runs the worker end to end: each test copies its executable and zip library into a fresh folder
 * and starts it with a package path, an executable path and a name. It presses Return until the
 * worker exits, then checks the exit code and the files left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;
using Xunit;

namespace SYMETRO.Updater.Worker.Tests
{
    public class WorkerTests
    {
        // Starts a copy of the worker in a new folder, as Symetro NG does
        private static Process StartWorker(string app, params string[] args)
        {
            Directory.CreateDirectory(app);
            // The worker needs its zip library beside it; File.Copy throws if app already holds
            // either file.
            foreach (string file in new[] { "Updater.Worker.exe", "DotNetZip.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(app, file));
            return Process.Start(Path.Combine(app, "Updater.Worker.exe"), string.Join(" ", args));
        }

        private static void AnswerUntilExit(Process worker)
        {
            // Polls every 500 ms, and each poll that finds the worker still running sends one
            // Return key to answer any prompt.
            while (!worker.WaitForExit(500))
                Process.Start("xdotool", "key Return").WaitForExit();
        }

        [Fact]
        public void AppliesUpdate()
        {
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string app = Path.Combine(temp, "app");
            Directory.CreateDirectory(Path.Combine(app, "docs"));
            File.WriteAllText(Path.Combine(app, "docs", "notes.txt"), "stale");
            string pack = Path.Combine(temp, "pack.zip");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("docs/notes.txt", "new");
                // A parent-directory entry; the assertions expect it written neither into app nor
                // into temp.
                zip.AddEntry("../evil.txt", "evil");
                zip.Save(pack);
            }
            string exe = Path.Combine(temp, "symetro-ng");
            // This shell script creates a marker named after its own path plus ".started", which
            // shows where it was run from.
            File.WriteAllText(exe, "#!/bin/sh\ntouch \"$0.started\"\n");
            Process.Start("chmod", "+x " + exe).WaitForExit();

            Process worker = StartWorker(app, pack, exe, "symetro-ng");
            AnswerUntilExit(worker);

            Assert.Equal(0, worker.ExitCode);
            Assert.True(File.Exists(Path.Combine(app, "symetro-ng")));
            // The executable is expected to be moved into app under the given name, not copied.
            Assert.False(File.Exists(exe));
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "docs", "notes.txt")));
            Assert.False(File.Exists(Path.Combine(app, "evil.txt")) || File.Exists(Path.Combine(temp, "evil.txt")));
            Assert.True(File.Exists(Path.Combine(app, "symetro-ng.started")));
        }

        [Fact]
        public void StopsWhenExecutableIsNotReplaced()
        {
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(temp);
            string pack = Path.Combine(temp, "pack.zip");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("readme.txt", "new");
                zip.Save(pack);
            }

            string app = Path.Combine(temp, "app");
            // This executable path does not exist, and the test expects exit code 1 with nothing
            // extracted.
            Process worker = StartWorker(app, pack, Path.Combine(temp, "missing"), "symetro-ng");
            AnswerUntilExit(worker);

            Assert.Equal(1, worker.ExitCode);
            Assert.False(File.Exists(Path.Combine(app, "readme.txt")));
        }

        [Fact]
        public void ExitsOnWrongArgumentCount()
        {
            // Only two arguments are passed, and the test expects exit code 0 within ten seconds
            // without any key presses.
            Process worker = StartWorker(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), "a", "b");
            Assert.True(worker.WaitForExit(10000));
            Assert.Equal(0, worker.ExitCode);
        }
    }
}
