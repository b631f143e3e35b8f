/*
 * Drives the queue writer through HandleEvent, HandleDataEvent, SystemEvent, ProcessStates and
 * Close with hand-built poll events and checks the files it writes into a temporary folder. Each
 * test gets a new TempQueue and a collector pointed at its folder, and the queue is disposed after
 * the test. The written files are read back per machine as "event type" pairs through
 * queue.Events, or parsed from their names by API.Action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CncMonClient.Tests
{
    /// <summary>
    /// The event queue writer VELRENIA, as Mainform's handlers call it.
    /// </summary>
    public class CollectorTests : IDisposable
    {
        readonly TempQueue queue = new TempQueue();
        readonly VELRENIA collector = new VELRENIA();

        public CollectorTests() { collector.GSTFolder = queue.Folder; }

        public void Dispose() { queue.Dispose(); }

        /// <summary>
        /// Only the machine number and the connection, production, alarm and part-count flags vary;
        /// the other four flags are false, the program is O100 and the last argument null, so the
        /// defaults describe machine 7 connected and idle.
        /// </summary>
        static global::VELRENIA.HandelseEventArgs Poll(int maskinnr = 7, bool mask = true, bool prod = false, bool alarm = false, bool counter = false)
        {
            return new global::VELRENIA.HandelseEventArgs(maskinnr, mask, prod, alarm, counter, false, false, false, false, "O100", null);
        }

        [Fact]
        public void Polls_write_start_update_and_end_edges_with_the_avbs_and_part_count_rules()
        {
            collector.HandleEvent(1, Poll());
            collector.HandleEvent(1, Poll());
            collector.HandleEvent(1, Poll());
            collector.HandleEvent(1, Poll(prod: true));
            collector.HandleEvent(1, Poll(counter: true));
            collector.HandleEvent(1, Poll(counter: true));
            collector.HandleEvent(1, Poll(mask: false, alarm: true));

            // Traced: the first poll starts contact, connection and idle; the two repeats add a
            // single update pair; production ends idle; the first counted poll ends production,
            // starts idle again and writes ANTL A; the second writes only an idle update; the
            // alarmed disconnect ends connection and idle and starts ALRM.
            Assert.Equal(new[] {
                "KTKT S", "MASK S", "AVBS S",
                "MASK U", "AVBS U",
                "PROD S", "AVBS E",
                "PROD E", "AVBS S", "ANTL A",
                "AVBS U",
                "MASK E", "ALRM S", "AVBS E" }, queue.Events(7));
            List<API.Action> actions = queue.Names.Select(n => new API.Action(n)).ToList();
            // Kod is "1" only on the part-count file and "0" on every other, and that file carries
            // the poll's program.
            Assert.All(actions, a => Assert.Equal(a.Handelse == "ANTL" ? "1" : "0", a.Kod));
            Assert.Equal("O100", actions.Single(a => a.Handelse == "ANTL").Program);
        }

        /// <summary>
        /// Each collector polls on its own thread, so two machines reach HandleEvent at the same
        /// time.
        /// </summary>
        [Fact]
        public void Machines_polled_at_the_same_time_keep_their_own_states_and_file_numbers()
        {
            Exception error = null;
            // Both threads pass the same first argument to HandleEvent; machine 1 is in production
            // and machine 2 idle, and each is sent 3000 times.
            System.Threading.Thread[] pollers = new[] { Poll(1, prod: true), Poll(2) }.Select(poll => new System.Threading.Thread(() =>
            {
                try { for (int i = 0; i < 3000; i++) collector.HandleEvent(1, poll); }
                catch (Exception e) { error = e; }
            })).ToArray();
            foreach (System.Threading.Thread poller in pollers) poller.Start();
            foreach (System.Threading.Thread poller in pollers) poller.Join();

            Assert.Null(error);
            // However many repeats arrive, each machine gets its starts and one update pair, so
            // the ten files need ten distinct counters, the first nine characters of a name such
            // as S00000000.
            Assert.Equal(new[] { "KTKT S", "MASK S", "PROD S", "MASK U", "PROD U" }, queue.Events(1));
            Assert.Equal(new[] { "KTKT S", "MASK S", "AVBS S", "MASK U", "AVBS U" }, queue.Events(2));
            Assert.Equal(10, queue.Names.Select(n => n.Substring(0, 9)).Distinct().Count());
        }

        [Fact]
        public void Stale_machines_end_on_the_heartbeat_and_connected_ones_on_close()
        {
            collector.HandleEvent(1, Poll(7));
            collector.HandleEvent(1, Poll(8));
            // Setting machine 7's last contact three minutes back through reflection makes it the
            // stale one for ProcessStates, while machine 8 keeps a fresh one.
            Reflect.Get<Dictionary<int, Machine>>(collector, "Machines")[7].lastkt = DateTime.Now.AddMinutes(-3);

            collector.ProcessStates(1);
            Assert.Equal(new[] { "KTKT S", "MASK S", "AVBS S", "KTKT E", "MASK E", "AVBS E" }, queue.Events(7));
            Assert.Equal(new[] { "KTKT S", "MASK S", "AVBS S" }, queue.Events(8));

            // Close ends machine 8's contact, connection and idle state and adds nothing for
            // machine 7, which has already ended.
            collector.Close(1);
            Assert.Equal(6, queue.Events(7).Count);
            Assert.Equal(new[] { "KTKT S", "MASK S", "AVBS S", "KTKT E", "MASK E", "AVBS E" }, queue.Events(8));

            // A machine that was turned off starts its contact and its held states again on its
            // next poll.
            collector.HandleEvent(1, Poll(7));
            Assert.Equal(new[] { "KTKT S", "MASK S", "AVBS S" }, queue.Events(7).Skip(6));
        }

        [Fact]
        public void Event_file_names_carry_the_fields_that_an_API_Action_reads_back()
        {
            // The name is read back field by field: counter, installation, machine, event, type,
            // time as date-time, code, then the variable and its value in the program and text
            // fields.
            collector.HandleDataEvent(123456789012, 4, "PARTS", "381");

            API.Action action = new API.Action(queue.Names.Single());
            Assert.Equal("S00000000", action.Counter);
            Assert.Equal("123456789012", action.Installation);
            Assert.Equal("4", action.Maskinnr);
            Assert.Equal("DATA", action.Handelse);
            Assert.Equal("D", action.Typ);
            Assert.Matches(@"^\d{8}-\d{6}$", action.Tid);
            Assert.Equal("0", action.Kod);
            Assert.Equal("PARTS", action.Program);
            Assert.Equal("381", action.Text);

            // Without the queue folder nothing is written.
            collector.GSTFolder = Path.Combine(queue.Folder, "missing");
            collector.SystemEvent(1, "S");
            Assert.Single(queue.Names);
            Assert.False(Directory.Exists(collector.GSTFolder));

            // After a restart the numbers go on above the files still queued, so the last run's
            // end events are sent before the new start.
            collector.GSTFolder = queue.Folder;
            collector.SystemEvent(1, "E");
            collector.SystemEvent(1, "E");
            VELRENIA restarted = new VELRENIA();
            restarted.GSTFolder = queue.Folder;
            restarted.SystemEvent(1, "S");
            // Three files are queued by then, the data file and the two end files, so the
            // restarted collector numbers its start S00000003.
            Assert.StartsWith("S00000003#1#0#SYSM#S#", queue.Names.Last());
        }
    }
}
