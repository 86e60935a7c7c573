using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PrineNia.Tests
{
    // Each test runs PrineNia.exe under Mono from a fresh game folder, as its users do, and judges it
    // by what it leaves: files, launcher.log, the game stand-in's game_started.txt, its exit.
    // The tests of one class run one after another, so only one launcher window is on the screen.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly; PrineNia.exe, PelteNor_Game.exe and UpdateServer.exe are
        /// copied from here.
        /// </summary>
        static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID-named root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "prinenia-" + Guid.NewGuid().ToString("N"));
        readonly string game, content;
        readonly List<Process> started = new List<Process>();
        /// <summary>
        /// Written from output-reader and listener threads, one "&lt;method&gt; &lt;path&gt;" line
        /// per request, hence the locks.
        /// </summary>
        readonly StringBuilder requests = new StringBuilder();
        /// <summary>
        /// Set only by Serve; closing it in Dispose makes GetContext throw, which ends the serving
        /// thread.
        /// </summary>
        HttpListener handler;

        public LauncherTests()
        {
            // FullName gives absolute paths, which the Substring(content.Length) mapping in the
            // first test relies on.
            game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
            content = Directory.CreateDirectory(Path.Combine(root, "content")).FullName;
        }

        public void Dispose()
        {
            // Processes go first so none keeps writing into root while it is deleted.
            foreach (Process p in started) if (!p.HasExited) p.Kill();
            if (handler != null) handler.Close();
            Directory.Delete(root, true);
        }

        [Fact]
        public void UpdatesEmptyFolderThroughFallbackAndLaunchesGame()
        {
            File.Copy(Path.Combine(BinDir, "PelteNor_Game.exe"), Path.Combine(content, "PelteNor_Game.exe"));
            Directory.CreateDirectory(Path.Combine(content, "data", "maps"));
            File.WriteAllText(Path.Combine(content, "data", "maps", "map1.txt"), "map one");
            int port = FreePort();
            StartServer(port);
            // Taken before the launcher starts, as the lower bound for the token's timestamp.
            long before = UnixNow();

            // api_url gets a fresh port with no listener, so files can arrive only through
            // fallback_api_url; moreConfig starts with a comma because it is spliced into the JSON
            // object.
            Process launcher = RunLauncher(Url(FreePort()), Url(port), ",\"launch_args\":\"--from-launcher --windowed\"");

            Assert.True(launcher.WaitForExit(30000), "the launcher did not exit");
            // Each content file maps to the same relative path under game, e.g.
            // content/data/maps/map1.txt to game/data/maps/map1.txt.
            foreach (string file in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(game + file.Substring(content.Length)));
            string[] lines = GameStarted();
            Assert.Equal("args: --from-launcher --windowed", lines[0]);
            // The token must be "<unix seconds>:<16 lowercase hex digits>".
            Match token = Regex.Match(lines[1], @"^ANI_LAUNCH_TOKEN: (\d+):[0-9a-f]{16}$");
            Assert.True(token.Success, lines[1]);
            Assert.InRange(long.Parse(token.Groups[1].Value), before, UnixNow());
        }

        [Fact]
        public void FetchesOnlyFilesWhoseSizeOrMd5DiffersThenNothing()
        {
            File.Copy(Path.Combine(BinDir, "PelteNor_Game.exe"), Path.Combine(content, "PelteNor_Game.exe"));
            File.Copy(Path.Combine(BinDir, "PelteNor_Game.exe"), Path.Combine(game, "PelteNor_Game.exe"));
            // size.txt differs in length (10 bytes against 4).
            File.WriteAllText(Path.Combine(content, "size.txt"), "0123456789");
            File.WriteAllText(Path.Combine(game, "size.txt"), "0123");
            // bytes.txt has the same length (6) but different bytes, so only its md5 differs;
            // same.txt and the executable match exactly.
            File.WriteAllText(Path.Combine(content, "bytes.txt"), "abcdef");
            File.WriteAllText(Path.Combine(game, "bytes.txt"), "abcxyz");
            File.WriteAllText(Path.Combine(content, "same.txt"), "same bytes");
            File.WriteAllText(Path.Combine(game, "same.txt"), "same bytes");
            int port = FreePort();
            StartServer(port);

            Assert.True(RunLauncher(Url(port), Url(port)).WaitForExit(30000), "the launcher did not exit");
            GameStarted();
            Assert.Equal("0123456789", File.ReadAllText(Path.Combine(game, "size.txt")));
            Assert.Equal("abcdef", File.ReadAllText(Path.Combine(game, "bytes.txt")));
            // Only the two differing files may be fetched; Downloads sorts, so download order does
            // not matter.
            Assert.Equal(new[] { "GET /files/bytes.txt", "GET /files/size.txt" }, Downloads());

            // Deleted so GameStarted waits for the second run's file instead of finding the first.
            File.Delete(Path.Combine(game, "game_started.txt"));
            // Cleared so Downloads sees only the second run, which must fetch nothing because
            // every file now matches.
            lock (requests) requests.Clear();
            Assert.True(RunLauncher(Url(port), Url(port)).WaitForExit(30000), "the launcher did not exit");
            GameStarted();
            Assert.Empty(Downloads());
        }

        [Fact]
        public void StaysOpenWhileServerIsUnreachableThenRetryUpdates()
        {
            File.Copy(Path.Combine(BinDir, "PelteNor_Game.exe"), Path.Combine(content, "PelteNor_Game.exe"));
            int port = FreePort();
            // No server listens on either port yet, so both URLs fail.
            Process launcher = RunLauncher(Url(FreePort()), Url(port));

            Assert.True(WaitFor(() => LauncherLog().Contains("Update server unreachable")), LauncherLog());
            // Gives the launcher a second to show it stays open instead of exiting after the
            // failure.
            Thread.Sleep(1000);
            Assert.False(launcher.HasExited);
            Assert.False(File.Exists(Path.Combine(game, "game_started.txt")));

            // Same port as the fallback URL, so Retry now reaches a live server.
            StartServer(port);
            Click(26 + 80, 230 + 20);
            Assert.True(launcher.WaitForExit(30000), "Retry did not update and launch");
            GameStarted();
        }

        [Fact]
        public void OffersRetryWhenTheUpdateThrows()
        {
            int port = FreePort();
            // The single entry has no url field; the launcher must log it as missing rather than
            // exit.
            Serve(port, "{\"version\":\"1\",\"platform\":\"pc\",\"files\":[{\"path\":\"data/no_url.bin\",\"size\":1,\"md5\":\"00\"}]}");
            Process launcher = RunLauncher(Url(port), Url(port));

            Assert.True(WaitFor(() => LauncherLog().Contains("File missing: data/no_url.bin")), LauncherLog());
            Thread.Sleep(1000);
            Click(26 + 80, 230 + 20);
            // Retry is judged by a second manifest request while the launcher stays open.
            Assert.True(WaitFor(() => Regex.Matches(requests.ToString(), "GET /api/updates/manifest").Count == 2), "Retry did not ask again");
            Assert.False(launcher.HasExited);
        }

        [Fact]
        public void RefusesManifestPathOutsideGameFolderThenCloses()
        {
            int port = FreePort();
            Serve(port, "{\"version\":\"1\",\"platform\":\"pc\",\"files\":[{\"path\":\"../outside.txt\",\"size\":3,\"md5\":\"900150983cd24fb0d6963f7d28e17f72\",\"url\":\"files/outside.txt\"}]}",
                "/files/outside.txt", "abc");
            Process launcher = RunLauncher(Url(port), Url(port));

            Assert.True(WaitFor(() => LauncherLog().Contains("Manifest path outside game folder: ../outside.txt")), LauncherLog());
            Thread.Sleep(1000);
            Assert.False(launcher.HasExited);
            // Nothing may appear in root, the parent of game, where ../outside.txt would resolve.
            Assert.Empty(Directory.GetFiles(root));
            string[] names = Array.ConvertAll(Directory.GetFileSystemEntries(game), Path.GetFileName);
            Array.Sort(names, StringComparer.Ordinal);
            // Ordinal order puts "PrineNia.exe" before "launcher.log" because uppercase letters
            // sort before lowercase; these three are the entries RunLauncher and the launcher
            // itself create.
            Assert.Equal(new[] { "PrineNia.exe", "launcher.log", "launcher_config.json" }, names);

            Click(535 + 15, 12 + 15);
            Assert.True(launcher.WaitForExit(10000), "the close button did not end the launcher");
        }

        [Fact]
        public void ReportsFailedDownloadAfterRetriesAndLeavesNoTemporaryFile()
        {
            int port = FreePort();
            // Serve answers /files/missing.bin with 404 because bodies names no path.
            Serve(port, "{\"version\":\"1\",\"platform\":\"pc\",\"files\":[{\"path\":\"data/missing.bin\",\"size\":5,\"md5\":\"00\",\"url\":\"files/missing.bin\"}]}");
            Process launcher = RunLauncher(Url(port), Url(port));

            Assert.True(WaitFor(() => LauncherLog().Contains("Update failed: Error al descargar: data/missing.bin")), LauncherLog());
            Thread.Sleep(500);
            Assert.False(launcher.HasExited);
            // Exactly three attempts before giving up.
            Assert.Equal(3, Regex.Matches(requests.ToString(), "GET /files/missing.bin").Count);
            Assert.Empty(Directory.GetFiles(game, "*.tmp_*", SearchOption.AllDirectories));
            Assert.False(File.Exists(Path.Combine(game, "game_started.txt")));
        }

        [Fact]
        public void LaunchesFallbackExecutableWhenConfiguredOneIsMissing()
        {
            File.Copy(Path.Combine(BinDir, "PelteNor_Game.exe"), Path.Combine(content, "EDOPro.exe"));
            int port = FreePort();
            StartServer(port);

            Assert.True(RunLauncher(Url(port), Url(port), ",\"game_executable\":\"Missing_Game.exe\"").WaitForExit(30000), "the launcher did not exit");
            // With no launch_args in the config, the game gets "--from-launcher" only.
            Assert.Equal("args: --from-launcher", GameStarted()[0]);
        }

        Process RunLauncher(string apiUrl, string fallbackUrl, string moreConfig = "")
        {
            // Overwrite is on so a second run in the same test can copy again.
            File.Copy(Path.Combine(BinDir, "PrineNia.exe"), Path.Combine(game, "PrineNia.exe"), true);
            File.WriteAllText(Path.Combine(game, "launcher_config.json"),
                "{\"api_url\":\"" + apiUrl + "\",\"fallback_api_url\":\"" + fallbackUrl + "\"" + moreConfig + "}");
            return Start("mono", "PrineNia.exe", game, null);
        }

        void StartServer(int port)
        {
            Start("mono", "\"" + Path.Combine(BinDir, "UpdateServer.exe") + "\" \"" + content + "\" " + port, content,
                (s, e) => { lock (requests) requests.AppendLine(e.Data); });
            // Waits until the port accepts TCP, so the launcher never meets a server that is still
            // starting.
            Assert.True(WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }));
        }

        // The test's own update server: the manifest, and 404 for any path that bodies does not name.
        void Serve(int port, string manifest, params string[] bodies)
        {
            handler = new HttpListener();
            handler.Prefixes.Add("http://127.0.0.1:" + port + "/");
            handler.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext ctx;
                    try { ctx = handler.GetContext(); } catch (Exception) { return; }
                    string path = ctx.Request.Url.AbsolutePath;
                    lock (requests) requests.AppendLine("GET " + path);
                    // bodies holds pairs of path and body, e.g. {"/files/outside.txt", "abc"}, so
                    // at + 1 is the body of the matched path.
                    int at = Array.IndexOf(bodies, path);
                    // The manifest is served for any query string.
                    string body = path == "/api/updates/manifest" ? manifest : at >= 0 ? bodies[at + 1] : null;
                    if (body == null) ctx.Response.StatusCode = 404;
                    else ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body), 0, Encoding.UTF8.GetByteCount(body));
                    // Closing sends the response; without a body written, a 200 still goes out
                    // with an empty body unless 404 was set.
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        Process Start(string file, string arguments, string folder, DataReceivedEventHandler output)
        {
            // Standard output is always redirected, because Click reads xdotool's output through
            // it.
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments) {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true
            };
            // Set for every child process, xdotool included.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process p = Process.Start(psi);
            started.Add(p);
            if (output != null) {
                p.OutputDataReceived += output;
                p.BeginOutputReadLine();
            }
            return p;
        }

        // Clicks at a point of the launcher's client area: the form is 580x310, borderless and centred.
        void Click(int x, int y)
        {
            // xdotool getdisplaygeometry prints "width height".
            Process geometry = Start("xdotool", "getdisplaygeometry", root, null);
            string[] screen = geometry.StandardOutput.ReadToEnd().Split(' ');
            // Centring, e.g. a 1920x1080 screen gives left 670 and top 385, so Click(106, 250)
            // lands at 776, 635; int.Parse accepts the trailing newline on the height.
            int left = (int.Parse(screen[0]) - 580) / 2, top = (int.Parse(screen[1]) - 310) / 2;
            // The half-second pause before clicking lets the pointer settle; the call blocks until
            // xdotool exits.
            Start("xdotool", string.Format("mousemove {0} {1} sleep 0.5 click 1", left + x, top + y), root, null).WaitForExit();
        }

        string[] Downloads()
        {
            Thread.Sleep(300);
            string[] lines;
            lock (requests) lines = Array.FindAll(requests.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None), l => l.StartsWith("GET /files/"));
            Array.Sort(lines, StringComparer.Ordinal);
            return lines;
        }

        string[] GameStarted()
        {
            string path = Path.Combine(game, "game_started.txt");
            // Requiring both lines keeps a half-written file from passing.
            Assert.True(WaitFor(() => File.Exists(path) && File.ReadAllLines(path).Length == 2), "the game stand-in was not started");
            return File.ReadAllLines(path);
        }

        string LauncherLog()
        {
            string path = Path.Combine(game, "launcher.log");
            // Empty until the launcher creates the log, so Contains checks simply keep polling.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        static bool WaitFor(Func<bool> condition)
        {
            // 150 checks with 200 ms sleeps between them, about 30 seconds in all.
            for (int i = 0; i < 150; i++, Thread.Sleep(200)) if (condition()) return true;
            return false;
        }

        static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port, which is released again so a server
            // or the launcher can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// No trailing slash; the launcher adds its own paths.
        /// </summary>
        static string Url(int port) { return "http://127.0.0.1:" + port; }

        /// <summary>
        /// Seconds, the same unit as the token's timestamp.
        /// </summary>
        static long UnixNow() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
    }
}
