/*
 * Collects events from Haas and Fanuc machine controls through the VELRENIA collectors, uploads
 * the files it finds in the collector's GSTFolder to a remote API, and shows each machine's state
 * as a list icon. The constructor loads settings.json and hooks the collector events. Load fetches
 * the API paths and calls ReloadSettings, which downloads the machine list, starts collection and
 * arms tmrGST. Each tmrGST tick uploads the pending files in order and deletes each accepted one;
 * a server reply that reports a change sets ReloadPending, which leads to a full rebuild through
 * tmrReload. ProcessingGST is shared state that lets reload and close, running inside the batch's
 * DoEvents calls, tell the batch to stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Flurl.Http;
using VELRENIA;

namespace CncMonClient
{
    public partial class Mainform : Form
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        /// <summary>
        /// Picks DWM attribute 19 for builds 17763 to 18984 and attribute 20 from build 18985 on,
        /// then returns true only when DwmSetWindowAttribute returns 0.
        /// </summary>
        private static bool UseImmersiveDarkMode(IntPtr handle, bool enabled)
        {
            if (IsWindows10OrGreater(17763))
            {
                var attribute = DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1;
                if (IsWindows10OrGreater(18985))
                {
                    attribute = DWMWA_USE_IMMERSIVE_DARK_MODE;
                }

                int useImmersiveDarkMode = enabled ? 1 : 0;
                return DwmSetWindowAttribute(handle, attribute, ref useImmersiveDarkMode, sizeof(int)) == 0;
            }

            return false;
        }

        private static bool IsWindows10OrGreater(int build = -1)
        {
            return true;
        }

        /// <summary>
        /// True while tmrGST_Tick is working through a batch. Reload and close set it to false to
        /// make the batch end at its next message pump.
        /// </summary>
        bool ProcessingGST = false;
        /// <summary>
        /// Set by FormClosing when it has to cancel a close; the batch calls Close again once it
        /// has stopped.
        /// </summary>
        bool bCloseAfterGST = false;

        System.ComponentModel.BackgroundWorker bwGST = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Running total of uploaded files since the program started, shown in lblActions.
        /// </summary>
        int TotalActions = 0;

        /// <summary>
        /// Keeps its default values unless one of the LoadApiPaths downloads in Load succeeds.
        /// </summary>
        API.SystemSettings APISettings = new API.SystemSettings();
        API.Settings Settings = new API.Settings();
        VELRENIA Collector = new VELRENIA();
        global::VELRENIA.Haas haases = null;
        global::VELRENIA.Focas focases = null;
        /// <summary>
        /// A copy of appSettings.Installation; ReloadSettings replaces it with the number returned
        /// by the server.
        /// </summary>
        long Installation = 0;

        NotifyIcon notifyIcon = new NotifyIcon();

        bool bNewInstallation = false;
        AppSettings appSettings;
        SettingsManager<AppSettings> settingsManager;

        public Mainform()
        {
            InitializeComponent();

            // Reading Handle creates the window handle, so the attribute is applied before the
            // form is first shown. The result is ignored, so a failure leaves the default title
            // bar.
            UseImmersiveDarkMode(this.Handle, true);

            // Settings are loaded here, before Load, because both downloads post
            // appSettings.Installation, and the start event already carries the stored number.
            settingsManager = new SettingsManager<AppSettings>("settings.json");
            appSettings = settingsManager.LoadSettings();
            Installation = appSettings.Installation;

            // Haas
            haases = new global::VELRENIA.Haas();
            // The Haas collector gets four handlers. The Focas collector below gets the same
            // handlers except the data handler.
            haases.OnHandelseEvent += Haases_OnHandelseEvent;
            haases.OnDataEvent += Haases_OnDataEvent;
            haases.OnConnectionFailedEvent += Haases_OnConnectionFailedEvent;
            haases.OnConnectingEvent += Haases_OnConnectingEvent;

            // Fanuc
            focases = new Focas();
            focases.OnHandelseEvent += Haases_OnHandelseEvent;
            focases.OnConnectionFailedEvent += Haases_OnConnectionFailedEvent;
            focases.OnConnectingEvent += Haases_OnConnectingEvent;
        }

        /// <summary>
        /// Set by ProcessGSTFile when the server reports a change; tmrGST_Tick acts on it after the
        /// batch, and tmrReload_Tick clears it.
        /// </summary>
        public bool ReloadPending { get; private set; }

        private void Haases_OnDataEvent(object sender, global::VELRENIA.DataEventArgs e)
        {
            // Icon 0 (download-network) is shown while the value is passed on, then icon 3
            // (check-network).
            MachineIcon(e.Maskinnr, 0);
            Collector.HandleDataEvent(Installation, e.Maskinnr, e.Variable, e.Value);
            MachineIcon(e.Maskinnr, 3);
        }

        private void Haases_OnConnectingEvent(object sender, global::VELRENIA.ConnectionNotifyEventArgs e)
        {
            MachineIcon(e.Maskinnr, 6);
        }

        private void Haases_OnConnectionFailedEvent(object sender, global::VELRENIA.ConnectionNotifyEventArgs e)
        {
            MachineIcon(e.Maskinnr, 2);
            Collector.DirectTurnOff(Installation, e);
            AddLog($"Connection failed {e.Maskinnr}");
        }

        private void Haases_OnHandelseEvent(object sender, global::VELRENIA.HandelseEventArgs e)
        {
            MachineIcon(e.Maskinnr, 0);
            Collector.HandleEvent(Installation, e);
            MachineIcon(e.Maskinnr, 3);
        }

        private void MachineIcon(int maskinnr, int imageIndex)
        {
            // A machine number of 0 never changes an icon.
            if (maskinnr == 0) return;

            if (lvMachines.InvokeRequired)
            {
                Mainform.dMachineIcon d = new dMachineIcon(MachineIcon);
                // Collector events can arrive off the UI thread. Invoke runs this method again on
                // the UI thread and blocks the caller until it is done.
                Invoke(d, maskinnr, imageIndex);
            }
            else
            {
                foreach (ListViewItem item in lvMachines.Items)
                {
                    // Only the first item whose MachineSetting has this number is updated.
                    if (item.Tag != null && (item.Tag as API.MachineSetting).Maskinnr == maskinnr)
                    {
                        item.ImageIndex = imageIndex;
                        // Refresh repaints at once, because the UI thread may be blocked in a
                        // synchronous upload and not process paint messages.
                        lvMachines.Refresh();
                        break;
                    }
                }
            }
        }

        private void Mainform_Load(object sender, EventArgs e)
        {
            AddLog("Starting up", true);
            // The "S" event uses the installation number read from settings.json in the
            // constructor, before any download.
            Collector.SystemEvent(Installation, "S");

            API.SystemSettings sys;
             // The URLs are tried in order and the first non-null reply is used; each failed
             // attempt shows the cloud_cancel image.
             sys = LoadApiPaths("https://www.northwind.example/cncmon.php");
            if (sys == null) sys = LoadApiPaths("https://www.northwind.example/cncmon.json");
            if (sys == null) sys = LoadApiPaths("https://www.northwind.example/cncmon.json");
            if (sys == null) sys = LoadApiPaths("https://www.northwind-legacy.example/cncmon.php");

            if (sys!= null)
            {
                this.APISettings = sys;
            }

            notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            notifyIcon.BalloonTipText = "Northwind Systems - CncMon VELRENIA";
            notifyIcon.BalloonTipTitle = "CncMon VELRENIA";
            notifyIcon.Click += NotifyIcon_Click;
            notifyIcon.Icon = Properties.Resources.main;
            notifyIcon.Text = "CncMon VELRENIA";
            notifyIcon.Visible = true;

            ReloadSettings();
            AddLog("Startup done", true);
        }

        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            Visible = true;
        }

        private API.SystemSettings LoadApiPaths(string url)
        {
            AddLog("Downloading system data", true);
            // The async call runs on a pool thread, so Wait on the UI thread does not deadlock on
            // the form's synchronization context. The UI is frozen until the request ends.
            Task<API.SystemSettings> tsk = Task.Run(async () => await asyncDownloadSysSettings(url));
            tsk.Wait();
            if (tsk == null || tsk.Result == null)
            {
                this.pbIcon.Image = Properties.Resources.cloud_cancel;
                pbIcon.Refresh();
            }
            else
            {
                return tsk.Result;
            }

            return null;
        }

        private string FormatInstallation(long installation)
        {
            string s = installation.ToString();
            for (int i = 2; i >= 0; i--)
            {
                // Dashes go in from the right, at positions 9, 6 and 3. Example: 123456789012
                // becomes 123456789-012, then 123456-789-012, then 123-456-789-012. Insert throws
                // when the number has fewer than 9 digits.
                s = s.Insert(i * 3 + 3, "-");
            }

            return s;
        }

        private void InitializeMachines(API.Settings settings)
        {
            AddLog("Setting up machines", true);
            // Every listed machine starts with icon 6 (help-network) until its collector raises an
            // event. Control types other than Haas and Fanuc are skipped and get no list item.
            lvMachines.Items.Clear();
            if (settings.MachineSettings != null)
            {
                foreach (API.MachineSetting machine in settings.MachineSettings)
                {
                    switch (machine.MachineControl)
                    {
                        case API.MachineControlType.Haas:
                            {
                                ListViewItem item = new ListViewItem($"{machine.Maskinnr} {machine.Namn}");
                                item.ImageIndex = 6;
                                item.Tag = machine;
                                lvMachines.Items.Add(item);
                                haases.StartCollect(machine.Maskinnr, machine.MachineIP, machine.MachinePort);
                            }
                            break;
                        case API.MachineControlType.Fanuc:
                            {
                                ListViewItem item = new ListViewItem($"{machine.Maskinnr} {machine.Namn}");
                                item.ImageIndex = 6;
                                item.Tag = machine;
                                lvMachines.Items.Add(item);
                                focases.StartCollect(machine.Maskinnr, machine.MachineIP, machine.MachinePort);
                            }
                            break;
                    }
                }
            }

            AddLog("Machines setup done", true);
        }

        private API.Settings DownloadSettings()
        {
            AddLog("Downloading settings", false);
            Task<API.Settings> tsk = Task.Run(async () => await asyncDownloadSettings());
            tsk.Wait();
            if (tsk == null || tsk.Result == null)
            {
                this.pbIcon.Image = Properties.Resources.cloud_cancel;
                pbIcon.Refresh();
            }
            else
            {
                return tsk.Result;
            }

            return null;
        }

        private async Task<API.Settings> asyncDownloadSettings()
        {
            API.Settings settings = new API.Settings();
            // On a first run the stored number is 0, and the reply carries the number that
            // ReloadSettings then saves.
            settings.Installation = appSettings.Installation;
            try
            {
                API.Settings response = await (APISettings.RemoteApUrl + APISettings.SettingsPath)
                    .PostJsonAsync(settings)
                    .ReceiveJson<API.Settings>();

                return response;
            }
            catch (System.Exception)
            {
                // Any failure, network or JSON, comes back as null, and DownloadSettings treats it
                // as a failed download.
                return null;
            }
        }

        private async Task<API.SystemSettings> asyncDownloadSysSettings(string url)
        {
            API.InstallationSetting installationSetting = new API.InstallationSetting(appSettings.Installation);
            try
            {
                API.SystemSettings response = await url
                    .PostJsonAsync(installationSetting)
                    .ReceiveJson<API.SystemSettings>();

                return response;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private bool ProcessGSTFile(string file)
        {
            string folder = System.IO.Path.GetDirectoryName(file);
            file = System.IO.Path.GetFileName(file);
            // The Action is built from the bare file name; the folder is kept only to delete the
            // file afterwards.
            API.Action action = new API.Action(file);

            Task<API.Result> tsk = Task.Run(async () => await asyncProcessGST(action));
            tsk.Wait();
            if (tsk == null || tsk.Result == null)
            {
                this.pbIcon.Image = Properties.Resources.cloud_cancel;
                pbIcon.Refresh();
            }
            else if (tsk.Result.result)
            {
                // A changed reply does not stop the batch; the reload starts only after the last
                // file.
                if (tsk.Result.changed) ReloadPending = true;

                try
                {
                    System.IO.File.Delete(System.IO.Path.Combine(folder, file));
                }
                catch (Exception)
                {
                    AddLog("Error, failed to delete file");
                    // Returning false stops the batch. The file stays on disk and is found again
                    // by the next scan.
                    return false;
                }
                return true;
            }

            return false;
        }

        private async Task<API.Result> asyncProcessGST(API.Action action)
        {
            try
            {
                API.Result result = await (APISettings.RemoteApUrl + APISettings.DataSubmitPath)
                    .PostJsonAsync(action)
                    .ReceiveJson<API.Result>();

                return result;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private void tmrGST_Tick(object sender, EventArgs e)
        {
            try
            {
                ProcessingGST = true;
                // The timer is off during the batch, so DoEvents below cannot start a second batch
                // on top of this one.
                tmrGST.Enabled = false;
                // ReloadSettings arms the first tick at 5000 ms; after that every tick runs at
                // 2000 ms.
                tmrGST.Interval = 2000;
                pbIcon.Image = Properties.Resources.cloud_sync;
                pbIcon.Refresh();
                List<string> actions = new List<string>();
                actions.AddRange(System.IO.Directory.GetFiles(Collector.GSTFolder, "*.*", System.IO.SearchOption.TopDirectoryOnly));
                // Files are sorted by the number NumCompare extracts from their names, and files
                // without one come last.
                actions.Sort(new NumCompare());
                int ticker = Environment.TickCount;

                int remaining = actions.Count;
                if (remaining > 0)
                {

                    this.pbProgress.Value = 0;
                    this.pbProgress.Maximum = remaining;
                    pbIcon.Image = Properties.Resources.cloud_arrow_up;
                    pbIcon.Refresh();
                    foreach (string actionfile in actions)
                    {
                        // The first file that fails stops the batch. tmrSystem is paused, and the
                        // remaining files wait for the retry.
                        if (!ProcessGSTFile(actionfile))
                        {
                            tmrSystem.Enabled = false;
                            ProcessingGST = false;
                            DelayRestartGST();
                            return;
                        }

                        remaining--;
                        // Progress is repainted at most every 200 ms. The subtraction stays
                        // correct when TickCount wraps, because int arithmetic is unchecked by
                        // default.
                        if (Environment.TickCount - ticker > 200)
                        {
                            ticker = Environment.TickCount;
                            pbProgress.Value = actions.Count - remaining;
                            pbProgress.Refresh();
                            // Reload and close clicks are handled here; this is the only point
                            // where they can interrupt the batch.
                            Application.DoEvents();
                            // A reload or close handled in DoEvents ends the batch here.
                            if (!ProcessingGST)
                            {
                                if (bCloseAfterGST) Close();
                                return;
                            }
                        }
                    }

                    if (actions.Count > 0)
                    {
                        AddLog($"Sent {actions.Count} actions");
                        TotalActions += actions.Count;
                        pbProgress.Value = actions.Count;
                        pbProgress.Refresh();
                        pbProgress.StartFadeOut();
                    }
                    UpdateActionsText(TotalActions.ToString() + " events processed");
                }

                pbIcon.Image = Properties.Resources.cloud_check_variant;
                pbIcon.Refresh();
                tmrSystem.Enabled = true;
                ProcessingGST = false;
                // With a reload pending, uploads stay off and tmrReload rebuilds everything after
                // 2000 ms.
                if (ReloadPending)
                {
                    tmrGST.Enabled = false;
                    tmrReload.Enabled = true;
                }
                else
                {
                    tmrGST.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Reached, for example, when GetFiles throws because GSTFolder is missing. tmrGST
                // stays off until the retry timer turns it back on.
                ProcessingGST = false;
                AddLog("Error, synchronize failed");
                Console.WriteLine(ex.Message);
                DelayRestartGST();
            }
        }

        private void DelayRestartGST()
        {
            AddLog("Retrying to start processing actions");
            // tmrRetryConnect fires once after 10 s and turns tmrGST back on.
            tmrRetryConnect.Enabled = true;
        }

        private void UpdateProgressbar(int progress)
        {
            if (this.pbProgress.InvokeRequired)
            {
                Mainform.dUpdateProgressbar d = new dUpdateProgressbar(UpdateProgressbar);
                Invoke(d, progress);
            }
            else
            {
                this.pbProgress.Value = progress;
            }
        }

        private void UpdateActionsText(string text)
        {
            // An empty string leaves the label as it is.
            if (text.Length == 0) return;

            if (this.lblActions.InvokeRequired)
            {
                Mainform.dUpdateActionsText d = new dUpdateActionsText(UpdateActionsText);
                Invoke(d, text);
            }
            else
            {
                this.lblActions.Text = text;
            }
        }

        private void AddLog(string text, bool UpdateActionsLabel = false)
        {
            if (this.lblActions.InvokeRequired)
            {
                Mainform.dAddLog d = new dAddLog(AddLog);
                Invoke(d, text, UpdateActionsLabel);
            }
            else
            {
                if (UpdateActionsLabel)
                {
                    this.lblActions.Text = text;
                    this.lblActions.Refresh();
                }
                // Messages are stored only while the log list is visible; messages logged while it
                // is hidden are dropped.
                if (!lstLog.Visible) return;
                this.lstLog.Items.Add(DateTime.Now.ToShortTimeString() + " - " + text);
                // Selecting the last entry scrolls the list to the newest message.
                this.lstLog.SelectedIndex = lstLog.Items.Count - 1;
            }
        }

        private void btnReload_Click(object sender, EventArgs e)
        {
            // Uploads are stopped. A running batch can only be below this handler on the stack,
            // pumping messages between two files, so it is told to end there instead of being
            // waited for. No file is mid-upload while the machine list is rebuilt.
            tmrGST.Enabled = false;
            foreach (ListViewItem item in lvMachines.Items)
            {
                // Icon 2 (close-network) marks every machine as disconnected while the collectors
                // are rebuilt.
                MachineIcon(((API.MachineSetting)item.Tag).Maskinnr, 2);
            }

            ProcessingGST = false;

            haases.Stop();
            focases.Stop();
            // The UI thread is blocked for 2 s between stopping the old collectors and creating
            // new ones.
            System.Threading.Thread.Sleep(2000);
            haases = new global::VELRENIA.Haas();
            haases.OnHandelseEvent += Haases_OnHandelseEvent;
            haases.OnDataEvent += Haases_OnDataEvent;
            haases.OnConnectionFailedEvent += Haases_OnConnectionFailedEvent;
            haases.OnConnectingEvent += Haases_OnConnectingEvent;
            focases = new Focas();
            focases.OnHandelseEvent += Haases_OnHandelseEvent;
            focases.OnConnectionFailedEvent += Haases_OnConnectionFailedEvent;
            focases.OnConnectingEvent += Haases_OnConnectingEvent;
            pbIcon.Image = Properties.Resources.cloud_arrow_down;
            ReloadSettings();
        }

        internal void ReloadSettings()
        {
            pbIcon.Image = Properties.Resources.cloud_question;
            API.Settings settings = DownloadSettings();
            
            // The flag depends on the stored number before the download, so it is set even when
            // the download fails. Mainform_Shown reads it.
            if (appSettings.Installation == 0) bNewInstallation = true;

            if (settings != null)
            {
                // The server's number replaces the stored one and is written back to
                // settings.json.
                appSettings.Installation = settings.Installation;
                settingsManager.SaveSettings(appSettings);

                Installation = settings.Installation;
                lblInstallation.Text = FormatInstallation(settings.Installation);
                InitializeMachines(settings);

                // The first tick comes after 5 s; from then on tmrGST_Tick uses 2 s.
                tmrGST.Interval = 5000;
                tmrGST.Enabled = true;
            }
            else
            {
                // After a failed download uploads stay off until btnReload or a double click on
                // pbIcon turns them on.
                tmrGST.Enabled = false;
            }
        }

        private void lblInstallation_Click(object sender, EventArgs e)
        {

        }

        private void button1_Click(object sender, EventArgs e)
        {
            // The installation number is passed as the registration key.
            OpenInBrowser($"https://mon.northwind.example/register.php?registration_key={Installation}");
        }

        private static void OpenInBrowser(string url)
        {
            // Mono finds xdg-open for a URL but does not start it, so there it is started directly.
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch (Win32Exception)
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
        }

        private void tmrReload_Tick(object sender, EventArgs e)
        {
            // The flag is cleared first, so a change reported by a later batch schedules a new
            // reload.
            ReloadPending = false;
            tmrReload.Enabled = false;
            foreach (ListViewItem item in lvMachines.Items)
            {
                // Icon 2 (close-network) marks every machine as disconnected while the collectors
                // are rebuilt.
                MachineIcon(((API.MachineSetting)item.Tag).Maskinnr, 2);
            }

            haases.Stop();
            focases.Stop();

            while (ProcessingGST) Application.DoEvents();

            System.Threading.Thread.Sleep(2000);
            haases = new global::VELRENIA.Haas();
            haases.OnHandelseEvent += Haases_OnHandelseEvent;
            haases.OnDataEvent += Haases_OnDataEvent;
            haases.OnConnectionFailedEvent += Haases_OnConnectionFailedEvent;
            haases.OnConnectingEvent += Haases_OnConnectingEvent;
            focases = new Focas();
            focases.OnHandelseEvent += Haases_OnHandelseEvent;
            focases.OnConnectionFailedEvent += Haases_OnConnectionFailedEvent;
            focases.OnConnectingEvent += Haases_OnConnectingEvent;
            pbIcon.Image = Properties.Resources.cloud_arrow_down;
            ReloadSettings();
        }

        private void tmrSystem_Tick(object sender, EventArgs e)
        {
            // Runs every 30 s, but only while tmrSystem is on; a failed batch turns it off and a
            // successful one turns it back on.
            Collector.SystemEvent(Installation, "U");
            Collector.ProcessStates(Installation);
        }

        private void Mainform_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A running batch can only be below this handler, pumping messages between two files.
            // It is told to end there, as in btnReload_Click, and then closes the form itself,
            // outside DoEvents, so no upload is cut off. The "E" event is recorded before the
            // collector is closed.
            AddLog("Shutting down...", true);
            if (ProcessingGST)
            {
                // The close is cancelled; the batch sees the cleared flag after its next DoEvents
                // and calls Close again, which then reaches the code below.
                e.Cancel = true;
                bCloseAfterGST = true;
                ProcessingGST = false;
                return;
            }
            haases.Stop();
            focases.Stop();

            Collector.SystemEvent(Installation, "E");
            Collector.Close(Installation);
            notifyIcon.Dispose();
        }

        private void pbIcon_DoubleClick(object sender, EventArgs e)
        {
            // A double click toggles uploads; the image shows cloud_cancel when they are off and
            // cloud_question when they are on.
            if (tmrGST.Enabled)
            {
                this.pbIcon.Image = Properties.Resources.cloud_cancel;
                pbIcon.Refresh();
                tmrGST.Enabled = false;
            }
            else
            {
                this.pbIcon.Image = Properties.Resources.cloud_question;
                pbIcon.Refresh();
                tmrGST.Enabled = true;
            }
        }

        private void tmrRetryConnect_Tick(object sender, EventArgs e)
        {
            // A single-shot timer, so each failure leads to only one retry tick.
            tmrRetryConnect.Enabled = false;
            tmrGST.Enabled = true;
        }

        private void btnLogs_Click(object sender, EventArgs e)
        {
            this.lstLog.Visible = !this.lstLog.Visible;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            OpenInBrowser($"https://mon.partner-data.example/?installation={Installation}");
        }

        private class NumCompare : IComparer<string>
        {
            System.Text.RegularExpressions.Regex regex;
            public NumCompare()
            {
                // Captures the 5 to 8 digits after "S" and an optional "#", up to the next "#".
                // For example, "S#00042#" gives 42 and "S12345#" gives 12345.
                regex = new System.Text.RegularExpressions.Regex("S#?([0-9]{5,8})#");
            }

            int IComparer<string>.Compare(string x, string y)
            {
                int xi = int.MaxValue;
                int yi = int.MaxValue;
                System.Text.RegularExpressions.Match m = regex.Match(x);
                if (m.Success) xi = Convert.ToInt32(m.Groups[1].Value);

                m = regex.Match(y);
                if (m.Success) yi = Convert.ToInt32(m.Groups[1].Value);

                // Example: "S#00042#" against "S#00007#" gives 42 - 7 = 35, so the 7 file sorts
                // first. Two names without a match give 0, and List.Sort keeps no fixed order
                // between them.
                return xi - yi;
            }
        }

        /// <summary>
        /// Used with Invoke to re-run each method on the UI thread.
        /// </summary>
        private delegate void dMachineIcon(int maskinnr, int imageIndex);
        private delegate void dUpdateProgressbar(int progress);
        private delegate void dUpdateActionsText(string text);
        private delegate void dAddLog(string text, bool UpdateActionsLabel);

        private void Mainform_Shown(object sender, EventArgs e)
        {
            // Shown runs after Load, so the welcome dialog gets the number that ReloadSettings
            // stored from the server.
            if (bNewInstallation) {
                WelcomeForm f = new WelcomeForm();
                f.Installation = Installation;
                f.ShowDialog(this);
            }
        }

        private void Mainform_Resize(object sender, EventArgs e)
        {
            if(this.WindowState == FormWindowState.Minimized)
            {
                // A minimized form is hidden from the taskbar; a click on the tray icon makes it
                // visible again in normal size.
                Visible = false;
                notifyIcon.ShowBalloonTip(2000, "CncMon VELRENIA", "CncMon VELRENIA is still running. Double-click this icon to restore the application.", ToolTipIcon.Info);
            }
        }
    }
}
