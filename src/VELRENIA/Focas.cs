/*
 * Polls machine controllers through the Focas1 library, with one background worker per machine,
 * and turns each poll into a classified state and a notification event. StartCollect builds an
 * Item and starts a worker. That worker's bw_DoWork connects, reads system info once, then loops
 * about once a second through get_stat, ProcessState and HandleState, and publishes a copy of each
 * state into States by machine number. When a worker finishes, bw_RunWorkerCompleted either
 * restarts it at once or, after a failed connect, schedules a retry ten seconds later. The shared
 * Running flag, each Item's Aborted flag and the locked bws list are how Close, Cancel and Stop
 * halt polling and restarts.
 */
using static VELRENIA.CncMon;
using FanucMon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace VELRENIA
{
    /// <summary>
    /// One instance can watch several machines at once. Each worker writes only its own Item and
    /// its own slot in States, while Running and bws are shared by all of them.
    /// </summary>
    public class Focas
    {
        public delegate void HandelseEventHandler(object sender, HandelseEventArgs e);
        /// <summary>
        /// Raised on a worker thread once per poll, from the second successful poll of a connection
        /// onward, because HandleState only runs when a previous state exists.
        /// </summary>
        public event HandelseEventHandler OnHandelseEvent;
        public delegate void ConnectionFailedEventHandler(object sender, ConnectionNotifyEventArgs e);
        /// <summary>
        /// Raised from bw_RunWorkerCompleted each time a connect attempt fails, just before the
        /// retry timer is armed.
        /// </summary>
        public event ConnectionFailedEventHandler OnConnectionFailedEvent;
        public delegate void ConnectingEventHandler(object sender, ConnectionNotifyEventArgs e);
        /// <summary>
        /// Raised on the timer thread right before a retry connect is started.
        /// </summary>
        public event ConnectingEventHandler OnConnectingEvent;
        private List<MTEvent> Events = new List<MTEvent>();
        /// <summary>
        /// Indexed directly by machine number, with slot 0 left null. Worker threads store clones
        /// here, and MODE, EXEC and ALRM read them.
        /// </summary>
        public List<MTState> States = new List<MTState>();
        /// <summary>
        /// Holds the workers that have not completed yet. Entries are added on start and removed on
        /// completion from different threads, so every access takes a lock on this list.
        /// </summary>
        private List<AbortableBackgroundWorker> bws = new List<AbortableBackgroundWorker>();
        /// <summary>
        /// Records each machine number passed to StartCollect. Nothing in this class removes
        /// entries, and a repeated number is simply added again.
        /// </summary>
        private List<int> focases = new List<int>();
        /// <summary>
        /// Every Item ever started. Stop marks them all Aborted, but they stay in the list.
        /// </summary>
        private List<Item> items = new List<Item>();
        private string IniFile;
        /// <summary>
        /// Cleared by Close and Cancel and set again by every StartCollect. While it is false, poll
        /// loops stop and completions do not restart their workers.
        /// </summary>
        public bool Running = true;
        private bool debug = false;
        public bool UseFeedOverride { get; set; }
        /// <summary>
        /// Sizes States: the constructor creates 101 entries, so valid machine numbers are 1 to
        /// 100.
        /// </summary>
        public const int MaxNumberOfMachines = 100;

        /// <summary>
        /// Clears Running, pauses 100 ms, aborts every worker still in bws, then pauses again. An
        /// exception from one Abort is swallowed so the remaining workers are still aborted.
        /// </summary>
        public void Close()
        {
            Running = false;
            System.Threading.Thread.Sleep(100);
            lock (bws)
            foreach (AbortableBackgroundWorker bw in bws)
            {
                try
                {
                    if (bw != null)
                        bw.Abort();
                }
                catch (Exception)
                {
                }
            }
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Does the same as Close except for the final 100 ms pause.
        /// </summary>
        public void Cancel()
        {
            Running = false;
            System.Threading.Thread.Sleep(100);
            lock (bws)
            foreach (AbortableBackgroundWorker bw in bws)
            {
                try
                {
                    if (bw != null)
                        bw.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Puts a null at index 0 and a fresh MTState at each index from 1 to 100. A machine number
        /// therefore addresses its slot without offset, and a worker for a number above 100 would
        /// fail when it writes States.
        /// </summary>
        public Focas()
        {
            UseFeedOverride = false;
            States.Add(null);
            for (int i = 1; i <= MaxNumberOfMachines; i++)
            {
                States.Add(new MTState());
            }
        }

        /// <summary>
        /// Registers one machine and starts polling it in the background, then returns at once. The
        /// Item carries the connection data and options into the worker and back out through
        /// e.Result, and the same Item is reused for every restart. Calling this twice with the
        /// same number starts two workers that write the same States slot.
        /// </summary>
        public void StartCollect(int maskinnr, string ip, int port)
        {
            Running = true;
            UseFeedOverride = false;
            Item item = new Item();
            item.Host = ip;
            item.Port = (ushort)port;
            item.MachineNumber = maskinnr;
            item.UseWait = false;
            item.UseOverride = false;
            // Counted in seconds: bw_DoWork multiplies it by 1000 and compares it with
            // Environment.TickCount milliseconds.
            item.WaitTimeout = 10;
            items.Add(item);
            AbortableBackgroundWorker bw = new AbortableBackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.WorkerSupportsCancellation = true;
            // The worker is running before it is added to bws, and the add is locked because
            // completions remove entries from other threads.
            bw.RunWorkerAsync(item);
            lock (bws)
                bws.Add(bw);
            focases.Add(maskinnr);
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The finished worker is removed so that Abort in Close, Cancel and Stop only reaches
            // live workers. Completions and retry timers run on other threads than Stop, so the
            // list is only touched under its lock.
            lock (bws)
                bws.Remove((AbortableBackgroundWorker)sender);
            // A cancelled run, or a run that ends after Running was cleared, stops here with no
            // event and no restart. A failed connect raises ConnectionFailed and arms a delayed
            // retry. Any other completion, which means the poll loop ended because a status read
            // failed, restarts at once with the same Item.
            if (Running == true && !e.Cancelled)
            {
                Item item = (Item)e.Result;
                if (item.ConnectFailed == true)
                {
                    if (OnConnectionFailedEvent != null)
                    {
                        ConnectionNotifyEventArgs evlocal = new ConnectionNotifyEventArgs(item.MachineNumber);
                        OnConnectionFailedEvent(this, evlocal);
                    }
                    if (!item.Aborted && !((AbortableBackgroundWorker)sender).Aborted)
                    {
                        System.Threading.Timer retryTimer = null;   // need to initialize since we're referencing it in the anon method
                        // With a due time of 10000 ms and an Infinite period the timer fires once.
                        // The callback raises Connecting, disposes the timer, and restarts only if
                        // Stop has not marked the item and the old worker was not aborted
                        // meanwhile.
                        retryTimer = new System.Threading.Timer((state) =>
                        {
                            if (OnConnectingEvent != null)
                            {
                                ConnectionNotifyEventArgs evlocal = new ConnectionNotifyEventArgs(item.MachineNumber);
                                OnConnectingEvent(this, evlocal);
                            }
                            retryTimer.Dispose();
                            if (!item.Aborted && !((AbortableBackgroundWorker)sender).Aborted)
                                RestartBackgroundWorker(item);
                        }, null /* state */, 10000, System.Threading.Timeout.Infinite);
                    }
                }
                else
                {
                    // An aborted worker is not restarted. The item's Aborted flag is not checked
                    // on this path.
                    if (!((AbortableBackgroundWorker)sender).Aborted)
                        RestartBackgroundWorker(item);
                }
            }
        }

        /// <summary>
        /// Uses the same wiring as StartCollect but keeps the existing Item and does not add to
        /// items or focases. Those lists therefore keep one entry per StartCollect call, however
        /// many restarts follow.
        /// </summary>
        private void RestartBackgroundWorker(Item item)
        {
            AbortableBackgroundWorker bw = new AbortableBackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.WorkerSupportsCancellation = true;
            bw.RunWorkerAsync(item);
            lock (bws)
                bws.Add(bw);
        }

        /// <summary>
        /// Every log line goes to the console, and it is also appended to a fixed file while debug
        /// is set.
        /// </summary>
        private void ConsoleWriteLine(string txt)
        {
            if (debug)
                File.AppendAllText("C:\\tmp\\focas.txt", txt + "\r\n");
            Console.WriteLine(txt);
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            ushort mFlibhndl;
            MTState state = new MTState();
            MTState last_saved_state = null;
            int WaitStartTicks = 0;
            Item item = (Item)e.Argument;
            // Set before anything can return, so the completion handler always receives the Item,
            // including after the early return on a failed connect.
            e.Result = item;
            ConsoleWriteLine(String.Format("Connecting to Machine at {0} and port {1}\n", item.Host, item.Port));
            // The handle returned here is used by every later call in this run and freed in the
            // finally block. On failure the method returns before the try, so no handle is freed
            // and ConnectFailed triggers the delayed retry.
            short ret = Focas1.cnc_allclibhndl3(item.Host, item.Port, 10, out mFlibhndl);
            ConsoleWriteLine(String.Format("Connection result: {0}", ret));
            if (ret == Focas1.EW_OK)
            {
                ConsoleWriteLine("Connection successful");
                state.Availability = true;
                item.ConnectFailed = false;
            }
            else
            {
                ConsoleWriteLine("Connection failed!");
                state.Availability = false;
                item.ConnectFailed = true;
                return;
            }
            try
            {
                Focas1.ODBSYS sysinfo = new Focas1.ODBSYS();
                ret = Focas1.cnc_sysinfo(mFlibhndl, sysinfo);
                if (ret == Focas1.EW_OK)
                {
                    ConsoleWriteLine(String.Format("max axis: {0}", sysinfo.max_axis));
                    ConsoleWriteLine("cnc type: " + new string(sysinfo.cnc_type));
                    ConsoleWriteLine("mt type: " + new String(sysinfo.mt_type));
                    ConsoleWriteLine("series: " + new string(sysinfo.series));
                    ConsoleWriteLine("version: " + new string(sysinfo.version));
                    ConsoleWriteLine("axes: " + sysinfo.axes);
                    // get_stat compares this trimmed controller type string against fixed values
                    // to choose its status mapping. The Item is reused across restarts, so a
                    // failed sysinfo read keeps the type from an earlier connection.
                    item.MachineType = (new string(sysinfo.cnc_type)).Trim();
                }
                // The loop is stopped by Running, by cancellation, or by a failed status read. Abort
                // ends it from outside; the handle is freed below in either case.
                while (Running && !(sender as BackgroundWorker).CancellationPending)
                {
                    state = get_stat(mFlibhndl, item);
                    // Ten 100 ms sleeps give roughly one poll per second.
                    for (int i = 0; i < 10; i++)
                        System.Threading.Thread.Sleep(100);
                    // A null state means the status read failed. The loop ends and the worker
                    // completes normally, which bw_RunWorkerCompleted treats as a reason to
                    // reconnect at once. States keeps the last good copy for this machine.
                    if (state == null)
                    {
                        if (last_saved_state != null)
                            last_saved_state.Availability = false;
                        break;
                    }
                    // ProcessState runs before the clone so the published copy already carries
                    // ExecMode.
                    state.Availability = true;
                    ProcessState(state, item);
                    // The clone keeps the published snapshot from being changed by later edits to
                    // state, such as the Waiting mode set below, and gives readers on other
                    // threads a copy this loop no longer touches.
                    States[item.MachineNumber] = state.Clone();
                    // The first poll of each connection only becomes last_saved_state.
                    // HandleState, and with it OnHandelseEvent, runs from the second poll on.
                    if (last_saved_state != null)
                    {
                        if (item.UseWait == true)
                        {
                            if (state.Mode == ModeEnum.Edit)
                            {
                                // For example, with WaitTimeout 10 in Edit mode, the first poll
                                // with an unchanged block number starts the clock. Once more than
                                // 10000 ms pass with the block still unchanged, Mode becomes
                                // Waiting. A block change restarts the clock and leaving Edit
                                // clears it. Because ProcessState and the States copy already ran,
                                // Waiting only reaches HandleState and last_saved_state.
                                if (last_saved_state.BlockNo != state.BlockNo || WaitStartTicks == 0)
                                {
                                    WaitStartTicks = Environment.TickCount;
                                }
                                else
                                {
                                    if (WaitStartTicks + (item.WaitTimeout * 1000) < Environment.TickCount)
                                    {
                                        state.Mode = ModeEnum.Waiting;
                                    }
                                }
                            }
                            else
                            {
                                WaitStartTicks = 0;
                            }
                        }
                        HandleState(item, state, last_saved_state);
                    }
                    if (state == null)
                        last_saved_state = null;
                    else
                        last_saved_state = state.Clone();
                }
                // A pending cancellation is reported as e.Cancel, so bw_RunWorkerCompleted does
                // not restart this worker.
                if ((sender as BackgroundWorker).CancellationPending == true)
                    e.Cancel = true;
                ConsoleWriteLine(String.Format("Connection Closed: {0}", e.Cancel));
            }
            finally
            {
                // Runs whether the loop ended normally or threw, so a connected handle is released
                // either way.
                Focas1.cnc_freelibhndl(mFlibhndl);
            }
        }

        //  TurnedOff
        private void TurnedOff(Item item)
        {
        }

        //  HandleState
        private void HandleState(Item item, MTState savedState, MTState oldState)
        {
            // bw_DoWork always passes a non-null previous state, so the Program fallback reads a
            // real earlier snapshot. Part count rising between polls, for example from 41 to 42,
            // reports a finished part, while a drop such as a reset to 0 reports none.
            if (savedState != null)
            {
                if (OnHandelseEvent != null)
                {
                    HandelseEventArgs ev = new HandelseEventArgs(item.MachineNumber,
                        savedState.Availability,
                        (savedState.ExecMode == Modes.PROD),
                        (savedState.ExecMode == Modes.ALRM),
                        ((oldState != null) && (savedState.Partcount > oldState.Partcount)),
                        (savedState.ExecMode == Modes.MANU),
                        (savedState.ExecMode == Modes.WAIT),
                        false,     // PGMNOTEXEC status, does not exist on Focas
                        false,
                        (savedState.Program == null) ? oldState.Program : savedState.Program,
                        savedState.AlarmText);
                    // Handlers run synchronously on the worker thread, so time spent in them
                    // delays that machine's next poll.
                    OnHandelseEvent(this, ev);
                }
            }
        }

        /// <summary>
        /// Builds a fresh MTState from several reads on the given handle. Only a failed
        /// cnc_statinfo returns null. Any other failed read just leaves its fields unset.
        /// </summary>
        private MTState get_stat(ushort mFlibhndl, Item item)
        {
            short ret;
            int prog_number;
            int blk_no;
            MTState state;

            // The override values are only logged. None of them is stored in the returned state.
            if (item.UseOverride)
            {
                Focas1.IODBSGNL override_data = new Focas1.IODBSGNL();
                ret = Focas1.cnc_rdopnlsgnl(mFlibhndl, 2, override_data);
                if (ret == Focas1.EW_OK)
                {
                    ConsoleWriteLine(String.Format("mode {0}", override_data.mode));
                    ConsoleWriteLine(String.Format("rpd_ovrd {0}", override_data.rpd_ovrd));
                    ConsoleWriteLine(String.Format("jog_ovrd {0}", override_data.jog_ovrd));
                    ConsoleWriteLine(String.Format("feed_ovrd {0}", override_data.feed_ovrd));
                    ConsoleWriteLine(String.Format("spdl_ovrd {0}", override_data.spdl_ovrd));
                    ConsoleWriteLine(String.Format("jog_ovrd {0}", override_data.jog_ovrd));
                }
            }
            state = new MTState();
            state.CreationTimestamp = DateTime.UtcNow;
            // Program starts as the decimal text of the running program number, so 1234 becomes
            // "1234". If this read fails, Program stays unset.
            ret = Focas1.cnc_rdactpt(mFlibhndl, out prog_number, out blk_no);
            if (ret == Focas1.EW_OK)
            {
                state.BlockNo = blk_no;
                state.Program = prog_number.ToString();
                ConsoleWriteLine("blk_no: " + blk_no.ToString());
                ConsoleWriteLine("prog_number: " + prog_number.ToString());
            }

            Focas1.ODBST statinfo = new Focas1.ODBST();
            ret = Focas1.cnc_statinfo(mFlibhndl, statinfo);
            if (ret == Focas1.EW_OK)
            {
                ConsoleWriteLine(String.Format("alarm {0}", statinfo.alarm));
                ConsoleWriteLine(String.Format("aut {0}", statinfo.aut));
                ConsoleWriteLine(String.Format("dummy {0}", statinfo.dummy));
                ConsoleWriteLine(String.Format("edit {0}", statinfo.edit));
                ConsoleWriteLine(String.Format("emergency {0}", statinfo.emergency));
                ConsoleWriteLine(String.Format("motion {0}", statinfo.motion));
                ConsoleWriteLine(String.Format("mstb {0}", statinfo.mstb));
                ConsoleWriteLine(String.Format("run {0}", statinfo.run));
                ConsoleWriteLine(String.Format("tmmode {0}", statinfo.tmmode));
                // Set whenever the status read succeeds, so ProcessState classifies every state
                // this method returns.
                state.ExecModeChanged = true;
                if (statinfo.alarm > 0)
                {
                    Focas1.ODBALM alarminfo = new Focas1.ODBALM();
                    ret = Focas1.cnc_alarm(mFlibhndl, alarminfo);
                    if (ret == Focas1.EW_OK)
                    {
                        ConsoleWriteLine(String.Format("{0}", alarminfo.data));
                    }

                    Focas1.ODBALMMSG alarms = new Focas1.ODBALMMSG();
                    // Up to 10 messages are requested, and alarmErrors comes back as the count
                    // actually read. Each later message overwrites AlarmText, so a count of 3
                    // leaves msg3's text. A count of 0 leaves AlarmText unset.
                    short alarmErrors = 10;
                    ret = Focas1.cnc_rdalmmsg(mFlibhndl, -1, ref alarmErrors, alarms);
                    if (ret == Focas1.EW_OK)
                    {
                        if (alarmErrors > 0)
                        {
                            ConsoleWriteLine(alarms.msg1.alm_msg ?? "");
                            state.AlarmText = alarms.msg1.alm_msg;
                        }
                        if (alarmErrors > 1)
                        {
                            ConsoleWriteLine(alarms.msg2.alm_msg ?? "");
                            state.AlarmText = alarms.msg2.alm_msg;
                        }
                        if (alarmErrors > 2)
                        {
                            ConsoleWriteLine(alarms.msg3.alm_msg ?? "");
                            state.AlarmText = alarms.msg3.alm_msg;
                        }
                        if (alarmErrors > 3)
                        {
                            ConsoleWriteLine(alarms.msg4.alm_msg ?? "");
                            state.AlarmText = alarms.msg4.alm_msg;
                        }
                        if (alarmErrors > 4)
                        {
                            ConsoleWriteLine(alarms.msg5.alm_msg ?? "");
                            state.AlarmText = alarms.msg5.alm_msg;
                        }
                        if (alarmErrors > 5)
                        {
                            ConsoleWriteLine(alarms.msg6.alm_msg ?? "");
                            state.AlarmText = alarms.msg6.alm_msg;
                        }
                        if (alarmErrors > 6)
                        {
                            ConsoleWriteLine(alarms.msg7.alm_msg ?? "");
                            state.AlarmText = alarms.msg7.alm_msg;
                        }
                        if (alarmErrors > 7)
                        {
                            ConsoleWriteLine(alarms.msg8.alm_msg ?? "");
                            state.AlarmText = alarms.msg8.alm_msg;
                        }
                        if (alarmErrors > 8)
                        {
                            ConsoleWriteLine(alarms.msg9.alm_msg ?? "");
                            state.AlarmText = alarms.msg9.alm_msg;
                        }
                        if (alarmErrors > 9)
                        {
                            ConsoleWriteLine(alarms.msg10.alm_msg ?? "");
                            state.AlarmText = alarms.msg10.alm_msg;
                        }
                    }
                }
                Focas1.IODBPSD_1 param = new Focas1.IODBPSD_1();
                // The value read here becomes Partcount, which HandleState compares between polls
                // to report a finished part.
                ret = Focas1.cnc_rdparam(mFlibhndl, 6711, 0, 8, param);
                if (ret == Focas1.EW_OK)
                {
                    ConsoleWriteLine(String.Format("Part counter: {0}", param.ldata));
                    state.Partcount = param.ldata;
                }

                // Only for these types is the program name read; it replaces the number from
                // cnc_rdactpt. Every other type keeps that number, or gets an empty Program when it
                // was not read, which is not null, so HandleState does not fall back to the older
                // program.
                if ((item.MachineType == "0") || (item.MachineType == "30") || (item.MachineType == "31") || (item.MachineType == "32"))
                {
                    Focas1.ODBEXEPRG ODBEXEPRG = new Focas1.ODBEXEPRG();
                    ret = Focas1.cnc_exeprgname(mFlibhndl, ODBEXEPRG);
                    if (ret == Focas1.EW_OK)
                    {
                        ConsoleWriteLine(String.Format("Exe prog: {0}/{1}", new string(ODBEXEPRG.name), ODBEXEPRG.o_num));
                        // The fixed-size name buffer is padded with NUL characters, which are
                        // trimmed off; for example "ABC\0\0" becomes "ABC".
                        state.Program = new string(ODBEXEPRG.name).TrimEnd('\0');
                    }
                }
                else
                {
                    state.Program = state.Program ?? "";
                }

                // Each controller type maps status codes in its own way. A code not listed leaves
                // Mode or Exec at the MTState default, and a type matched by no branch gets no
                // Mode, Exec or Alarm at all.
                if (item.MachineType == "16" || item.MachineType == "18")
                {
                    switch (statinfo.aut)
                    {
                        case 0:
                            state.Mode = ModeEnum.MDI;
                            break;
                        case 1:
                        case 10:
                            state.Mode = ModeEnum.Edit;
                            break;
                        case 3:
                            state.Mode = ModeEnum.Handle;
                            break;
                        case 4:
                        case 5:
                            state.Mode = ModeEnum.Manual;
                            break;
                    }
                    switch (statinfo.run)
                    {
                        case 1:
                            state.Exec = ExecutionEnum.Interrupted;
                            break;
                        case 0:
                            state.Exec = ExecutionEnum.Ready;
                            break;
                        case 4:
                            state.Exec = ExecutionEnum.Interrupted;
                            break;
                        case 2:
                            state.Exec = ExecutionEnum.Stopped;
                            break;
                        case 3:
                            state.Exec = ExecutionEnum.Active;
                            break;
                    }
                    if (statinfo.alarm > 0)
                    {
                        state.Alarm = true;
                    }
                    else
                    {
                        state.Alarm = false;
                    }
                }
                else if (item.MachineType == "0" || item.MachineType == "30" || item.MachineType == "31" || item.MachineType == "32")
                {
                    switch (statinfo.aut)
                    {
                        case 0:
                            state.Mode = ModeEnum.MDI;
                            break;
                        case 1:
                        case 10:
                            state.Mode = ModeEnum.Edit;
                            break;
                        case 3:
                            state.Mode = ModeEnum.Handle;
                            break;
                        case 4:
                        case 5:
                        case 6:
                        case 7:
                        case 8:
                        case 9:
                            state.Mode = ModeEnum.Manual;
                            break;
                    }
                    switch (statinfo.run)
                    {
                        case 0:
                            state.Exec = ExecutionEnum.Ready;
                            break;
                        case 1:
                            state.Exec = ExecutionEnum.Interrupted;
                            break;
                        case 2:
                            state.Exec = ExecutionEnum.Stopped;
                            break;
                        case 3:
                            state.Exec = ExecutionEnum.Active;
                            break;
                    }
                    if (statinfo.alarm > 0)
                    {
                        state.Alarm = true;
                    }
                    else
                    {
                        state.Alarm = false;
                    }
                }
                else if (item.MachineType == "15")
                {
                    // For this type the codes are numbered differently: MDI is aut 1, and Active
                    // is run 2.
                    switch (statinfo.aut)
                    {
                        case 0:
                            break;
                        case 1:
                            state.Mode = ModeEnum.MDI;
                            break;
                        case 2:
                        case 3:
                            state.Mode = ModeEnum.Edit;
                            break;
                        case 4:
                            state.Mode = ModeEnum.Handle;
                            break;
                        case 5:
                        case 6:
                            state.Mode = ModeEnum.Manual;
                            break;
                    }
                    if (statinfo.run > 0)
                    {
                        switch (statinfo.run)
                        {
                            case 0:
                                state.Exec = ExecutionEnum.Interrupted;
                                break;
                            case 1:
                                state.Exec = ExecutionEnum.Stopped;
                                break;
                            case 2:
                                state.Exec = ExecutionEnum.Active;
                                break;
                        }
                    }
                    if (statinfo.alarm > 0)
                    {
                        state.Alarm = true;
                    }
                    else
                    {
                        state.Alarm = false;
                    }
                }
                return state;
            }
            else
            {
                ConsoleWriteLine("Not ok");
                return null;
            }
        }

        /// <summary>
        /// Derives ExecMode from Mode, Exec, the override values and Alarm, in that order, and an
        /// alarm overrides any earlier result. Exceptions are caught, so a bad state does not end
        /// the poll loop.
        /// </summary>
        private void ProcessState(MTState state, Item item)
        {
            try
            {
                if (state.ExecModeChanged)
                {
                    if (state.Mode == ModeEnum.Edit || state.Mode == ModeEnum.Automatic)
                    {
                        if (state.Exec == ExecutionEnum.Start || state.Exec == ExecutionEnum.Active)
                        {
                            state.ExecMode = Modes.PROD;
                            // For example, in Edit with Exec Active, a FeedrateOverride of 50
                            // against a ProdFeedrateOverrideMin of 80 turns PROD into LPRD. The
                            // rapid check below can also produce LPRD but never restores PROD.
                            if (state.FeedrateOverride < item.ProdFeedrateOverrideMin)
                            {
                                state.ExecMode = Modes.LPRD;
                            }
                            if (state.RapidOverride < item.ProdRapidOverrideMin)
                            {
                                state.ExecMode = Modes.LPRD;
                            }
                        }
                        else if (state.Exec == ExecutionEnum.FeedHold)
                        {
                            state.ExecMode = Modes.PROD;
                            if (state.FeedrateOverride < item.ProdFeedrateOverrideMin)
                            {
                                state.ExecMode = Modes.LPRD;
                            }
                            if (state.RapidOverride < item.ProdRapidOverrideMin)
                            {
                                state.ExecMode = Modes.LPRD;
                            }
                            // During feed hold, an override of exactly 0 replaces the result with
                            // the per-machine FeedHoldSignal, even after an LPRD downgrade.
                            if (state.FeedrateOverride == 0.0)
                            {
                                state.ExecMode = item.FeedHoldSignal;
                            }
                        }
                        else if (state.Exec == ExecutionEnum.Interrupted)
                        {
                            state.ExecMode = Modes.ALRM;
                        }
                        else if (state.Exec == ExecutionEnum.Reset)
                        {
                            state.ExecMode = Modes.ALRM;
                        }
                        else if (state.Exec == ExecutionEnum.Stopped)
                        {
                            state.ExecMode = Modes.ALRM;
                        }
                        else if (state.Exec == ExecutionEnum.Ready)
                        {
                            state.ExecMode = Modes.AVBS;
                        }
                        else if (state.Exec == ExecutionEnum.Wait)
                        {
                            state.ExecMode = Modes.WAIT;
                        }
                        else if (state.Exec == ExecutionEnum.OptionalStop)
                        {
                            state.ExecMode = Modes.AVBS;
                        }
                        else
                        {
                            state.ExecMode = Modes.AVBS;
                        }
                    }
                    else if (state.Mode == ModeEnum.Manual)
                    {
                        state.ExecMode = Modes.MANU;
                    }
                    else
                    {
                        state.ExecMode = Modes.AVBS;
                    }
                    // Applied last, so an alarm gives ALRM in every mode, Manual included.
                    if (state.Alarm)
                        state.ExecMode = Modes.ALRM;
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Error");
            }
        }

        /// <summary>
        /// Returns true once StartCollect has been called with this number, even after its worker
        /// stopped or Stop or Close ran.
        /// </summary>
        public bool FocasActive(int mnr)
        {
            if (focases.Contains(mnr))
                return true;
            return false;
        }

        /// <summary>
        /// MODE, EXEC and ALRM read the last published snapshot without locking. The null branch is
        /// reached only for slot 0, which yields Automatic, Unavailable or false.
        /// </summary>
        public ModeEnum MODE(int iNr)
        {
            if (States[iNr] != null)
            {
                return States[iNr].Mode;
            }
            return ModeEnum.Automatic;
        }

        public ExecutionEnum EXEC(int iNr)
        {
            if (States[iNr] != null)
            {
                return States[iNr].Exec;
            }
            return ExecutionEnum.Unavailable;
        }

        public Boolean ALRM(int iNr)
        {
            if (States[iNr] != null)
            {
                return States[iNr].Alarm;
            }
            return false;
        }

        /// <summary>
        /// Only delegates to Cancel, and starts nothing.
        /// </summary>
        public void Restart()
        {
            this.Cancel();
        }

        /// <summary>
        /// Marks every Item Aborted so a pending ten-second retry does not restart it, then aborts
        /// the live workers. Running stays true. Only InvalidOperationException is caught, so any
        /// other exception from Abort leaves this method, unlike in Close.
        /// </summary>
        public void Stop() {
            foreach (Item item in this.items) {
                item.Aborted = true;
            }
            try {
                lock (this.bws)
                foreach (var bw in this.bws) {
                    bw.Abort();
                }
            }
            catch (InvalidOperationException) {
            }
        }
    }
}
