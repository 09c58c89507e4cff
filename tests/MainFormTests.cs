/*
 * Runs the bootstrapper end to end under mono against Site and checks its effects through the
 * request list, the msiexec log and the product records in the state folder. The cases cover a
 * normal install with its manifest, removal of earlier installed versions before the new install,
 * cancelling by closing the window, a second instance that exits without downloading, and error
 * cases that must show a message box and leave nothing installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ObroVik.IE.Bootstrapper.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// A second product code, used for an older release in another language.
        /// </summary>
        private const string OtherCode = "{0C3E5A71-2B4D-4C6E-8F90-A1B2C3D4E5F6}";

        [Fact]
        public void InstallsTheRelease()
        {
            using (Site site = new Site())
            using (Process p = site.Start())
            {
                Assert.True(p.WaitForExit(60000));
                Assert.Contains("GET version_info.xml", site.Requests);
                Assert.Contains("GET 1033/1.0.0/SampleAddon.msi", site.Requests);
                // Exactly one msiexec call is expected: a quiet install of the MSI downloaded into
                // the SampleAddon folder under the working directory.
                Assert.Equal("/i " + site.Work + "/SampleAddon/SampleAddon.msi /quiet\n", site.Log);
                Assert.True(site.Installed(Site.ProductCode));
                XmlDocument manifest = new XmlDocument();
                manifest.Load(Path.Combine(site.State, "install", Site.ProductCode, "Program Files/Sample Addon/adxloader.dll.manifest"));
                // The msi section of the installed manifest must list exactly these four child
                // elements, in this order, with these texts.
                Assert.Equal(new[] { "installationUrl http://localhost:8080/", "language 1033", "version 1.0.0", "productCode " + Site.ProductCode },
                    manifest.SelectSingleNode("/configuration/msi").ChildNodes.Cast<XmlNode>().Select(n => n.Name + " " + n.InnerText));
                // The download folder must be removed after the install.
                Assert.False(Directory.Exists(Path.Combine(site.Work, "SampleAddon")));
            }
        }

        [Fact]
        public void RemovesEarlierInstallsFirst()
        {
            using (Site site = new Site())
            {
                // Installs the current release beforehand; this call fills log[0], so the
                // program's own calls start at log[1].
                Site.Shell("STUBS_STATE=" + site.State + " " + Site.Root + "/stubs/msiexec.exe /i " + Site.Root + "/stubs/site/1033/1.0.0/SampleAddon.msi");
                // Records OtherCode as installed at version 0.9.0 in the state folder.
                File.WriteAllText(Path.Combine(site.State, "products", OtherCode), "0.9.0");
                // Lists OtherCode in version_info.xml as version 0.9.0 for language 1031, with
                // showUninstallUI set to true.
                site.VersionInfo = site.VersionInfo.Replace("</application>", "<product language=\"1031\"><version name=\"0.9.0\" productCode=\"" + OtherCode
                    + "\"><preferences><showUninstallUI>true</showUninstallUI></preferences></version></product></application>");
                using (Process p = site.Start()) Assert.True(p.WaitForExit(60000));
                string[] log = site.Log.Split('\n');
                // Both earlier products must be removed before the install: the current code with
                // /quiet, and OtherCode, listed with showUninstallUI true, without it.
                Assert.Equal("/x" + Site.ProductCode + " /quiet", log[1]);
                Assert.Equal("/x" + OtherCode, log[2]);
                Assert.StartsWith("/i ", log[3]);
                Assert.False(site.Installed(OtherCode));
                Assert.True(site.Installed(Site.ProductCode));
            }
        }

        /// <summary>
        /// Serves a 4,000,000-byte MSI in 8192-byte chunks 20 ms apart, about 489 chunks or 10
        /// seconds. Returns once its GET has arrived, so the caller acts mid-download.
        /// </summary>
        private static Process StartDownloadingSlowly(Site site)
        {
            site.Files["1033/1.0.0/SampleAddon.msi"] = new byte[4000000];
            site.ChunkDelay = 20;
            Process p = site.Start();
            Assert.True(site.WaitFor("GET 1033/1.0.0/SampleAddon.msi"));
            return p;
        }

        [Fact]
        public void ClosingDuringTheDownloadCancelsIt()
        {
            using (Site site = new Site())
            {
                using (Process p = StartDownloadingSlowly(site))
                {
                    // Finds the setup window by its exact title and sends it WM_DELETE_WINDOW
                    // through Xlib, as a window manager's close button does.
                    string window = Site.Shell("xdotool search --onlyvisible --name '^Sample Addon Setup$' | head -n 1");
                    Site.Shell("/usr/bin/python3 -c 'import sys; from Xlib import display, X, protocol; d = display.Display(); w = d.create_resource_object(\"window\", int(sys.argv[1])); "
                        + "w.send_event(protocol.event.ClientMessage(window=w, client_type=d.intern_atom(\"WM_PROTOCOLS\"), data=(32, [d.intern_atom(\"WM_DELETE_WINDOW\"), X.CurrentTime, 0, 0, 0]))); d.flush()' " + window);
                    Assert.True(p.WaitForExit(20000));
                }
                // No msiexec call was made, and the partial download folder is gone.
                Assert.Equal(string.Empty, site.Log);
                Assert.False(Directory.Exists(Path.Combine(site.Work, "SampleAddon")));
            }
        }

        [Fact]
        public void ASecondStartExitsAtOnce()
        {
            using (Site site = new Site())
            {
                using (Process first = StartDownloadingSlowly(site))
                {
                    // While the first instance is still downloading, the second must exit within
                    // 10 seconds without adding a single request.
                    int requests = site.Requests.Count;
                    using (Process second = site.Start()) Assert.True(second.WaitForExit(10000));
                    Assert.Equal(requests, site.Requests.Count);
                    first.Kill();
                }
            }
        }

        [Fact]
        public void ErrorsAreShownAndEndTheProgram()
        {
            // Each case changes one input; its key names the case in the assertion messages.
            Dictionary<string, Action<Site>> cases = new Dictionary<string, Action<Site>>
            {
                { "version_info.xml missing", site => site.Files.Remove("version_info.xml") },
                { "wrong product name", site => site.VersionInfo = site.VersionInfo.Replace("name=\"SampleAddon\"", "name=\"OtherAddon\"") },
                { "no files", site => site.VersionInfo = site.VersionInfo.Replace("<file>SampleAddon.msi</file>", "") },
                { "no msi attribute", site => site.VersionInfo = site.VersionInfo.Replace(" msi=\"SampleAddon.msi\"", "") },
                { "failed install", site => site.Files["1033/1.0.0/SampleAddon.msi"] = new byte[100] },
                { "iexplore running", site => Site.Shell("cp /bin/sleep iexplore && (./iexplore 60 > /dev/null &)", site.Work) },
            };
            foreach (KeyValuePair<string, Action<Site>> error in cases)
            {
                using (Site site = new Site())
                {
                    error.Value(site);
                    using (Process p = site.Start())
                    {
                        // For the iexplore case, an extra Sample Addon window is expected and
                        // answered with Escape, before the one answered with Return.
                        if (error.Key == "iexplore running") Assert.True(Site.Answer("Sample Addon", "Escape"), error.Key);
                        Assert.True(Site.Answer("Sample Addon", "Return"), error.Key);
                        Assert.True(p.WaitForExit(20000), error.Key);
                    }
                    // Ends the renamed sleep started by the iexplore case; in the other cases
                    // pkill finds nothing.
                    Site.Shell("pkill -x iexplore");
                    Assert.False(site.Installed(Site.ProductCode), error.Key);
                }
            }
        }
    }
}
