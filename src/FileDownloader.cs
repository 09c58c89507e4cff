/*
 * Downloads a list of URLs into LocalDirectory on a BackgroundWorker, and can first send a HEAD
 * request per file to sum their sizes for a percentage. Start resets the totals and launches the
 * worker. The worker passes each event back through ReportProgress, so handlers run through
 * whatever SynchronizationContext was current when Start was called. Stop flags cancellation and
 * aborts the request in flight. The completion handler then deletes the files written so far and
 * raises Canceled, or shows the error and posts a close message to the window handle, or raises
 * Completed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObroVik.IE.Bootstrapper
{
    public class FileDownloader : IDisposable
    {
        public class FileInfo
        {
            public string Path;
            public string Name;

            public FileInfo(string path)
            {
                Uri uri = new Uri(path);
                Path = path;
                Name = Uri.UnescapeDataString(uri.Segments[uri.Segments.Length - 1]);
            }
        }

        /// <summary>
        /// Raised once per file during the HEAD pass, with the zero-based index of the file about
        /// to be measured.
        /// </summary>
        public delegate void CalculatingFileSizeEventHandler(object sender, Int32 fileNr);

        [DllImport("User32.dll")]
        private static extern Int32 PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Window that receives MainForm.WM_CLOSEAPP when a download fails; it is stored exactly as
        /// given to the constructor.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        private string productName = string.Empty;
        private BackgroundWorker worker = new BackgroundWorker();
        private List<FileInfo> files = new List<FileInfo>();
        /// <summary>
        /// Full paths of the output files opened during the current run. Each path is added before
        /// any bytes are written, so a partly written file is also deleted after a cancel when
        /// DeleteCompletedFilesAfterCancel is set.
        /// </summary>
        private List<string> completedFiles = new List<string>();
        /// <summary>
        /// The request in flight, kept so that Stop can abort it from another thread and unblock
        /// GetResponse or Read; the worker clears it when it ends.
        /// </summary>
        private WebRequest request = null;
        /// <summary>
        /// True only from Start until the first Stop or until completion, so a second Stop call is
        /// ignored.
        /// </summary>
        private bool canStop = false;
        /// <summary>
        /// Sum of the Content-Length values from the HEAD pass. It stays 0 when SupportsProgress is
        /// false or when no server sends a length.
        /// </summary>
        private Int64 totalSize = 0;
        private Int64 totalProgress = 0;

        public string LocalDirectory = string.Empty;
        /// <summary>
        /// When true, the worker sends a HEAD request for each file first to fill totalSize;
        /// without it TotalPercentage stays 0.
        /// </summary>
        public bool SupportsProgress = false;
        public bool DeleteCompletedFilesAfterCancel = false;

        public event EventHandler StateChanged;
        public event CalculatingFileSizeEventHandler CalculatingFileSize;
        public event EventHandler ProgressChanged;
        public event EventHandler FileDownloadAttempting;
        public event EventHandler FileDownloadStarted;
        public event EventHandler Completed;
        public event EventHandler CancelRequested;
        public event EventHandler DeletingFilesAfterCancel;
        public event EventHandler Canceled;

        public FileDownloader(IntPtr handle, string productName)
        {
            this.handle = handle;
            this.productName = productName;
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        public List<FileInfo> Files
        {
            get { return files; }
        }

        public bool IsBusy
        {
            get { return worker.IsBusy; }
        }

        public bool CanStop
        {
            get { return canStop; }
        }

        public Int64 TotalProgress
        {
            get { return totalProgress; }
        }

        /// <summary>
        /// Divides the bytes received by the HEAD total and caps the result at 100, because a file
        /// may deliver more than its announced length. Returns 0 when no total is known, for
        /// example after chunked replies.
        /// </summary>
        public double TotalPercentage()
        {
            if (totalSize <= 0) return 0;
            return Math.Min(100.0, totalProgress * 100.0 / totalSize);
        }

        /// <summary>
        /// Scales by 1000, not 1024, up to TB. For example, 12345678 becomes 12345.678 kB, then
        /// 12.345678 MB, and is printed as "12.35 MB". Plain bytes get no decimals, so 950 gives
        /// "950 B".
        /// </summary>
        public static string FormatSizeDecimal(Int64 size)
        {
            string[] units = { "B", "kB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            while (value >= 1000 && unit < units.Length - 1)
            {
                value /= 1000;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.##") + " " + units[unit];
        }

        /// <summary>
        /// Does nothing while the worker is running. StateChanged is raised after RunWorkerAsync,
        /// so handlers already see IsBusy and CanStop as true.
        /// </summary>
        public void Start()
        {
            if (worker.IsBusy) return;
            totalSize = 0;
            totalProgress = 0;
            completedFiles.Clear();
            canStop = true;
            worker.RunWorkerAsync();
            Raise(StateChanged);
        }

        /// <summary>
        /// Does nothing unless a run is active and not already stopping. The delete choice is
        /// stored before CancelAsync so that the completion handler reads it. Aborting the request
        /// makes a blocked GetResponse or Read throw, and worker_DoWork discards that exception
        /// because cancellation is then pending.
        /// </summary>
        public void Stop(bool deleteCompletedFiles)
        {
            if (!worker.IsBusy || !canStop) return;
            DeleteCompletedFilesAfterCancel = deleteCompletedFiles;
            canStop = false;
            Raise(CancelRequested);
            Raise(StateChanged);
            worker.CancelAsync();
            // Copied to a local because the worker's finally block may set the field to null
            // between the check and Abort.
            WebRequest r = request;
            if (r != null) r.Abort();
        }

        public void Dispose()
        {
            worker.Dispose();
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Passes the event's current delegate as the user state. worker_ProgressChanged tells it
        /// apart from the Int32 file index sent during the HEAD pass; the percent argument is not
        /// read.
        /// </summary>
        private void Report(EventHandler handler)
        {
            worker.ReportProgress(0, handler);
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A null state, meaning the event had no subscribers when reported, is not an Int32
            // and falls through to Raise, which ignores null.
            if (e.UserState is Int32)
            {
                if (CalculatingFileSize != null) CalculatingFileSize(this, (Int32)e.UserState);
            }
            else Raise((EventHandler)e.UserState);
        }

        /// <summary>
        /// Runs on the worker thread. The HEAD pass and the downloads stop between files once
        /// cancellation is pending, and each read loop stops between 8192-byte chunks. An exception
        /// is discarded only while cancellation is pending; any other exception leaves DoWork and
        /// reaches worker_RunWorkerCompleted as e.Error.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (SupportsProgress)
                {
                    for (int i = 0; i < files.Count && !worker.CancellationPending; i++)
                    {
                        worker.ReportProgress(0, i);
                        request = WebRequest.Create(files[i].Path);
                        request.Method = "HEAD";
                        using (WebResponse response = request.GetResponse())
                        {
                            // ContentLength is -1 when the server sends no length, so Math.Max
                            // adds 0 for that file instead of lowering the total.
                            totalSize += Math.Max(0, response.ContentLength);
                        }
                    }
                }
                byte[] buffer = new byte[8192];
                foreach (FileInfo file in files)
                {
                    if (worker.CancellationPending) break;
                    Report(FileDownloadAttempting);
                    request = WebRequest.Create(file.Path);
                    using (WebResponse response = request.GetResponse())
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(Path.Combine(LocalDirectory, file.Name), FileMode.Create))
                    {
                        completedFiles.Add(output.Name);
                        Report(FileDownloadStarted);
                        int count;
                        while (!worker.CancellationPending && (count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, count);
                            totalProgress += count;
                            Report(ProgressChanged);
                        }
                    }
                }
            }
            catch (Exception) when (worker.CancellationPending)
            {
            }
            finally
            {
                request = null;
            }
            // Reports a cancel whenever CancelAsync was called, even if every file had already
            // finished.
            e.Cancel = worker.CancellationPending;
        }

        /// <summary>
        /// Runs through the SynchronizationContext captured at Start. Cancellation is checked
        /// first. On a failure, the method shows the message with the product name as caption and
        /// posts MainForm.WM_CLOSEAPP to the stored handle, and it raises neither Completed nor
        /// Canceled.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            canStop = false;
            Raise(StateChanged);
            if (e.Cancelled)
            {
                if (DeleteCompletedFilesAfterCancel)
                {
                    Raise(DeletingFilesAfterCancel);
                    foreach (string file in completedFiles) File.Delete(file);
                }
                Raise(Canceled);
            }
            else if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                PostMessage(handle, MainForm.WM_CLOSEAPP, (IntPtr)1, (IntPtr)0);
            }
            else Raise(Completed);
        }
    }
}
