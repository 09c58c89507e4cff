/*
 * Hosts an HttpListener whose background thread hands each request to the thread pool, where it is
 * recorded as "METHOD path" and answered from Files, optionally slowed or chunked. Each Site owns
 * a fresh temporary folder with state and work subfolders. Start launches the built program there,
 * and Log and Installed read the records left in state. Shell, Answer and WaitFor let tests run
 * commands, press keys in windows and wait for requests. Dispose stops the listener and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroVik.IE.Bootstrapper.Tests
{
    // The product's web site on the resources' InstallationUrl, serving Files (the sample's
    // version_info.xml and MSI, to be changed by a test) and noting each request; and the
    // program, started with mono and the stand-ins of stubs/ in fresh state and work folders.
    public class Site : IDisposable
    {
        /// <summary>
        /// The nearest folder above the test binaries that contains a stubs subfolder; FindRoot
        /// climbs parent by parent until it finds one.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public const string ProductCode = "{6F1D3A52-8C4E-4B7A-9E21-3D5C7A9B0F11}";

        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public List<string> Requests = new List<string>();
        /// <summary>
        /// Milliseconds slept after each 8192-byte chunk of a GET reply.
        /// </summary>
        public int ChunkDelay = 0;
        /// <summary>
        /// When false, replies are chunked with no Content-Length, so HEAD responses carry no size.
        /// </summary>
        public bool SendLength = true;
        public string State, Work;
        private HttpListener listener = new HttpListener();

        public Site()
        {
            // A new GUID folder per Site keeps runs apart; Dispose deletes it as the parent of
            // State.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            State = Directory.CreateDirectory(Path.Combine(folder, "state")).FullName;
            Work = Directory.CreateDirectory(Path.Combine(folder, "work")).FullName;
            Files["version_info.xml"] = File.ReadAllBytes(Path.Combine(Root, "stubs/site/version_info.xml"));
            Files["1033/1.0.0/SampleAddon.msi"] = File.ReadAllBytes(Path.Combine(Root, "stubs/site/1033/1.0.0/SampleAddon.msi"));
            listener.Prefixes.Add("http://localhost:8080/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// version_info.xml as UTF-8 text, so that tests can edit it with string Replace.
        /// </summary>
        public string VersionInfo
        {
            set { Files["version_info.xml"] = System.Text.Encoding.UTF8.GetBytes(value); }
            get { return System.Text.Encoding.UTF8.GetString(Files["version_info.xml"]); }
        }

        public string Log
        {
            // Empty until msiexec has written its first line.
            get { return File.Exists(Path.Combine(State, "msiexec.log")) ? File.ReadAllText(Path.Combine(State, "msiexec.log")) : string.Empty; }
        }

        public bool Installed(string code)
        {
            return File.Exists(Path.Combine(State, "products", code));
        }

        public Process Start()
        {
            // Runs the Debug net48 build under mono, with Work as the working directory.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "src/bin/Debug/net48/ObroVik.IE.Bootstrapper.exe") + "\"");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Work;
            // stubs comes first in PATH, so commands the program starts are found there before
            // system ones. The library path, the preload of libUser32.so and STUBS_STATE tie them
            // to this Site's state folder.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/bin");
            psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root, "stubs/bin/libUser32.so");
            psi.EnvironmentVariables["STUBS_STATE"] = State;
            return Process.Start(psi);
        }

        // Runs a command to its end and gives what it printed.
        public static string Shell(string command, string folder = ".")
        {
            // Wraps the command in single quotes for bash -c and turns each ' into '\'' so that
            // bash receives the command unchanged.
            ProcessStartInfo psi = new ProcessStartInfo("bash", "-c '" + command.Replace("'", "'\\''") + "'");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = folder;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // The output is read to its end before WaitForExit, so a full pipe cannot block
                // the child process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        // Finds the window of that title and presses the key in it; false when none shows.
        public static bool Answer(string title, string key)
        {
            // xdotool --sync waits for the window, bounded to 30 seconds by timeout; only the
            // first match is used.
            string window = Shell("timeout 30 xdotool search --sync --onlyvisible --name '^" + title + "$' | head -n 1");
            if (window.Length == 0) return false;
            Thread.Sleep(500);
            // After the key, polls up to 50 times at 0.2-second intervals, about 10 seconds, until
            // the window is gone; true is returned either way.
            Shell("xdotool key --window " + window + " " + key + "; for i in $(seq 50); do xdotool search --onlyvisible --name '^" + title + "$' | grep -qx "
                + window + " || break; sleep 0.2; done");
            return true;
        }

        public bool WaitFor(string request)
        {
            // Polls every 100 ms, up to 300 times or about 30 seconds.
            for (int i = 0; i < 300 && !Requests.Contains(request); i++) Thread.Sleep(100);
            return Requests.Contains(request);
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends Serve.
            listener.Close();
            Directory.Delete(Path.GetDirectoryName(State), true);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Reply(context));
            }
        }

        private void Reply(HttpListenerContext context)
        {
            byte[] data;
            // Keys in Files have no leading slash, so "/1033/1.0.0/SampleAddon.msi" is looked up
            // as "1033/1.0.0/SampleAddon.msi".
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            // Locked because replies run on thread-pool threads at the same time.
            lock (Requests) Requests.Add(context.Request.HttpMethod + " " + path);
            try
            {
                if (!Files.TryGetValue(path, out data)) context.Response.StatusCode = 404;
                else
                {
                    if (SendLength) context.Response.ContentLength64 = data.Length;
                    else context.Response.SendChunked = true;
                    // A HEAD reply gets the length header but no body.
                    for (int i = 0; context.Request.HttpMethod == "GET" && i < data.Length; i += 8192)
                    {
                        context.Response.OutputStream.Write(data, i, Math.Min(8192, data.Length - i));
                        Thread.Sleep(ChunkDelay);
                    }
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // Any failure, such as the client aborting mid-download, drops the connection
                // instead of closing it normally.
                context.Response.Abort();
            }
        }

        private static string FindRoot(string folder)
        {
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
