/*
 * Drives the real main form through its private handlers and timers, using MainformHost and the
 * fakes from the helpers. Results are checked through what lands in the temporary queue folder,
 * what the fake server received, and the state of labels, list items and timers. Handlers are
 * mostly called directly on the test thread, which owns the form. Where the form has to run
 * timers, dialogs or queued calls, the test waits with message pumping. Each test builds its own
 * fakes and host, and settings.json is restored between them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Timer = System.Windows.Forms.Timer;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CncMonClient.Tests
{
    /// <summary>
    /// The main form as Program builds it, under a display, with its API pointed at a listener
    /// inside the test.
    /// </summary>
    public class MainformTests
    {
        /// <summary>
        /// Shape of the settings reply; FakeApi serializes it to JSON.
        /// </summary>
        static object Settings(long installation, params object[] machines)
        {
            return new { Installation = installation, MachineSettings = machines };
        }

        /// <summary>
        /// Every machine is on loopback, so the port decides whether a fake control answers or the
        /// connection is refused.
        /// </summary>
        static object Machine(int maskinnr, int port, string control, string namn)
        {
            return new { Maskinnr = maskinnr, MachineIP = "127.0.0.1", MachinePort = port, MachineControl = control, Namn = namn };
        }

        /// <summary>
        /// A submit reply. changed: true is what sets ReloadPending in the test that rebuilds the
        /// machines.
        /// </summary>
        static object Accepted(bool changed = false)
        {
            return new { result = true, changed };
        }

        /// <summary>
        /// Creates empty files named with the sequence number padded to eight digits, for Maskinnr
        /// 1 with event KTKT and type S; 9 gives S00000009.
        /// </summary>
        static void Queue(MainformHost host, params int[] numbers)
        {
            foreach (int number in numbers)
                File.Create(Path.Combine(host.Queue.Folder, $"S{number:D8}#1#1#KTKT#S#20261213-120000#0##")).Dispose();
        }

        [Fact]
        public void Start_without_a_server_writes_the_system_start_event_and_keeps_uploads_off()
        {
            // Port 1 on loopback is used as a server address expected to refuse, so the settings
            // download fails and the form runs on the stored number.
            using (MainformHost host = new MainformHost(555000111222, "http://127.0.0.1:1"))
            {
                host.Form.Show();

                // Machine 0 holds the system events. The number 555000111222 can only come from
                // settings.json, since no download succeeded.
                Assert.Contains(host.Queue.Names, n => n.StartsWith("S00000000#555000111222#0#SYSM#S#"));
                Assert.Equal("http://127.0.0.1:1", host.Get<API.SystemSettings>("APISettings").RemoteApUrl);
                Assert.Equal("Startup done", host.Get<Label>("lblActions").Text);
                Assert.True(host.Get<NotifyIcon>("notifyIcon").Visible);
                // Without settings from the server, uploads stay off.
                Assert.False(host.Get<Timer>("tmrGST").Enabled);
                Assert.Empty(host.MachineList);
                Assert.Equal(555000111222, host.StoredInstallation);
            }
        }

        [Fact]
        public void Settings_download_saves_and_shows_the_number_and_lists_the_machines()
        {
            // Machine 1 gets a port nobody listens on and machine 2 a fixed one; only the list is
            // checked, not whether they connect.
            using (FakeApi api = new FakeApi((path, body) => Settings(123456789012, Machine(1, Reflect.FreePort(), "Haas", "Mill"), Machine(2, 20010, "Fanuc", "Lathe"))))
            using (MainformHost host = new MainformHost(42, api.Url))
            {
                host.Call("ReloadSettings");

                // The request carries the stored 42. The reply's 123456789012 replaces it both on
                // screen, grouped as 123-456-789-012, and in settings.json.
                Assert.Equal(42, api.SettingsRequests.Single()["Installation"].Value<long>());
                Assert.Equal("123-456-789-012", host.Get<Label>("lblInstallation").Text);
                Assert.Equal(new[] { "1 Mill", "2 Lathe" }, host.MachineList);
                Assert.Equal(123456789012, host.StoredInstallation);
                Assert.True(host.Get<Timer>("tmrGST").Enabled);
            }
        }

        [Fact]
        public void First_run_welcomes_the_user_with_the_new_installation_number()
        {
            // A stored 0 is what leads to the welcome path; the reply supplies 987654321098.
            using (FakeApi api = new FakeApi((path, body) => Settings(987654321098)))
            using (MainformHost host = new MainformHost(0, api.Url))
            {
                string welcome = null;
                // The welcome form may hold this thread in its own message loop. A WinForms timer
                // ticks in any message loop on the thread, so it can capture the texts and close
                // the form.
                Timer closer = new Timer { Interval = 200 };
                closer.Tick += (sender, e) =>
                {
                    Form form = Application.OpenForms.OfType<WelcomeForm>().FirstOrDefault();
                    // Ticks before the welcome form is showing are skipped.
                    if (form == null || !form.Visible) return;
                    welcome = string.Join(" ", form.Controls.Cast<Control>().Select(c => c.Text));
                    form.Close();
                };
                closer.Start();
                host.Form.Show();
                // Pumping keeps the timer ticking in case Show returned before the welcome form
                // was closed.
                Reflect.WaitFor(() => welcome != null, 10000, pump: true);
                closer.Dispose();

                Assert.Contains("987654321098", welcome);
            }
        }

        [Fact]
        public void A_refused_machine_shows_the_failed_icon_and_a_log_line_ends_its_state_and_is_tried_again()
        {
            // The port comes from FreePort with no listener behind it, so each attempt to reach
            // machine 1 is refused.
            using (FakeApi api = new FakeApi((path, body) => Settings(100000000001, Machine(1, Reflect.FreePort(), "Haas", "Mill"))))
            using (MainformHost host = new MainformHost(100000000001, api.Url))
            {
                // The log button is pressed before Show, so that logging covers the first refused
                // attempt checked below.
                host.Call("btnLogs_Click", null, EventArgs.Empty);
                host.Form.Show();
                ListViewItem machine = host.Get<ListView>("lvMachines").Items[0];

                // Image index 2 is the failed-connection icon.
                Assert.True(Reflect.WaitFor(() => machine.ImageIndex == 2, 5000, pump: true));
                Assert.Contains(host.Get<ListBox>("lstLog").Items.Cast<string>(), line => line.EndsWith("Connection failed 1"));
                // One refused attempt writes exactly these two end events for machine 1.
                Assert.Equal(new[] { "KTKT E", "MASK E" }, host.Queue.Events(1));
                // The new try, about ten seconds later, fails the same way.
                Assert.True(Reflect.WaitFor(() => host.Queue.Events(1).Count == 4, 13000, pump: true));
            }
        }

        [Fact]
        public void Upload_sends_the_queue_in_sequence_order_deletes_what_is_accepted_and_stops_at_a_failure()
        {
            using (FakeApi api = new FakeApi((path, body) => Accepted()))
            using (MainformHost host = new MainformHost(100000000001, api.Url))
            {
                // Created out of order; the upload must follow the padded names, which gives 9,
                // 10, 100.
                Queue(host, 100, 9, 10);
                // Called on the test thread, so the whole batch has run before the asserts.
                host.Call("tmrGST_Tick", null, EventArgs.Empty);

                Assert.Equal(new[] { "S00000009", "S00000010", "S00000100" }, api.Submitted.Select(a => (string)a["Counter"]));
                Assert.Empty(host.Queue.Names);
                // All three files were accepted, so all were deleted.
                Assert.Equal("3 events processed", host.Get<Label>("lblActions").Text);
                Assert.True(host.Get<Timer>("tmrGST").Enabled);

                // Only S00000012 gets a 500. Answer is read per request, so the swap affects the
                // next batch.
                api.Answer = (path, body) => (string)body["Counter"] == "S00000012" ? null : Accepted();
                Queue(host, 11, 12, 13);
                host.Call("tmrGST_Tick", null, EventArgs.Empty);

                // 11 is accepted and deleted, 12 fails, and 13 is never sent, which leaves two
                // files.
                Assert.Equal(new[] { "S00000011", "S00000012" }, api.Submitted.Skip(3).Select(a => (string)a["Counter"]));
                Assert.Equal(2, host.Queue.Names.Count);
                // A failed submit turns off both uploads and the system heartbeat and starts the
                // retry timer.
                Assert.False(host.Get<Timer>("tmrGST").Enabled);
                Assert.False(host.Get<Timer>("tmrSystem").Enabled);
                Assert.True(host.Get<Timer>("tmrRetryConnect").Enabled);
            }
        }

        [Fact]
        public void A_changed_answer_rebuilds_the_machines_from_fresh_settings_after_the_batch()
        {
            // Captured by the lambda, so reassigning it below changes the next settings reply.
            object settings = Settings(100000000001, Machine(1, 20011, "Fanuc", "Old"));
            using (FakeApi api = new FakeApi((path, body) => path.EndsWith("/data/submit") ? Accepted(true) : settings))
            using (MainformHost host = new MainformHost(100000000001, api.Url))
            {
                host.Call("ReloadSettings");
                Queue(host, 1, 2);
                host.Call("tmrGST_Tick", null, EventArgs.Empty);

                // Both files are still sent; the changed flag does not cut the batch short.
                Assert.Equal(2, api.Submitted.Count);
                Assert.True(host.Form.ReloadPending);
                // The rebuild is left to tmrReload, and uploads stay off until it runs.
                Assert.True(host.Get<Timer>("tmrReload").Enabled);
                Assert.False(host.Get<Timer>("tmrGST").Enabled);

                settings = Settings(100000000001, Machine(3, 20012, "Fanuc", "New"));
                host.Call("tmrReload_Tick", null, EventArgs.Empty);

                // Machine 1 is gone; only the fresh machine 3 is listed.
                Assert.Equal(new[] { "3 New" }, host.MachineList);
                Assert.False(host.Form.ReloadPending);
                Assert.True(host.Get<Timer>("tmrGST").Enabled);
            }
        }

        [Fact]
        public void Reload_button_restarts_collection_with_part_count_data_from_haas()
        {
            int parts = 7;
            // ?Q104 gets the mode; any other query gets a program line whose count is read from
            // parts on each call, so changing parts changes later replies.
            using (FakeHaasControl control = new FakeHaasControl(query => query == "?Q104" ? "MODE, MEM" : $"PROGRAM, O5, IDLE, PARTS, {parts}"))
            using (FakeApi api = new FakeApi((path, body) => Settings(100000000001, Machine(1, control.Port, "Haas", "Mill"))))
            using (MainformHost host = new MainformHost(100000000001, api.Url))
            {
                host.Call("ReloadSettings");
                // Collection is running once a DATA D event exists for machine 1.
                Assert.True(Reflect.WaitFor(() => host.Queue.Events(1).Contains("DATA D"), 5000, pump: true));

                // parts changes to 8 only after the reload, so a file ending in #PARTS#8 shows
                // data is still collected after it.
                host.Call("btnReload_Click", null, EventArgs.Empty);
                parts = 8;

                // One request from ReloadSettings and one from the button.
                Assert.Equal(2, api.SettingsRequests.Count);
                Assert.True(Reflect.WaitFor(() => host.Queue.Names.Any(n => n.Contains("#DATA#D#") && n.EndsWith("#PARTS#8")), 5000, pump: true));
                // Image index 3 is the icon a machine reached by the fake control shows here.
                Assert.Equal(3, host.Get<ListView>("lvMachines").Items[0].ImageIndex);
            }
        }

        [Fact]
        public void Heartbeat_writes_system_updates_and_closing_ends_the_system_and_every_connected_machine()
        {
            // A BUSY status leads to the PROD S event that the wait below looks for.
            using (FakeHaasControl control = new FakeHaasControl(query => query == "?Q104" ? "MODE, MEM" : "STATUS, BUSY"))
            using (FakeApi api = new FakeApi((path, body) => Settings(100000000001, Machine(1, control.Port, "Haas", "Mill"))))
            using (MainformHost host = new MainformHost(100000000001, api.Url))
            {
                host.Call("ReloadSettings");
                Assert.True(Reflect.WaitFor(() => host.Queue.Events(1).Contains("PROD S"), 5000, pump: true));

                // The heartbeat adds SYSM U under machine 0.
                host.Call("tmrSystem_Tick", null, EventArgs.Empty);
                Assert.Equal("SYSM U", host.Queue.Events(0).Last());

                // Called directly with null sender and arguments; only the events it writes are
                // checked.
                host.Call("Mainform_FormClosing", null, null);
                Assert.Equal("SYSM E", host.Queue.Events(0).Last());
                // The last three events of machine 1 end its open KTKT, MASK and PROD states.
                Assert.Equal(new[] { "KTKT E", "MASK E", "PROD E" }, host.Queue.Events(1).Skip(host.Queue.Events(1).Count - 3));
            }
        }

        /// <summary>
        /// A reload or a close handled while a batch pumps messages between two files ends the batch
        /// there; the files not yet sent stay queued.
        /// </summary>
        [Fact]
        public void Reload_and_close_during_an_upload_batch_end_it_after_the_file_sent()
        {
            // Each submit takes 150 ms, so the batch lasts long enough for a queued call to run
            // between two files.
            using (FakeApi api = new FakeApi((path, body) =>
            {
                if (!path.EndsWith("/data/submit")) return Settings(100000000001);
                System.Threading.Thread.Sleep(150);
                return Accepted();
            }))
            using (MainformHost host = new MainformHost(100000000001, api.Url))
            {
                Queue(host, 1, 2, 3, 4, 5, 6);
                // BeginInvoke only queues the click; it runs when the batch next pumps messages on
                // this thread.
                host.Form.BeginInvoke(new Action(() => host.Call("btnReload_Click", null, EventArgs.Empty)));
                host.Call("tmrGST_Tick", null, EventArgs.Empty);

                // A single settings request shows the reload ran once, during the batch.
                Assert.Single(api.SettingsRequests);
                // Sent files were deleted, and the ones not sent stay queued.
                Assert.Equal(6 - api.Submitted.Count, host.Queue.Names.Count);
                Assert.NotEmpty(host.Queue.Names);
                // After a batch ended by a reload, uploads are on again.
                Assert.True(host.Get<Timer>("tmrGST").Enabled);

                // The queued close runs inside the second batch the same way.
                host.Form.BeginInvoke(new Action(host.Form.Close));
                host.Call("tmrGST_Tick", null, EventArgs.Empty);

                Assert.Equal("SYSM E", host.Queue.Events(0).Last());
                // Unsent files still carry machine 1's KTKT S events.
                Assert.Contains(host.Queue.Events(1), e => e == "KTKT S");
                Assert.True(host.Form.IsDisposed);
            }
        }

        [Fact]
        public void Double_clicking_the_status_icon_pauses_and_resumes_uploads()
        {
            using (MainformHost host = new MainformHost(100000000001))
            {
                Timer upload = host.Get<Timer>("tmrGST");
                // Turned on by hand, so the first double-click has something to pause.
                upload.Enabled = true;
                host.Call("pbIcon_DoubleClick", null, EventArgs.Empty);
                Assert.False(upload.Enabled);
                host.Call("pbIcon_DoubleClick", null, EventArgs.Empty);
                Assert.True(upload.Enabled);
            }
        }

        [Fact]
        public void Account_and_web_buttons_ask_the_browser_for_pages_with_the_installation_number()
        {
            string log = Path.GetTempFileName();
            string browser = Path.GetTempFileName();
            // A shell script stands in for the browser and appends its first argument to log. The
            // test relies on BROWSER to route page opening to it.
            File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" >> {log}\n");
            // The script has to be executable to be started.
            System.Diagnostics.Process.Start("chmod", "+x " + browser).WaitForExit();
            Environment.SetEnvironmentVariable("BROWSER", browser);
            using (MainformHost host = new MainformHost(100000000001))
            {
                // Installation is set straight in the field, so both pages must carry 123456789012
                // whatever settings.json holds.
                Reflect.Set(host.Form, "Installation", 123456789012L);
                host.Call("button1_Click", null, EventArgs.Empty);
                host.Call("button3_Click", null, EventArgs.Empty);

                // Pages open in separate processes, so the test waits until both lines are
                // written.
                Assert.True(Reflect.WaitFor(() => File.ReadAllLines(log).Length == 2, 10000));
                // Sorted, because the two openings can finish in either order.
                string[] pages = File.ReadAllLines(log).OrderBy(p => p).ToArray();
                Assert.StartsWith("https://mon.northwind.example/register.php?registration_key=123456789012", pages[0]);
                Assert.StartsWith("https://mon.partner-data.example/?installation=123456789012", pages[1]);
            }
        }

        [Fact]
        public void Minimizing_hides_the_window_to_the_tray_and_a_tray_click_restores_it()
        {
            // Minimizing is the window manager's work, so one runs for this test.
            Process manager = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false });
            try
            {
                // Gives the window manager a second to start before the form is shown.
                System.Threading.Thread.Sleep(1000);
                // The address is expected to refuse, so startup gets no settings and nothing else
                // changes the window.
                using (MainformHost host = new MainformHost(100000000001, "http://127.0.0.1:1"))
                {
                    host.Form.Show();
                    host.Form.WindowState = FormWindowState.Minimized;
                    Assert.True(Reflect.WaitFor(() => !host.Form.Visible, 5000, pump: true));

                    // Mono brings a window that it minimized itself back on the second click.
                    for (int click = 0; click < 2 && !host.Form.Visible; click++)
                    {
                        host.Call("NotifyIcon_Click", null, EventArgs.Empty);
                        // The result is not asserted here; the loop condition and the asserts
                        // after it decide.
                        Reflect.WaitFor(() => host.Form.Visible && host.Form.WindowState == FormWindowState.Normal, 2000, pump: true);
                    }
                    Assert.True(host.Form.Visible);
                    Assert.Equal(FormWindowState.Normal, host.Form.WindowState);
                }
            }
            finally
            {
                // Killed in finally so the window manager does not outlive a failed test.
                manager.Kill();
            }
        }
    }
}
