/*
 * Runs the Fanuc collector against the stub FOCAS library, which reads each control's state from a
 * file named after its loopback port, so every test writes the files for its own ports and deletes
 * them at the end. Rewriting a file while the collector polls changes what the next poll reads.
 * The tests cover the events of a running control, Stop across ten machines, a refused connection,
 * aborting a finished AbortableBackgroundWorker, and the mapping of status codes to a mode through
 * the private get_stat and ProcessState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FanucMon;
using VELRENIA;
using Xunit;
using static VELRENIA.CncMon;

namespace CncMonClient.Tests
{
    /// <summary>
    /// The Fanuc collector, reading its control through the FOCAS stand-in's state file.
    /// </summary>
    public class FocasTests
    {
        static string StateFile(int port)
        {
            return Path.Combine(Environment.CurrentDirectory, "focas-127.0.0.1-" + port + ".txt");
        }

        [Fact]
        public void A_running_control_gives_production_then_alarm_then_a_part_count()
        {
            string file = StateFile(20001);
            File.WriteAllText(file, "cnc_type=31\naut=1\nrun=3\nalarm=0\nparts=5\nexe_name=O7\n");
            List<HandelseEventArgs> events = new List<HandelseEventArgs>();
            Focas focas = new Focas();
            focas.OnHandelseEvent += (sender, e) => { lock (events) events.Add(e); };
            // seen waits up to six seconds for any recorded event to match; the list is locked
            // because events are added from the worker's thread.
            Func<Func<HandelseEventArgs, bool>, bool> seen = test => Reflect.WaitFor(() => { lock (events) return events.Any(test); }, 6000);
            try
            {
                focas.StartCollect(3, "127.0.0.1", 20001);
                Assert.True(seen(e => e.IsProd && e.IsMask && e.Program == "O7" && e.Maskinnr == 3));

                File.WriteAllText(file, "cnc_type=31\naut=1\nrun=3\nalarm=1\nalarm_msg=1000 EMERGENCY STOP\nparts=5\n");
                // With alarm=1 the event is an alarm and not production, although run is still 3,
                // and it carries the alarm message from the file.
                Assert.True(seen(e => e.IsAlarm && !e.IsProd && e.Text == "1000 EMERGENCY STOP"));
                Assert.True(focas.ALRM(3));

                File.WriteAllText(file, "cnc_type=31\naut=1\nrun=3\nalarm=0\nparts=6\n");
                // The part counter going from 5 to 6 marks the event as counted, with production
                // back because alarm is 0 again.
                Assert.True(seen(e => e.IsCounter && e.IsProd));
            }
            finally
            {
                focas.Stop();
                File.Delete(file);
            }
        }

        /// <summary>
        /// Stop reaches every machine's worker while the completions of those already aborted
        /// remove them from the list, and each worker frees its library handle, and so the
        /// control's connection.
        /// </summary>
        [Fact]
        public void Stop_ends_the_polling_of_every_machine_and_frees_their_handles()
        {
            int[] ports = Enumerable.Range(20021, 10).ToArray();
            foreach (int port in ports)
                File.WriteAllText(StateFile(port), "cnc_type=31\naut=1\nrun=3\n");
            int events = 0;
            Focas focas = new Focas();
            focas.OnHandelseEvent += (sender, e) => Interlocked.Increment(ref events);
            for (int i = 0; i < ports.Length; i++)
                focas.StartCollect(i + 1, "127.0.0.1", ports[i]);
            try
            {
                // Waits for at least 20 events, twice the number of machines, before stopping.
                Assert.True(Reflect.WaitFor(() => events >= 2 * ports.Length, 15000));
                focas.Stop();
                // The first pause lets workers that were mid-poll finish; the count taken then
                // must not grow over the next 2.5 seconds.
                Thread.Sleep(2500);
                int stopped = events;
                Thread.Sleep(2500);
                Assert.Equal(stopped, events);
            }
            finally
            {
                foreach (int port in ports)
                    File.Delete(StateFile(port));
            }
            // The stub's private handle map, read by reflection, must hold no file of these ports,
            // so each worker freed its handle.
            Dictionary<ushort, string> handles = (Dictionary<ushort, string>)typeof(Focas1).GetField("files", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            lock (handles)
                Assert.DoesNotContain(handles.Values, file => ports.Any(port => file.EndsWith("-" + port + ".txt")));
        }

        [Fact]
        public void A_control_without_a_state_file_refuses_the_connection()
        {
            int failed = 0;
            Focas focas = new Focas();
            focas.OnConnectionFailedEvent += (sender, e) => failed = e.Maskinnr;
            // No state file exists for port 20002, so the stub refuses the connection and machine
            // 4 is reported as failed.
            focas.StartCollect(4, "127.0.0.1", 20002);
            try
            {
                Assert.True(Reflect.WaitFor(() => failed == 4, 5000, pump: true));
            }
            finally
            {
                focas.Stop();
            }
        }

        [Fact]
        public void Aborting_a_worker_whose_work_has_ended_leaves_the_next_work_on_its_pool_thread_alone()
        {
            Thread ran = null;
            AbortableBackgroundWorker worker = new AbortableBackgroundWorker();
            worker.DoWork += (sender, e) => ran = Thread.CurrentThread;
            worker.RunWorkerAsync();
            // Waits until the work has run and the worker is no longer busy, so its pool thread is
            // free to take other work.
            Assert.True(Reflect.WaitFor(() => ran != null && !worker.IsBusy, 3000));

            // Work items are queued until one runs on the worker's former thread; that one waits.
            ManualResetEvent release = new ManualResetEvent(false);
            bool reused = false, aborted = false;
            // Each item reports before the next is queued; at most 200 are tried, and the one that
            // lands on the recorded thread blocks until release is set.
            for (int i = 0; i < 200 && !reused; i++)
            {
                ManualResetEvent started = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        reused = Thread.CurrentThread == ran;
                        started.Set();
                        if (reused) release.WaitOne();
                    }
                    catch (ThreadAbortException) { aborted = true; Thread.ResetAbort(); }
                });
                started.WaitOne();
            }
            // Abort is called while that item waits; its catch would record a
            // ThreadAbortException, so aborted staying false shows the abort did not reach the
            // thread's new work.
            worker.Abort();
            Thread.Sleep(200);
            release.Set();
            Assert.True(reused);
            Assert.False(aborted);
        }

        /// <summary>
        /// Each series has its own aut and run codes; ProcessState turns them into the mode.
        /// </summary>
        [Theory]
        [InlineData("31", 1, 3, 0, "PROD")]
        [InlineData("31", 1, 0, 0, "AVBS")]
        [InlineData("31", 1, 2, 0, "ALRM")]
        [InlineData("31", 1, 1, 0, "ALRM")]
        [InlineData("16", 1, 3, 0, "PROD")]
        [InlineData("16", 1, 0, 0, "AVBS")]
        [InlineData("15", 2, 2, 0, "PROD")]
        [InlineData("31", 4, 0, 0, "MANU")]
        [InlineData("31", 0, 3, 0, "AVBS")]
        [InlineData("31", 1, 3, 1, "ALRM")]
        public void Status_codes_of_each_series_become_the_mode(string cncType, int aut, int run, int alarm, string mode)
        {
            // For series 31, aut 1 with run 3 gives PROD, run 1 or 2 gives ALRM, aut 4 gives MANU,
            // aut 0 gives AVBS and alarm 1 gives ALRM even with run 3; series 15 counts aut 2 with
            // run 2 as PROD.
            string file = StateFile(20003);
            File.WriteAllText(file, $"cnc_type={cncType}\naut={aut}\nrun={run}\nalarm={alarm}\n");
            ushort handle;
            Assert.Equal(Focas1.EW_OK, Focas1.cnc_allclibhndl3("127.0.0.1", 20003, 10, out handle));
            try
            {
                Focas focas = new Focas();
                Item item = new Item { MachineType = cncType };
                // The handle is opened directly on the stub, and the private get_stat and
                // ProcessState are called by reflection with the series given as MachineType.
                MTState state = (MTState)Reflect.Call(focas, "get_stat", handle, item);
                Reflect.Call(focas, "ProcessState", state, item);
                Assert.Equal(mode, state.ExecMode);
            }
            finally
            {
                Focas1.cnc_freelibhndl(handle);
                File.Delete(file);
            }
        }
    }
}
