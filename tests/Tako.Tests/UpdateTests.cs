/*
 * Tests for Update and Updater against a local HTTP server run as a python3 script. The server is
 * reached by pointing the default web proxy at it, so requests to absolute update URLs land on its
 * port. UpdateServer is a class fixture: it starts once for the class and is killed afterwards.
 * Each test gets a new empty folder from TempFolder, so it begins with no data, maps or version
 * file. The tests cover version comparison, listing missing files, a full download that then
 * records the versions, and a failed download that closes the updater without recording them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Project_Tako;
using Xunit;

namespace Tako.Tests
{
    // Starts the stand-in update server (version 1.01) and points the proxy setting at it.
    public class UpdateServer : IDisposable
    {
        private readonly Process server;

        public UpdateServer()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Redirecting standard output requires UseShellExecute to be false.
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\"",
                Path.Combine(dir, "update_server.py"), Path.Combine(dir, "TakoCore.dll")))
                { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the server prints its port, so the constructor returns only
            // once the server is listening.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class UpdateTests : TempFolder, IClassFixture<UpdateServer>
    {
        [Fact]
        public void NeedsUpdateComparesTheLocalVersionWithTheServers()
        {
            // With no version file, NeedsUpdate is true and leaves the server's version written to
            // data/version.json.
            Assert.True(new Update().NeedsUpdate());
            Assert.Equal("{\"Version\":1.01}", File.ReadAllText("data/version.json"));

            // 1.00 is below the server's 1.01, so an update is needed; an equal version, as
            // written below, is not.
            File.WriteAllText("data/version.json", "{\"Version\":1.00}");
            Assert.True(new Update().NeedsUpdate());

            File.WriteAllText("data/version.json", "{\"Version\":1.01}");
            Assert.False(new Update().NeedsUpdate());
        }

        [Fact]
        public void CheckRequiredFilesListsWhatIsMissing()
        {
            var missing = new Update().CheckRequiredFiles();
            Assert.True(Directory.Exists("data") && Directory.Exists("maps"));
            // In an empty folder eight files are missing. Keys are download URLs; values are local
            // paths with backslashes. The call also creates the data and maps folders.
            Assert.Equal(8, missing.Count);
            Assert.Equal("TakoCore.dll", missing["http://updates.example/files/TakoCore.dll"]);
            Assert.Equal("data\\zones.xml", missing["http://updates.example/files/data/zones.xml"]);
            Assert.Equal("AddMaps.zip", missing["http://updates.example/files/AddMaps.zip"]);

            File.WriteAllText("data/zones.xml", "<zones />");
            Assert.DoesNotContain("data\\zones.xml", new Update().CheckRequiredFiles().Values);
        }

        [Fact]
        public void UpdaterDownloadsAndUnpacksEverythingThenRecordsTheVersions()
        {
            Update update = new Update();
            using (Updater updater = new Updater(update.NeedsUpdate(), update.MapsNeedUpdate(), update.CheckRequiredFiles(), update))
            {
                updater.QueueFiles();
                updater.Show();
                Button continueButton = updater.Controls.OfType<Button>().Single();
                // Pumps messages for up to 300 × 100 ms (about 30 s) until the button is enabled,
                // which marks the end of the downloads.
                for (int i = 0; i < 300 && !continueButton.Enabled; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }

                foreach (string file in new[] { "TakoCore.dll", "FFXIMemory.dll", "WindowerInput.dll", "AddMaps.exe",
                    "data/pointer.gif", "data/zones.xml", "data/coords.txt", "data/maps.ini", "maps/1.gif", "maps/2.gif" })
                    Assert.True(File.Exists(file), file);
                // Clicking the button is what records the versions, so both checks after the using
                // block read false.
                continueButton.PerformClick();
            }

            Assert.False(new Update().NeedsUpdate());
            Assert.False(new Update().MapsNeedUpdate());
        }

        [Fact]
        public void UpdaterStopsWithoutRecordingTheVersionsWhenADownloadFails()
        {
            Directory.CreateDirectory("data");
            // Version 1.00 makes NeedsUpdate true, so a completed run would have recorded 1.01.
            File.WriteAllText("data/version.json", "{\"Version\":1.00}");
            Update update = new Update();
            var missing = new Dictionary<string, string> { { "http://updates.example/files/data/absent.txt", "data\\absent.txt" } };
            bool messageShown = false;
            // Every 100 ms the timer closes any open form other than the updater, such as the
            // error message, and notes that one appeared.
            using (var closeMessages = new System.Windows.Forms.Timer { Interval = 100, Enabled = true })
            using (Updater updater = new Updater(update.NeedsUpdate(), false, missing, update))
            {
                closeMessages.Tick += (s, e) => Application.OpenForms.OfType<Form>().Where(f => !(f is Updater)).ToList()
                    .ForEach(f => { messageShown = true; f.Close(); });
                updater.QueueFiles();
                updater.Show();
                // The loop also stops once the updater disposes itself after the failure.
                for (int i = 0; i < 300 && !updater.IsDisposed && !updater.Controls.OfType<Button>().Single().Enabled; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                Assert.True(updater.IsDisposed);
            }

            Assert.True(messageShown);
            Assert.False(File.Exists("data/absent.txt"));
            // TakoCore.dll is not in the missing list, yet it was downloaded because NeedsUpdate
            // was true, so the core files were fetched before the failed download.
            Assert.True(File.Exists("TakoCore.dll"));
            Assert.True(new Update().NeedsUpdate());
        }
    }
}
