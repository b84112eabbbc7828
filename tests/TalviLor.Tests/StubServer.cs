/*
 * Runs a VideoService server on a free loopback port for tests and sets
 * Settings.Instance.ServerUrl to its address, and Dispose stops it. A bash script generates the
 * served media on first use into a uniquely named temp folder, and every instance in the process
 * shares that folder. Run launches any external process and returns its exit code, and it can
 * stream the process's output lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VideoService;
using Xunit;

namespace TalviLor.Tests
{
    /// <summary>
    /// The stand-in video server on a free loopback port, serving the sample media that
    /// stubs/make-media.sh makes once for the whole run; Settings.Instance is pointed at it.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public static readonly String RepoRoot = FindRepoRoot();

        /// <summary>
        /// Lazy runs the script only once, at the first read of MediaFolder. If the script exits
        /// nonzero, the assertion throws and Lazy caches that exception, so later reads fail too.
        /// </summary>
        private static readonly Lazy<String> SharedMedia = new Lazy<String>(delegate()
        {
            String folder = Path.Combine(Path.GetTempPath(), "talvilor-media-" + Guid.NewGuid().ToString("N"));

            Assert.Equal(0, Run("bash", String.Format("\"{0}\" \"{1}\" 20", Path.Combine(RepoRoot, "stubs", "make-media.sh"), folder)));

            return folder;
        });

        public readonly String Url;

        private readonly VideoServer _server;

        public StubServer(Int64 bytesPerSecond = 0)
        {
            // Port 0 lets the OS choose a free port, and the probe is stopped so the server can
            // bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Int32 port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _server = new VideoServer(port, MediaFolder, bytesPerSecond, new[] { "youtube.com", "youtu.be", "vimeo.com" });
            _server.Start();

            Url = String.Format("http://127.0.0.1:{0}/", port);
            Settings.Instance.ServerUrl = Url;
        }

        public static String MediaFolder
        {
            get { return SharedMedia.Value; }
        }

        public static String MediaFile(String name)
        {
            return Path.Combine(MediaFolder, "demo1", name);
        }

        public static Int32 Run(String program, String args, DataReceivedEventHandler output = null)
        {
            using (Process process = new Process())
            {
                // Output is redirected only when a handler is given, and BeginOutputReadLine must
                // come after Start.
                process.StartInfo = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = output != null };

                if (output != null) process.OutputDataReceived += output;

                process.Start();

                if (output != null) process.BeginOutputReadLine();

                process.WaitForExit();

                return process.ExitCode;
            }
        }

        private static String FindRepoRoot()
        {
            String dir = Path.GetDirectoryName(typeof(StubServer).Assembly.Location);

            // Walks up from the test assembly's folder until it reaches one that contains
            // stubs/make-media.sh.
            while (!File.Exists(Path.Combine(dir, "stubs", "make-media.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }

            return dir;
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }
}
