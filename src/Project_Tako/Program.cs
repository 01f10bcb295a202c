/*
 * Checks for updates at startup, downloads missing or outdated files behind a small progress
 * dialog, and then opens the main window. Update fetches server version JSON, compares it with
 * data/version.json and maps/version.json, and lists missing required files as download URL mapped
 * to local path. Main hands these results to Updater, whose constructor adds the core DLLs and the
 * maps archive when needed. QueueFiles downloads one file at a time on a single WebClient. After
 * the last download, the completion handler unpacks archives and enables Continue, whose click
 * records the fetched versions locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Project_Tako.Properties;
using System.Web.Script.Serialization;
using System.Net;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Diagnostics;
using ProjectTako;


namespace Project_Tako
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The outer catch also covers RunMainWindow, so a failure while building or running
            // the main form ends in a message box rather than an unhandled exception.
            try
            {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

                // Update failures are contained here, so the app still reaches RunMainWindow after
                // showing the error.
                try
                {
                    Update update = new Update();

                    // The arguments run in order: dll check, map check, then the missing-file
                    // scan. A network exception from NeedsUpdate lands in the catch below and
                    // skips the dialog entirely.
                    using (Updater u = new Updater(update.NeedsUpdate(), update.MapsNeedUpdate(),
                        update.CheckRequiredFiles(), update))
                    {
                        // QueueFiles is safe even when no update is needed, because the
                        // constructor then returned early with an empty MissingFiles, so the loop
                        // never touches the null WebClient.
                        u.QueueFiles();
                        if (u.IsUpdating)
                            u.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could check for updates or update the application. Some features may be broken or not work correctly. " + ex.StackTrace);
                    MessageBox.Show(ex.Message);
                }

                RunMainWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        // TakoCore.dll is loaded when this is compiled, so only after the updater has replaced it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RunMainWindow()
        {
            Application.Run(new ProjectTako.ProjectTako());
        }
    }

    public class Update
    {
        /// <summary>
        /// These are static, so every Update shares them, and each constructor resets them to 1.00.
        /// The checks overwrite them with the server versions so that the parameterless SetVersion
        /// overloads can write those versions later.
        /// </summary>
        private static VERSION currentDllVersion;
        private static VERSION currentMapVersion;
        private JavaScriptSerializer serializer;

        public Update()
        {
            serializer = new JavaScriptSerializer();

            currentDllVersion = new VERSION();
            currentDllVersion.Version = 1.00; //initial version number
            currentMapVersion = new VERSION();
            currentMapVersion.Version = 1.00; //initial version number
        }
        public bool NeedsUpdate()
        {
            string xFile = "data/version.json";
            string xContents = String.Empty;
            using (WebClient client = new WebClient())
            {
                xContents = client.DownloadString("http://updates.example/files/data/version.json");
            }
            // The server JSON is expected to be an object like {"Version":1.2}, which maps onto
            // the VERSION property.
            VERSION serverVersion = serializer.Deserialize<VERSION>(xContents);
            currentDllVersion = serverVersion;

            //install
            if (!File.Exists(xFile))
            {
                // On a first install there is no local file, so the server version is recorded
                // right away and true forces the core files to download.
                SetVersion(serverVersion);
                return true;
            }
            else
            {
                using (StreamReader xReader = new StreamReader(new FileStream(xFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    xContents = xReader.ReadToEnd();
                }

                VERSION localVersion = serializer.Deserialize<VERSION>(xContents);

                // Local 1.0 against server 1.1 gives true. Equal versions, or a newer local
                // version, give false.
                return localVersion.Version < serverVersion.Version;
            }
        }
        public void SetVersion(VERSION ver)
        {
            if (!Directory.Exists("data")) Directory.CreateDirectory("data");

            string xContents = serializer.Serialize(ver);

            // FileMode.Create truncates any existing file, so the JSON always replaces the old
            // contents.
            using (StreamWriter xWriter = new StreamWriter(new FileStream("data\\version.json", FileMode.Create, FileAccess.Write, FileShare.Read)))
            {
                xWriter.Write(xContents);
            }
        }
        public void SetVersion()
        {
            SetVersion(currentDllVersion);
        }
        /// <summary>
        /// Keys are download URLs and values are local paths relative to the working directory. The
        /// data and maps folders are created first so downloads into them can be written.
        /// </summary>
        public Dictionary<string, string> CheckRequiredFiles()
        {
            Dictionary<string, string> missingFiles = new Dictionary<string,string>();

            if (!Directory.Exists("data"))
                Directory.CreateDirectory("data");
            if (!Directory.Exists("maps"))
                Directory.CreateDirectory("maps");

            if (!File.Exists("TakoCore.dll"))
                missingFiles.Add("http://updates.example/files/TakoCore.dll", "TakoCore.dll");

            if (!File.Exists("FFXIMemory.dll"))
                missingFiles.Add("http://updates.example/files/FFXIMemory.dll", "FFXIMemory.dll");

            if (!File.Exists("data/pointer.gif"))
                missingFiles.Add("http://updates.example/files/data/pointer.gif", "data\\pointer.gif");

            if (!File.Exists("data/zones.xml"))
                missingFiles.Add("http://updates.example/files/data/zones.xml", "data\\zones.xml");

            if (!File.Exists("data/coords.txt"))
                missingFiles.Add("http://updates.example/files/data/coords.txt", "data\\coords.txt");

            if (!File.Exists("data/maps.ini"))
                missingFiles.Add("http://updates.example/files/data/maps.ini", "data\\maps.ini");

            if (!File.Exists("WindowerInput.dll"))
                missingFiles.Add("http://updates.example/files/WindowerInput.dll", "WindowerInput.dll");

            // The presence of AddMaps.exe is the test, but the zip is what gets downloaded. The
            // completion handler extracts it into the working directory.
            if (!File.Exists("AddMaps.exe"))
                missingFiles.Add("http://updates.example/files/AddMaps.zip", "AddMaps.zip");

            return missingFiles;
        }
        /// <summary>
        /// Unlike NeedsUpdate, this catches its own errors and falls through to return true, so a
        /// failed map check still queues maps.zip.
        /// </summary>
        public bool MapsNeedUpdate()
        {
            try
            {
                string xFile = "maps/version.json";
                string xContents = String.Empty;
                using (WebClient client = new WebClient())
                {
                    xContents = client.DownloadString("http://updates.example/files/maps/version.json");
                }
                VERSION serverVersion = serializer.Deserialize<VERSION>(xContents);
                currentMapVersion = serverVersion;

                //install
                if (!File.Exists(xFile))
                {
                    SetMapVersion(serverVersion);
                    return true;
                }
                else
                {
                    using (StreamReader xReader = new StreamReader(new FileStream(xFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        xContents = xReader.ReadToEnd();
                    }

                    VERSION localVersion = serializer.Deserialize<VERSION>(xContents);

                    return localVersion.Version < serverVersion.Version;
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message + " " + ex.StackTrace);
            }
            return true;
        }
        public void SetMapVersion(VERSION ver)
        {
            if (!Directory.Exists("maps")) Directory.CreateDirectory("maps");

            // This handles a server reply that deserializes to null. The string check below covers
            // the same case at the serializer level, so the file always holds a version object.
            if (ver == null)
                ver = new VERSION() { Version = 1.00 };

            JavaScriptSerializer s = new JavaScriptSerializer();
            string xContents = s.Serialize(ver);
            if (xContents == "null")
                xContents = "{\"Version\":1.00}";

            using (StreamWriter xWriter = new StreamWriter(new FileStream("maps\\version.json", FileMode.Create, FileAccess.Write, FileShare.Read)))
            {
                xWriter.Write(xContents);
            }
        }
        public void SetMapVersion()
        {
            SetMapVersion(currentMapVersion);
        }
    }

    public class VERSION
    {
        public double Version { get; set; }
    }

    public class Updater : Form, IDisposable
    {
        /// <summary>
        /// This counts every finished download, failed or not, so it reaches MissingFiles.Count
        /// even when errors occur.
        /// </summary>
        private int filesDownloaded = 0;
        /// <summary>
        /// Only the last error is kept. Any error at all blocks extraction and the Continue button.
        /// </summary>
        private Exception downloadError;
        private WebClient WebClient;
        private Update clUpdate;
        private GroupBox groupBox1;
        private ProgressBar progressBar1;
        private Button button1;
        private bool NeedsUpdate { get; set; }
        private bool NeedsMaps { get; set; }
        private Dictionary<string, string> MissingFiles { get; set; }
        public bool IsUpdating { get; set; }
        private IContainer components = null;

        public Updater(bool needsUpdate, bool needsMap, Dictionary<string, string> missingFiles, Update update)
        {
            this.NeedsUpdate = needsUpdate;
            this.NeedsMaps = needsMap;
            this.MissingFiles = missingFiles;
            this.clUpdate = update;

            // When nothing is needed, the constructor leaves IsUpdating false and builds no
            // controls or WebClient, so Main never shows the dialog.
            if (!NeedsUpdate && !NeedsMaps && MissingFiles.Count == 0)
                return;

            if (NeedsUpdate)
            {
                // ContainsValue tests the local path because CheckRequiredFiles may already have
                // queued the file. Adding the same URL key twice would throw.
                if (!MissingFiles.ContainsValue("TakoCore.dll"))
                    MissingFiles.Add("http://updates.example/files/TakoCore.dll", "TakoCore.dll");

                if (!MissingFiles.ContainsValue("FFXIMemory.dll"))
                    MissingFiles.Add("http://updates.example/files/FFXIMemory.dll", "FFXIMemory.dll");
            }

            IsUpdating = true;
            if (NeedsMaps)
                MissingFiles.Add("http://updates.example/files/maps.zip", "maps.zip");

            InitializeComponent();

            WebClient = new WebClient();
            WebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.client_downloadProgressChanged);
            WebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(this.client_DownloadFileComplete);
        }

        public void QueueFiles()
        {
            foreach (KeyValuePair<string, string> kvp in MissingFiles)
            {
                // WebClient allows one operation at a time. Polling every 100 ms while pumping
                // messages lets progress and completion events run between files.
                while (WebClient.IsBusy) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }

                progressBar1.Value = 0;
                // The local path is also passed as userState, so the completion handler knows
                // which file to delete if the download failed.
                WebClient.DownloadFileAsync(new Uri(kvp.Key), kvp.Value, kvp.Value);
            }
        }

        private void client_downloadProgressChanged(Object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesIn = e.BytesReceived;
            // When the server sends no length, TotalBytesToReceive is not positive. Falling back
            // to bytesIn then shows 100. For example, 500 of 2000 bytes gives 25.
            double totalBytes = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : bytesIn;
            double percentage = bytesIn / totalBytes * 100;

            this.progressBar1.Value = (int)percentage;
        }
        private void client_DownloadFileComplete(Object sender, AsyncCompletedEventArgs e)
        {
            filesDownloaded += 1;
            if (e.Error != null)
            {
                downloadError = e.Error;
                File.Delete(((string)e.UserState).Replace('\\', Path.DirectorySeparatorChar));
            }
            while (WebClient.IsBusy) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }

            // Extraction and enabling Continue happen once, after the final download in the queue
            // completes.
            if (filesDownloaded == MissingFiles.Count)
            {
                if (downloadError != null)
                {
                    MessageBox.Show("Could not download the update. " + downloadError.Message);
                    this.Close();
                    return;
                }

                if (NeedsMaps)
                {
                    using (ZipArchive archive = ZipFile.Open("maps.zip", ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Entries with an empty Name are folders. Files are flattened into
                            // maps by name, and existing files are overwritten.
                            if (String.IsNullOrWhiteSpace(entry.Name))
                                continue;

                            entry.ExtractToFile(Path.Combine("maps", entry.Name), true);
                        }
                    }
                    File.Delete("maps.zip");
                }

                if (File.Exists("AddMaps.zip"))
                {
                    ZipFile.ExtractToDirectory("AddMaps.zip", Environment.CurrentDirectory);
                    File.Delete("AddMaps.zip");
                }

                // Continue is the only route that records the new versions. Closing after an error
                // or closing the window leaves the old version files, so the update is retried on
                // the next launch.
                this.button1.Enabled = true;
            }
        }

        public void Dispose()
        {
            if (this.WebClient != null)
                this.WebClient.Dispose();
            base.Dispose();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Writing the versions fetched at startup makes the next launch compare equal and skip
            // the download.
            clUpdate.SetVersion();
            clUpdate.SetMapVersion();
            this.Close();
        }

        /// <summary>
        /// The designer's container disposal runs here, separately from the public Dispose above
        /// that releases the WebClient.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Updater));
            this.groupBox1 = new GroupBox();
            this.progressBar1 = new ProgressBar();
            this.button1 = new Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.progressBar1);
            this.groupBox1.Location = new Point(2, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(212, 52);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Progress";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(10, 19);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(191, 22);
            this.progressBar1.Style = ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 0;
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Location = new Point(72, 61);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "Continue";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // Updater
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(222, 89);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Updater";
            this.Text = "Project Tako - Updater";
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
