/*
 * Runs the Downloader helpers against a local HttpListener that each test instance starts. The
 * constructor picks a free loopback port and starts Serve in the background. Serve answers fixed
 * paths: text, a zip built in memory, a path that never answers, and 404 for anything else. The
 * tests cover string, byte and file downloads with progress, zip extraction into a replaced
 * folder, failure wrapping, timeout and cancellation. Dispose closes the listener, which ends
 * Serve.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Util.Shared.Async;
using Xunit;

namespace Util.Shared.Tests
{
    public sealed class DownloaderTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Serve completes this once a /hang request has arrived, so the cancellation test cancels
        /// only after its request has reached the server.
        /// </summary>
        readonly TaskCompletionSource<bool> held = new TaskCompletionSource<bool>();
        readonly string root;

        public DownloaderTests()
        {
            // Binding to port 0 lets the system choose a free port. The port is released at once
            // so HttpListener can register the same number as its prefix.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            root = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            listener.Prefixes.Add(root);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync fails once Dispose closes the listener, and returning here
                    // ends the loop.
                    return;
                }

                byte[] body;
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/text": body = Encoding.UTF8.GetBytes("héllo"); break;
                    case "/zip": body = MakeZip(); break;
                    // No response is written or closed, so the client waits until its timeout or
                    // cancellation ends the call.
                    case "/hang": held.TrySetResult(true); continue;
                    // Any other path gets a 404 with an empty body, which the failure test expects
                    // to surface as a WebException.
                    default: context.Response.StatusCode = 404; body = new byte[0]; break;
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static byte[] MakeZip()
        {
            var stream = new MemoryStream();
            // leaveOpen is true so the MemoryStream can still be read after the archive is
            // disposed. Disposing the archive is what writes its central directory.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("inner.txt").Open()))
            {
                writer.Write("zipped");
            }
            return stream.ToArray();
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public async Task DownloadsStringDataAndFiles()
        {
            var progress = 0;
            // The non-ASCII character checks that the text is decoded as UTF-8. The progress
            // callback must also be called at least once.
            Assert.Equal("héllo", await Downloader.DownloadStringAsync(new Uri(root + "text"), args => progress++));
            Assert.True(progress > 0);
            Assert.Equal(Encoding.UTF8.GetBytes("héllo"), await Downloader.DownloadDataAsync(new Uri(root + "text")));

            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var file = await Downloader.DownloadFileAsync(new Uri(root + "text"), path);
            Assert.Equal("héllo", File.ReadAllText(file.FullName));
            File.Delete(path);
        }

        [Fact]
        public async Task ExtractsZipReplacingTheTarget()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "stale.txt"), "x");

            // stale.txt must be removed, leaving only the extracted inner.txt.
            await Downloader.DownloadZipFileAndExtractAsync(new Uri(root + "zip"), path);

            Assert.Equal(new[] { Path.Combine(path, "inner.txt") }, Directory.GetFiles(path));
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(path, "inner.txt")));
            Directory.Delete(path, true);
        }

        [Fact]
        public async Task FailedDownloadThrowsDownloaderException()
        {
            var exception = await Assert.ThrowsAsync<DownloaderException>(() => Downloader.DownloadStringAsync(new Uri(root + "missing")));
            Assert.IsType<WebException>(exception.InnerException);
        }

        [Fact]
        public async Task UnansweredDownloadTimesOut()
        {
            // /hang never answers, so the 300 ms timeout must end the call with a
            // DownloaderException whose message ends in "timed out".
            var exception = await Assert.ThrowsAsync<DownloaderException>(
                () => Downloader.DownloadStringAsync(new Uri(root + "hang"), timeout: TimeSpan.FromMilliseconds(300)));
            Assert.EndsWith("timed out", exception.Message);
        }

        [Fact]
        public async Task CancellationStopsTheDownload()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                var download = Downloader.DownloadDataAsync(new Uri(root + "hang"), cancellationToken: cancellation.Token);
                await held.Task;
                cancellation.Cancel();
                // Cancelling the token surfaces as TaskCanceledException, not as a
                // DownloaderException.
                await Assert.ThrowsAsync<TaskCanceledException>(() => download);
            }
        }
    }
}
