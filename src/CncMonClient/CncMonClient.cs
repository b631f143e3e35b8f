/*
 * Turns machine poll results into event records, and holds the data shapes for a JSON web API plus
 * two WinForms controls with double buffering. In VELRENIA, HandleEvent takes each poll for a
 * machine and compares its flags with those kept from the previous poll in that machine's Machine
 * entry. From that comparison it calls AddEvent to write start, update or end events. AddEvent
 * writes each event as an empty file in GSTFolder whose name carries a running sequence number and
 * the event fields. ProcessStates ends machines that stopped polling and Close ends every machine
 * still connected. The Machines dictionary, the sequence number and its folder-check time are
 * shared across calls and guarded by the instance lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Converters;

namespace CncMonClient
{
    class API
    {
        /// <summary>
        /// One client is shared by every call. The request URI used below is relative, so a
        /// BaseAddress must be set on this client before SendActionAsync runs; HttpClient rejects a
        /// relative URI without one.
        /// </summary>
        static HttpClient client = new HttpClient();

        internal class Result
        {
            public bool result;
            public bool changed;
        }

        /// <summary>
        /// Serializes the action with Newtonsoft, writing its public properties by name and unset
        /// ones as null, and posts it as UTF-8 JSON. EnsureSuccessStatusCode throws
        /// HttpRequestException for any non-2xx status, so a rejected submit reaches the caller as
        /// an exception.
        /// </summary>
        async static Task SendActionAsync(Action action)
        {
            HttpResponseMessage response = client.PostAsync("api/action/submit", new StringContent(JsonConvert.SerializeObject(action), Encoding.UTF8, "application/json")).Result;
            response.EnsureSuccessStatusCode();
        }

        internal class Action
        {
            internal Action()
            { }
            /// <summary>
            /// Splits on '#' and fills the properties by position, so the input has the same
            /// nine-field, '#'-separated shape as the file names AddEvent builds. For example,
            /// "12#7#3" sets Counter "12", Installation "7" and Maskinnr "3" and leaves the other
            /// six null. Fields past the ninth are ignored, an empty string sets Counter to "", and
            /// a null input throws.
            /// </summary>
            internal Action(string input)
            {
                string[] split = input.Split('#');
                if (split.Length > 0) Counter = split[0];
                if (split.Length > 1) Installation = split[1];
                if (split.Length > 2) Maskinnr = split[2];
                if (split.Length > 3) Handelse = split[3];
                if (split.Length > 4) Typ = split[4];
                if (split.Length > 5) Tid = split[5];
                if (split.Length > 6) Kod = split[6];
                if (split.Length > 7) Program = split[7];
                if (split.Length > 8) Text = split[8];
            }

            public string Counter { get; set; }
            public string Installation { get; set; }
            public string Maskinnr { get; set; }
            public string Handelse { get; set; }
            public string Typ { get; set; }
            public string Tid { get; set; }
            public string Kod { get; set; }
            public string Program { get; set; }
            public string Text { get; set; }
        }

        internal class InstallationSetting
        {
            public InstallationSetting(long installation)
            {
                Installation = installation;
            }

            public long Installation;
        }

        internal class MachineSetting
        {
            public int Maskinnr;

            public string MachineIP;
            public int MachinePort;
            /// <summary>
            /// With no converter attribute, Newtonsoft writes this enum as its number: Haas as 0
            /// and Fanuc as 1.
            /// </summary>
            public MachineControlType MachineControl;
            public string Namn;

        }

        internal enum MachineControlType
        {
            Haas,Fanuc
        }

        internal class SystemSettings
        {
            /// <summary>
            /// These are the defaults each new instance starts with. When Newtonsoft deserializes
            /// into this class, it overwrites only the fields present in the JSON and keeps these
            /// values for the rest.
            /// </summary>
            public string RemoteApUrl = "http://monapi.example/index.php";
            public string DataSubmitPath = "/data/submit";
            public string SettingsPath = "/installation/settings";
        }

        internal class Settings
        {
            public long Installation;
            /// <summary>
            /// Null after deserialization when the JSON has no MachineSettings entry.
            /// </summary>
            public MachineSetting[] MachineSettings;
        }
    }

    internal class AppSettings
    {
        public long Installation { get; set; }
    }

    public class DoubleBufferedListView : ListView
    {
        /// <summary>
        /// DoubleBuffered is a protected Control property, so a subclass constructor is where it
        /// can be switched on; painting then goes through an off-screen buffer, which avoids
        /// flicker on frequent redraws.
        /// </summary>
        public DoubleBufferedListView()
        {
            DoubleBuffered = true;
        }
    }

    public class DoubleBufferedPictureBox : PictureBox
    {
        public DoubleBufferedPictureBox()
        {
            DoubleBuffered = true;
        }
    }

    /// <summary>
    /// Writes each event as an empty file whose name carries the data, and keeps per-machine state
    /// so each status produces start (S), update (U) and end (E) events instead of one file per
    /// poll. The collectors' worker threads and the UI thread call it at the same time, so the
    /// methods that touch the machines, the file number and bIsAvbs run one at a time.
    /// </summary>
    class VELRENIA
    {
        /// <summary>
        /// Event files go here. When the folder does not exist, AddEvent writes nothing and does
        /// not advance the sequence number.
        /// </summary>
        internal string GSTFolder = @"C:\gst2";


        List<object> Mons = new List<object>();
        /// <summary>
        /// Keyed by machine number. AddMaskin adds entries, and no shown code removes them, so
        /// every machine ever reported, including 0 from SystemEvent, stays in it.
        /// </summary>
        Dictionary<int, Machine> Machines = new Dictionary<int, Machine>();

        /// <summary>
        /// Synchronized takes the lock on this instance for the whole call, so the synchronized
        /// methods of one VELRENIA exclude each other. The lock is reentrant, so HandleEvent and
        /// DirectTurnOff can call AddEvent while holding it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void AddEvent(long instnr, int maskinnr, string signal, string handelse, string sProgram = "", string sText = "")
        {
            // Returning here happens before the sequence number moves, so no number is used up
            // while the folder is absent.
            if (!System.IO.Directory.Exists(GSTFolder))
            {
                return;
            }
            string filenamn, sFileNumber;
            string Tid, Datum;
            string avbsflag = "0";
            // Strips U+0001 from the text, because the text becomes part of a file name and
            // Windows does not allow control characters there. This line is outside the try, so a
            // null sText throws to the caller.
            sText = sText.Replace("\u0001", "");
            // Any exception below, such as an unreadable folder or a name the file system rejects,
            // is swallowed. The event is then lost, but iFileNumber keeps its increment, so the
            // caller carries on.
            try
            {
                // The sequence number resets to 0 only when at least a minute has passed since the
                // last check and the folder is empty, meaning the collector has consumed
                // everything. On the first call dLastDirCheck is still DateTime.MinValue, so the
                // check runs at once. Otherwise the number goes on above the highest one still in
                // the folder, which on the first call can be an earlier run's, keeping names
                // unique and ordered within the folder.
                if (dLastDirCheck.AddMinutes(1) < DateTime.Now)
                {
                    string[] queuedFiles = System.IO.Directory.GetFiles(GSTFolder);
                    if (queuedFiles.Length == 0)
                        iFileNumber = 0;
                    else
                    {
                        foreach (string queued in queuedFiles)
                        {
                            int number;
                            string name = Path.GetFileName(queued);
                            // Reads the eight digits after the leading letter. For
                            // "S00000042#5#3#..." the number is 42, and if that is the highest,
                            // the next file gets 43. Names of nine characters or fewer, or without
                            // digits there, are skipped.
                            if (name.Length > 9 && int.TryParse(name.Substring(1, 8), out number) && number > iFileNumber)
                                iFileNumber = number;
                        }
                        iFileNumber++;
                    }
                    dLastDirCheck = DateTime.Now;
                }
                else
                {
                    // Within a minute of the last folder check, the number only counts up, without
                    // listing the folder.
                    iFileNumber++;
                }
                DateTime d = DateTime.Now;
                // Records the signal and event on the machine's entry, creating the entry if
                // needed, before the file is written.
                AddMaskin(maskinnr, signal, handelse);
                // Only ANTL events carry "1" in the flag field; every other signal writes "0".
                if (signal == "ANTL")
                    avbsflag = "1";
                // Datum is a four-digit year followed by two-digit month and day. Tid is two-digit
                // hour, minute and second, so 9:05:03 gives "090503", because D2 pads single
                // digits with a zero.
                Datum = d.Year.ToString();
                Datum += d.Month.ToString("D2");
                Datum += d.Day.ToString("D2");
                Tid = d.Hour.ToString("D2");
                Tid += d.Minute.ToString("D2");
                Tid += d.Second.ToString("D2");

                // Eight digits, zero-padded: 43 becomes "S00000043".
                sFileNumber = "S" + iFileNumber.ToString("D8");
                // The field order is number, installation, machine, signal, event, date-time,
                // flag, program and text. With installation 5, machine 3 and a PROD start at
                // 9:05:03, the name is "S00000043#5#3#PROD#S#" followed by the date,
                // "-090503#0##", because an empty program and text leave two trailing separators.
                filenamn = sFileNumber + "#" + instnr.ToString() + "#" + maskinnr.ToString() + "#" + signal + "#" + handelse + "#" + Datum + "-" + Tid + "#" + avbsflag + "#" + sProgram + "#" + sText;
                filenamn = Path.Combine(GSTFolder, filenamn);
                // The file is created and closed at once and stays empty, so the data lives only
                // in its name. File.Create truncates an existing file with the same name.
                using (System.IO.File.Create(filenamn))
                {

                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Starts as DateTime.MinValue, which makes the first AddEvent list the folder.
        /// </summary>
        DateTime dLastDirCheck;
        /// <summary>
        /// The last sequence number written.
        /// </summary>
        int iFileNumber;
        /// <summary>
        /// A field rather than a local in HandleEvent, so it is read and written only under the
        /// instance lock.
        /// </summary>
        bool bIsAvbs;

        /// <summary>
        /// An existing entry is reused, so its state flags and timestamps survive; only the number,
        /// signal and event are overwritten.
        /// </summary>
        private void AddMaskin(int maskinnr, string signal, string handelse)
        {
            Machine machine = new Machine();
            if (Machines.ContainsKey(maskinnr))
            {
                machine = Machines[maskinnr];
            }
            machine.Maskinnr = maskinnr;
            machine.Signal = signal;
            machine.Handelse = handelse;
            Machines[maskinnr] = machine;
        }

        /// <summary>
        /// Writes under machine number 0 with signal SYSM and passes the given signal in the event
        /// slot.
        /// </summary>
        internal void SystemEvent(long Installation, string signal)
        {
            AddEvent(Installation, 0, "SYSM", signal);
        }

        /// <summary>
        /// The variable name goes into the program slot and the value into the text slot of the
        /// file name.
        /// </summary>
        public void HandleDataEvent(long Installation, int mnr, string variable, string value)
        {
            AddEvent(Installation, mnr, "DATA", "D", variable, value);
        }

        /// <summary>
        /// The machine must already be in Machines, because the indexer throws for an unknown
        /// number. KTKT and MASK end events are always written; every other state still held ends
        /// with E before its flag is cleared.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void DirectTurnOff(long Installation, global::VELRENIA.ConnectionNotifyEventArgs e)
        {
            AddEvent(Installation, e.Maskinnr, "KTKT", "E");
            AddEvent(Installation, e.Maskinnr, "MASK", "E");

            Machines[e.Maskinnr].bActive = true;
            Machines[e.Maskinnr].kt = false;
            Machines[e.Maskinnr].Mask = false;

            if (Machines[e.Maskinnr].kt) AddEvent(Installation, e.Maskinnr, "KTKT", "E");
            if (Machines[e.Maskinnr].avbs) AddEvent(Installation, e.Maskinnr, "AVBS", "E");
            if (Machines[e.Maskinnr].Prod) AddEvent(Installation, e.Maskinnr, "PROD", "E");
            if (Machines[e.Maskinnr].Manu) AddEvent(Installation, e.Maskinnr, "MANU", "E");
            if (Machines[e.Maskinnr].Wait) AddEvent(Installation, e.Maskinnr, "WAIT", "E");
            if (Machines[e.Maskinnr].Palt) AddEvent(Installation, e.Maskinnr, "PALT", "E");
            if (Machines[e.Maskinnr].Vtyg) AddEvent(Installation, e.Maskinnr, "VTYG", "E");
            if (Machines[e.Maskinnr].Alrm) AddEvent(Installation, e.Maskinnr, "ALRM", "E");
            if (Machines[e.Maskinnr].Mask) AddEvent(Installation, e.Maskinnr, "MASK", "E");

            // These flags mark a state that is still open. Clearing them after their E events
            // means a later turn-off with no poll in between writes no second E for these states;
            // only KTKT and MASK are written again.
            Machines[e.Maskinnr].avbs = false;
            Machines[e.Maskinnr].Prod = false;
            Machines[e.Maskinnr].Manu = false;
            Machines[e.Maskinnr].Wait = false;
            Machines[e.Maskinnr].Palt = false;
            Machines[e.Maskinnr].Vtyg = false;
            Machines[e.Maskinnr].Alrm = false;
            // The previous poll ended with the connection, so a state still held on the next poll
            // starts again with S.
            Machines[e.Maskinnr].PrevProd = false;
            Machines[e.Maskinnr].PrevAlarm = false;
            Machines[e.Maskinnr].PrevMask = false;
            Machines[e.Maskinnr].PrevAvbs = false;
            Machines[e.Maskinnr].PrevManu = false;
            Machines[e.Maskinnr].PrevWait = false;
            Machines[e.Maskinnr].PrevPalt = false;
            Machines[e.Maskinnr].PrevVtyg = false;
        }

        /// <summary>
        /// Takes one poll for a machine. For each state it compares the current flag with the one
        /// saved from the previous poll: off to on writes S, on to off writes E, and on to on
        /// writes U. The first U comes on the next poll after S, and later ones come at most once
        /// every two minutes. The saved flags are replaced at the end, so the next poll compares
        /// against this one.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void HandleEvent(long Installation, global::VELRENIA.HandelseEventArgs e)
        {
            // Makes sure an entry exists, because the indexer used below throws for an unknown
            // machine number.
            if (!Machines.ContainsKey(e.Maskinnr))
                AddMaskin(e.Maskinnr, "", "");

            // kt is false on the first poll and after DirectTurnOff, so this branch opens the
            // connection with KTKT S.
            if (!Machines[e.Maskinnr].kt)
            {
                AddEvent(Installation, e.Maskinnr, "KTKT", "S");
                // When bKtMask is set, the machine counts as MASK whatever the poll reported; this
                // changes the caller's event args object.
                if (Machines[e.Maskinnr].bKtMask)
                    e.IsMask = true;
                // Pushes every state's last-update time far into the past, so no timer left over
                // from before a reconnect holds back a U.
                ResetLastupdates(Machines[e.Maskinnr]);
                Machines[e.Maskinnr].ktlastupdate = DateTime.Now;
            }
            else
            {
                if (Machines[e.Maskinnr].bKtMask)
                    e.IsMask = true;
                // KTKT U is written at most every two minutes. With the last update at 10:00:00, a
                // poll at 10:01:30 writes nothing and one at 10:02:01 writes U and restarts the
                // timer.
                if (DateTime.Now > Machines[e.Maskinnr].ktlastupdate.AddMinutes(2))
                {
                    AddEvent(Installation, e.Maskinnr, "KTKT", "U");
                    Machines[e.Maskinnr].ktlastupdate = DateTime.Now;
                }
            }
            Machines[e.Maskinnr].kt = true;
            Machines[e.Maskinnr].bActive = true;
            // ProcessStates reads lastkt to end machines that go two minutes without a poll.
            Machines[e.Maskinnr].lastkt = DateTime.Now;

            //MASK
            if (Machines[e.Maskinnr].PrevMask)
            {
                if (e.IsMask)
                {
                    // After an S, MaskEvent is "S", so the next poll writes U at once. After that,
                    // while MaskEvent stays "U", another U needs more than two minutes since
                    // masklastupdate. The same two-part test is used for every state below.
                    if (DateTime.Now > Machines[e.Maskinnr].masklastupdate.AddMinutes(2) || Machines[e.Maskinnr].MaskEvent != "U")
                    {
                        AddEvent(Installation, e.Maskinnr, "MASK", "U");
                        Machines[e.Maskinnr].MaskEvent = "U";
                        Machines[e.Maskinnr].Mask = true;
                        Machines[e.Maskinnr].masklastupdate = DateTime.Now;
                    }
                }
                else
                {
                    // E is written once. PrevMask becomes false at the end of this call, so later
                    // polls with MASK off take the else branch and write nothing.
                    AddEvent(Installation, e.Maskinnr, "MASK", "E");
                    Machines[e.Maskinnr].MaskEvent = "E";
                    Machines[e.Maskinnr].Mask = false;
                    Machines[e.Maskinnr].masklastupdate = DateTime.Now;
                }
            }
            else
            {
                if (e.IsMask)
                {
                    AddEvent(Installation, e.Maskinnr, "MASK", "S");
                    Machines[e.Maskinnr].MaskEvent = "S";
                    Machines[e.Maskinnr].Mask = true;
                    Machines[e.Maskinnr].masklastupdate = DateTime.Now;
                }
            }
            //Production
            if (Machines[e.Maskinnr].PrevProd)
            {
                if (e.IsProd)
                {
                    // PROD follows the same pattern, timed by produpdate.
                    if (DateTime.Now > Machines[e.Maskinnr].produpdate.AddMinutes(2) || Machines[e.Maskinnr].ProdEvent != "U")
                    {
                        AddEvent(Installation, e.Maskinnr, "PROD", "U");
                        Machines[e.Maskinnr].ProdEvent = "U";
                        Machines[e.Maskinnr].Prod = true;
                        Machines[e.Maskinnr].produpdate = DateTime.Now;
                    }
                }
                else
                {
                    // The production state ended since the last poll. The E is written here even
                    // when the connection stays open.
                    AddEvent(Installation, e.Maskinnr, "PROD", "E");
                    Machines[e.Maskinnr].ProdEvent = "E";
                    Machines[e.Maskinnr].Prod = false;
                    Machines[e.Maskinnr].produpdate = DateTime.Now;
                }
            }
            else
            {
                if (e.IsProd)
                {
                    AddEvent(Installation, e.Maskinnr, "PROD", "S");
                    Machines[e.Maskinnr].ProdEvent = "S";
                    Machines[e.Maskinnr].Prod = true;
                    Machines[e.Maskinnr].produpdate = DateTime.Now;
                }
            }

            //Manual
            if (Machines[e.Maskinnr].PrevManu)
            {
                if (e.IsManu)
                {
                    // MANU uses manuupdate as its timer, with the same first-U and two-minute
                    // rule.
                    if (DateTime.Now > Machines[e.Maskinnr].manuupdate.AddMinutes(2) || Machines[e.Maskinnr].ManuEvent != "U")
                    {
                        AddEvent(Installation, e.Maskinnr, "MANU", "U");
                        Machines[e.Maskinnr].ManuEvent = "U";
                        Machines[e.Maskinnr].Manu = true;
                        Machines[e.Maskinnr].manuupdate = DateTime.Now;
                    }
                }
                else
                {
                    AddEvent(Installation, e.Maskinnr, "MANU", "E");
                    Machines[e.Maskinnr].ManuEvent = "E";
                    Machines[e.Maskinnr].Manu = false;
                    Machines[e.Maskinnr].manuupdate = DateTime.Now;
                }
            }
            else
            {
                if (e.IsManu)
                {
                    AddEvent(Installation, e.Maskinnr, "MANU", "S");
                    Machines[e.Maskinnr].ManuEvent = "S";
                    Machines[e.Maskinnr].Manu = true;
                    Machines[e.Maskinnr].manuupdate = DateTime.Now;
                }
            }

            //Wait
            if (Machines[e.Maskinnr].PrevWait)
            {
                if (e.IsWait)
                {
                    // WAIT follows the same pattern with waitupdate.
                    if (DateTime.Now > Machines[e.Maskinnr].waitupdate.AddMinutes(2) || Machines[e.Maskinnr].WaitEvent != "U")
                    {
                        AddEvent(Installation, e.Maskinnr, "WAIT", "U");
                        Machines[e.Maskinnr].WaitEvent = "U";
                        Machines[e.Maskinnr].Wait = true;
                        Machines[e.Maskinnr].waitupdate = DateTime.Now;
                    }
                }
                else
                {
                    AddEvent(Installation, e.Maskinnr, "WAIT", "E");
                    Machines[e.Maskinnr].WaitEvent = "E";
                    Machines[e.Maskinnr].Wait = false;
                    Machines[e.Maskinnr].waitupdate = DateTime.Now;
                }
            }
            else
            {
                if (e.IsWait)
                {
                    AddEvent(Installation, e.Maskinnr, "WAIT", "S");
                    Machines[e.Maskinnr].WaitEvent = "S";
                    Machines[e.Maskinnr].Wait = true;
                    Machines[e.Maskinnr].waitupdate = DateTime.Now;
                }
            }

            //Pallet change
            if (Machines[e.Maskinnr].PrevPalt)
            {
                if (e.IsPalt)
                {
                    // PALT times its updates with paltlastupdate.
                    if (DateTime.Now > Machines[e.Maskinnr].paltlastupdate.AddMinutes(2) || Machines[e.Maskinnr].PaltEvent != "U")
                    {
                        AddEvent(Installation, e.Maskinnr, "PALT", "U");
                        Machines[e.Maskinnr].PaltEvent = "U";
                        Machines[e.Maskinnr].Palt = true;
                        Machines[e.Maskinnr].paltlastupdate = DateTime.Now;
                    }
                }
                else
                {
                    AddEvent(Installation, e.Maskinnr, "PALT", "E");
                    Machines[e.Maskinnr].PaltEvent = "E";
                    Machines[e.Maskinnr].Palt = false;
                    Machines[e.Maskinnr].paltlastupdate = DateTime.Now;
                }
            }
            else
            {
                if (e.IsPalt)
                {
                    AddEvent(Installation, e.Maskinnr, "PALT", "S");
                    Machines[e.Maskinnr].PaltEvent = "S";
                    Machines[e.Maskinnr].Palt = true;
                    Machines[e.Maskinnr].paltlastupdate = DateTime.Now;
                }
            }
            //Tool change
            if (Machines[e.Maskinnr].PrevVtyg)
            {
                if (e.IsVtyg)
                {
                    // VTYG times its updates with vtyglastupdate.
                    if (DateTime.Now > Machines[e.Maskinnr].vtyglastupdate.AddMinutes(2) || Machines[e.Maskinnr].VtygEvent != "U")
                    {
                        AddEvent(Installation, e.Maskinnr, "VTYG", "U");
                        Machines[e.Maskinnr].VtygEvent = "U";
                        Machines[e.Maskinnr].Vtyg = true;
                        Machines[e.Maskinnr].vtyglastupdate = DateTime.Now;
                    }
                }
                else
                {
                    AddEvent(Installation, e.Maskinnr, "VTYG", "E");
                    Machines[e.Maskinnr].VtygEvent = "E";
                    Machines[e.Maskinnr].Vtyg = false;
                    Machines[e.Maskinnr].vtyglastupdate = DateTime.Now;
                }
            }
            else
            {
                if (e.IsVtyg)
                {
                    AddEvent(Installation, e.Maskinnr, "VTYG", "S");
                    Machines[e.Maskinnr].VtygEvent = "S";
                    Machines[e.Maskinnr].Vtyg = true;
                    Machines[e.Maskinnr].vtyglastupdate = DateTime.Now;
                }
            }
            //Alarm
            if (Machines[e.Maskinnr].PrevAlarm)
            {
                if (e.IsAlarm)
                {
                    // ALRM follows the same pattern with alrmupdate; its saved flag is PrevAlarm.
                    if (DateTime.Now > Machines[e.Maskinnr].alrmupdate.AddMinutes(2) || Machines[e.Maskinnr].AlarmEvent != "U")
                    {
                        AddEvent(Installation, e.Maskinnr, "ALRM", "U");
                        Machines[e.Maskinnr].AlarmEvent = "U";
                        Machines[e.Maskinnr].Alrm = true;
                        Machines[e.Maskinnr].alrmupdate = DateTime.Now;
                    }
                }
                else
                {
                    AddEvent(Installation, e.Maskinnr, "ALRM", "E");
                    Machines[e.Maskinnr].AlarmEvent = "E";
                    Machines[e.Maskinnr].Alrm = false;
                    Machines[e.Maskinnr].alrmupdate = DateTime.Now;
                }
            }
            else
            {
                if (e.IsAlarm)
                {
                    AddEvent(Installation, e.Maskinnr, "ALRM", "S");
                    Machines[e.Maskinnr].AlarmEvent = "S";
                    Machines[e.Maskinnr].Alrm = true;
                    Machines[e.Maskinnr].alrmupdate = DateTime.Now;
                }
            }

            //Avbrottstid
            bIsAvbs = !e.IsAlarm && !e.IsProd && !e.IsManu && !e.IsWait;
            // bIsAvbs is true only when none of alarm, production, manual or wait is reported.
            // PALT, VTYG and MASK do not count, so a poll with only IsPalt set still gives AVBS.
            // Its previous value is saved like the other flags.
            if (Machines[e.Maskinnr].PrevAvbs)
            {
                if (bIsAvbs)
                {
                    if (DateTime.Now > Machines[e.Maskinnr].avbsupdate.AddMinutes(2) || Machines[e.Maskinnr].AvbsEvent != "U")
                    {
                        AddEvent(Installation, e.Maskinnr, "AVBS", "U");
                        Machines[e.Maskinnr].AvbsEvent = "U";
                        Machines[e.Maskinnr].avbs = true;
                        Machines[e.Maskinnr].avbsupdate = DateTime.Now;
                    }
                }
                else
                {
                    AddEvent(Installation, e.Maskinnr, "AVBS", "E");
                    Machines[e.Maskinnr].AvbsEvent = "E";
                    Machines[e.Maskinnr].avbs = false;
                    Machines[e.Maskinnr].avbsupdate = DateTime.Now;
                }
            }
            else
            {
                if (bIsAvbs)
                {
                    AddEvent(Installation, e.Maskinnr, "AVBS", "S");
                    Machines[e.Maskinnr].AvbsEvent = "S";
                    Machines[e.Maskinnr].avbs = true;
                    Machines[e.Maskinnr].avbsupdate = DateTime.Now;
                }
            }

            //Counter
            if (e.IsCounter)
            {
                // ANTL is written only when the counter goes from off to on. A counter that stays
                // on across several polls writes a single event, whose flag field AddEvent sets to
                // "1".
                if (!Machines[e.Maskinnr].PrevCounter)
                {
                    AddEvent(Installation, e.Maskinnr, "ANTL", "A", e.Program); //doesn't have to be updated, so straight on
                }
            }

            // Saved last because every block above reads the previous values. Saving them earlier
            // would make each poll compare with itself and see no change.
            Machines[e.Maskinnr].PrevProd = e.IsProd;
            Machines[e.Maskinnr].PrevAlarm = e.IsAlarm;
            Machines[e.Maskinnr].PrevMask = e.IsMask;
            // DirectTurnOff leaves PrevCounter as it is, so a counter still on after a reconnect
            // writes no new ANTL.
            Machines[e.Maskinnr].PrevCounter = e.IsCounter;
            Machines[e.Maskinnr].PrevAvbs = bIsAvbs;
            Machines[e.Maskinnr].PrevManu = e.IsManu;
            Machines[e.Maskinnr].PrevWait = e.IsWait;
            Machines[e.Maskinnr].PrevPalt = e.IsPalt;
            Machines[e.Maskinnr].PrevVtyg = e.IsVtyg;
        }
        /// <summary>
        /// DateTime.FromOADate(0) is a time long past, so a DateTime.Now comparison against any of
        /// these plus two minutes is true. ktlastupdate is not set here; HandleEvent sets it right
        /// after this call.
        /// </summary>
        private void ResetLastupdates(Machine machine)
        {
            machine.avbsupdate = DateTime.FromOADate(0);
            machine.masklastupdate = DateTime.FromOADate(0);
            machine.maskupdate = DateTime.FromOADate(0);
            machine.produpdate = DateTime.FromOADate(0);
            machine.alrmupdate = DateTime.FromOADate(0);
            machine.manuupdate = DateTime.FromOADate(0);
            machine.waitupdate = DateTime.FromOADate(0);
            machine.paltlastupdate = DateTime.FromOADate(0);
            machine.vtyglastupdate = DateTime.FromOADate(0);
        }

        /// <summary>
        /// Ends, as a lost connection, every connected machine whose collector has not polled
        /// for two minutes. DirectTurnOff writes through AddEvent, which sets Machines again, so a
        /// copy of the keys is walked.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void ProcessStates(long installation)
        {
            foreach (int maskinnr in new List<int>(Machines.Keys))
            {
                // Only connected machines are checked; DirectTurnOff clears kt, so an ended
                // machine is not ended again. With lastkt at 10:00:00, a call at 10:02:01 ends the
                // machine.
                if (Machines[maskinnr].kt && DateTime.Now > Machines[maskinnr].lastkt.AddMinutes(2))
                    DirectTurnOff(installation, new global::VELRENIA.ConnectionNotifyEventArgs(maskinnr));
            }
        }

        /// <summary>
        /// Ends every connected machine, so no machine's state is left open when the client stops.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void Close(long installation)
        {
            foreach (int maskinnr in new List<int>(Machines.Keys))
            {
                // Machines with kt false were already ended by DirectTurnOff or never connected.
                if (Machines[maskinnr].kt)
                    DirectTurnOff(installation, new global::VELRENIA.ConnectionNotifyEventArgs(maskinnr));
            }
        }
    }
    /// <summary>
    /// Per-machine state kept between polls. It holds flags for open states, which S or U sets and
    /// E clears, and the flags from the previous poll. It also holds timestamps that space out U
    /// events and the letter of the last event written for each state.
    /// </summary>
    class Machine
    {
        public int Maskinnr;
        public string Signal;
        public string Handelse;
        /// <summary>
        /// True from the first poll's KTKT S until DirectTurnOff.
        /// </summary>
        internal bool kt = false;
        internal bool bKtMask = false;
        internal bool bActive = false;
        /// <summary>
        /// Time of the latest poll, read by ProcessStates.
        /// </summary>
        internal DateTime lastkt;
        internal bool Mask = false;
        internal bool Prod = false;
        internal bool Alrm = false;
        internal bool Manu = false;
        internal bool Wait = false;
        internal bool Palt = false;
        internal bool Vtyg = false;

        /// <summary>
        /// The values from the previous poll, which HandleEvent compares against to choose S, U or
        /// E.
        /// </summary>
        internal bool PrevCounter = false;
        internal bool PrevAlarm = false;
        internal bool PrevMask = false;
        internal bool PrevProd = false;
        internal bool PrevAvbs = false;
        internal bool PrevManu = false;
        internal bool PrevWait = false;
        internal bool PrevPalt = false;
        internal bool PrevVtyg = false;

        internal DateTime alrmlastupdate;
        internal DateTime prodlastupdate;
        internal DateTime waitlastupdate;
        internal DateTime manulastupdate;
        internal DateTime paltlastupdate;
        internal DateTime vtyglastupdate;
        internal DateTime ktlastupdate;
        internal DateTime masklastupdate;
        internal DateTime avbsupdate;

        internal DateTime maskupdate;
        internal DateTime alrmupdate;
        internal DateTime produpdate;
        internal DateTime manuupdate;
        internal DateTime waitupdate;
        internal DateTime paltupdate;
        internal DateTime vtygupdate;

        /// <summary>
        /// "S", "U" or "E" for the last event written for the state, and null before the first. A
        /// null counts as not "U", so it does not hold back a U.
        /// </summary>
        public string ProdEvent;
        public string AlarmEvent;
        public string ManuEvent;
        public string WaitEvent;
        public string PaltEvent;
        public string VtygEvent;
        public string MaskEvent;
        public string CounterEvent;
        /// <summary>
        /// Set while an AVBS state is open, like the other state flags.
        /// </summary>
        internal bool avbs;
        public string AvbsEvent;
    }
}
