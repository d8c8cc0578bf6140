/*
 * Integration tests that run SMUpdater.exe under mono against a local Python stub update server,
 * then compare the target folder with the stub's build folders. One UpdaterFixture is shared by
 * every test in UpdaterTests: it finds the repo root, copies the exe, picks a free port, starts
 * the server and waits until it accepts connections. Each test gets its own folder from NewFolder
 * and runs the updater through Run, which fails the test on a nonzero exit code. Dispose kills the
 * server and deletes the whole work directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SMUpdater.Tests
{
    // Starts stubs/update_server.py and copies the built SMUpdater.exe alone into a temporary folder,
    // so every run also loads Newtonsoft.Json from the exe's embedded resource.
    public class UpdaterFixture : IDisposable
    {
        public readonly string Builds;
        /// <summary>
        /// A fresh GUID-named directory per fixture keeps concurrent test runs from sharing files.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "smupdater-tests-" + Guid.NewGuid().ToString("N"));
        readonly string exe;
        readonly int port;
        readonly Process server;

        public UpdaterFixture()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test binary directory to the first one containing stubs. TrimEnd
            // is needed because BaseDirectory ends in a slash: "/repo/tests/bin/" would otherwise
            // give "/repo/tests/bin" again and loop forever, while trimmed it gives "/repo/tests".
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            Builds = Path.Combine(root, "stubs", "files", "build");

            Directory.CreateDirectory(Path.Combine(work, "app"));
            exe = Path.Combine(work, "app", "SMUpdater.exe");
            File.Copy(Path.Combine(root, "src", "bin", "Release", "net48", "SMUpdater.exe"), exe);

            // Binding port 0 makes the OS choose a free port; the listener is stopped right away
            // so the Python server can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("python3", new[] { Path.Combine(root, "stubs", "update_server.py"), port.ToString() }));
            // Polls up to 100 times, 100 ms apart. Once i reaches 100 the filter is false, so the
            // SocketException escapes and fixture construction fails.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public string NewFolder()
        {
            // The trailing slash matters because tests append relative paths such as
            // "data/lang/en.txt" directly to the folder.
            return Directory.CreateDirectory(Path.Combine(work, Guid.NewGuid().ToString("N"))).FullName + "/";
        }

        public string Run(string folder, params string[] options)
        {
            var start = new ProcessStartInfo("mono", new[] { exe, folder }.Concat(options)) { RedirectStandardOutput = true, RedirectStandardError = true };
            // Routes the updater's HTTP requests through the stub server.
            start.Environment["http_proxy"] = "http://127.0.0.1:" + port;
            using (var process = Process.Start(start))
            {
                // Stdout and stderr are joined only to serve as the assertion message and as the
                // returned text.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output.Trim();
            }
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(work, true);
        }
    }

    /// <summary>
    /// Each test makes its own folder, so tests sharing the one fixture don't see each other's
    /// files.
    /// </summary>
    public class UpdaterTests : IClassFixture<UpdaterFixture>
    {
        readonly UpdaterFixture updater;

        public UpdaterTests(UpdaterFixture updater)
        {
            this.updater = updater;
        }

        // The folder holds exactly the build's files, byte for byte, and no checksums.json
        void AssertMatchesBuild(string folder, string build)
        {
            string buildFolder = Path.Combine(updater.Builds, build);
            // checksums.json is in the build folder but must not end up in the target. Both lists
            // are sorted the same way, so Assert.Equal also fails on any extra or missing file.
            string[] expected = Directory.GetFiles(buildFolder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(buildFolder, f)).Where(f => f != "checksums.json").OrderBy(f => f).ToArray();
            string[] actual = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder, f)).OrderBy(f => f).ToArray();
            Assert.Equal(expected, actual);
            foreach (string file in expected)
                Assert.Equal(File.ReadAllBytes(Path.Combine(buildFolder, file)), File.ReadAllBytes(Path.Combine(folder, file)));
        }

        [Fact]
        public void EmptyFolderGetsNewestReleaseBuild()
        {
            string folder = updater.NewFolder();
            string output = updater.Run(folder);
            Assert.EndsWith("[release] Update complete", output);
            AssertMatchesBuild(folder, "release_2");
        }

        [Fact]
        public void UpToDateFolderDownloadsNothingAndChangedFileAlone()
        {
            string folder = updater.NewFolder();
            // The first run fills the folder, so the second run should find everything current.
            updater.Run(folder);

            string output = updater.Run(folder);
            Assert.EndsWith("All files present and correct", output);
            Assert.DoesNotContain("Downloaded", output);

            // Only this file differs from release_2, so it alone should be downloaded. The log
            // shows just its file name, without the path.
            File.WriteAllText(folder + "data/lang/en.txt", "hello=Hallo\n");
            output = updater.Run(folder);
            Assert.Contains("1 Files need updating", output);
            Assert.Equal(new[] { "Downloaded en.txt" }, output.Split('\n').Where(l => l.StartsWith("Downloaded")));
            AssertMatchesBuild(folder, "release_2");
        }

        [Fact]
        public void BranchOptionUpdatesFromThatBranch()
        {
            string folder = updater.NewFolder();
            string output = updater.Run(folder, "branch=dev");
            Assert.EndsWith("[dev] Update complete", output);
            AssertMatchesBuild(folder, "dev_1");
        }

        [Fact]
        public void ForceDownloadsEveryFile()
        {
            string folder = updater.NewFolder();
            updater.Run(folder);

            // Even though the folder is already current, force makes the updater fetch all three
            // of release_2's files.
            string output = updater.Run(folder, "force");
            Assert.Contains("3 Files need updating", output);
            Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("Downloaded")));
            AssertMatchesBuild(folder, "release_2");
        }
    }
}
