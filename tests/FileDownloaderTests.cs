/*
 * Runs FileDownloader against the local Site with two files, a and b. The tests check the events
 * raised, the byte and percentage totals, the decimal size formatting, and that stopping mid-run
 * ends in Canceled with the written files deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace ObroVik.IE.Bootstrapper.Tests
{
    public class FileDownloaderTests
    {
        // Runs the handlers on the downloader's own thread, in the order that they are raised.
        private class InOrder : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { d(state); }
        }

        // Downloads the site's files a, b into the work folder; gives the events seen, in order.
        private static List<string> Download(Site site, FileDownloader downloader, Action<FileDownloader> onStarted)
        {
            List<string> events = new List<string>();
            ManualResetEvent done = new ManualResetEvent(false);
            downloader.LocalDirectory = site.Work;
            downloader.SupportsProgress = true;
            downloader.CalculatingFileSize += (sender, fileNr) => events.Add("size " + fileNr);
            // Checked on every chunk, so the cap in TotalPercentage must hold even while a
            // download is in progress.
            downloader.ProgressChanged += (sender, e) => Assert.InRange(downloader.TotalPercentage(), 0, 100);
            downloader.FileDownloadStarted += (sender, e) => onStarted(downloader);
            downloader.Completed += (sender, e) => { events.Add("completed"); done.Set(); };
            // Records "busy" instead of "canceled" if the worker still reports itself running when
            // Canceled is raised.
            downloader.Canceled += (sender, e) => { events.Add(downloader.IsBusy ? "busy" : "canceled"); done.Set(); };
            downloader.Files.Add(new FileDownloader.FileInfo("http://localhost:8080/a"));
            downloader.Files.Add(new FileDownloader.FileInfo("http://localhost:8080/b"));
            // BackgroundWorker captures the current SynchronizationContext at RunWorkerAsync, so
            // InOrder is set only around Start. The events then run synchronously on the worker
            // thread, and the context is cleared so that the test thread itself is unaffected.
            SynchronizationContext.SetSynchronizationContext(new InOrder());
            downloader.Start();
            SynchronizationContext.SetSynchronizationContext(null);
            // Either Completed or Canceled must arrive within 30 seconds.
            Assert.True(done.WaitOne(30000));
            return events;
        }

        [Fact]
        public void TotalsCoverAllFiles()
        {
            // Runs once with Content-Length headers and once with chunked replies, where the HEAD
            // pass finds no length.
            foreach (bool sendLength in new[] { true, false })
            {
                using (Site site = new Site())
                using (FileDownloader downloader = new FileDownloader(IntPtr.Zero, "Sample Addon"))
                {
                    site.SendLength = sendLength;
                    site.Files["a"] = new byte[1500];
                    site.Files["b"] = new byte[20000];
                    Assert.Equal(new[] { "size 0", "size 1", "completed" }, Download(site, downloader, d => { }));
                    // 1500 + 20000 bytes, counted whether or not lengths were sent.
                    Assert.Equal(21500, downloader.TotalProgress);
                    // With lengths sent, the totals match: 21500 of 21500 gives 100. With chunked
                    // replies, totalSize stays 0 and TotalPercentage returns 0.
                    Assert.Equal(sendLength ? 100 : 0, downloader.TotalPercentage());
                    Assert.Equal(20000, new System.IO.FileInfo(Path.Combine(site.Work, "b")).Length);
                }
            }
        }

        [Fact]
        public void SizesAreDecimal()
        {
            Assert.Equal("950 B", FileDownloader.FormatSizeDecimal(950));
            Assert.Equal("1.5 kB", FileDownloader.FormatSizeDecimal(1500));
            Assert.Equal("12.35 MB", FileDownloader.FormatSizeDecimal(12345678));
        }

        [Fact]
        public void StopEndsInCanceled()
        {
            using (Site site = new Site())
            using (FileDownloader downloader = new FileDownloader(IntPtr.Zero, "Sample Addon"))
            {
                site.Files["a"] = new byte[1000];
                site.Files["b"] = new byte[1000000];
                // File b takes about 123 chunks of 8192 bytes at 50 ms each, roughly 6 seconds, so
                // the stop comes while b is still downloading.
                site.ChunkDelay = 50;
                // FileDownloadStarted fires for a before any GET b is recorded, so Stop(true) is
                // called only when b starts. File a, already written, must then be deleted.
                List<string> events = Download(site, downloader, d => { if (site.Requests.Contains("GET b")) d.Stop(true); });
                Assert.Equal("canceled", events[events.Count - 1]);
                Assert.DoesNotContain("completed", events);
                Assert.False(File.Exists(Path.Combine(site.Work, "a")));
            }
        }
    }
}
