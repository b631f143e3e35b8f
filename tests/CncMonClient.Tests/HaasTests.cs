/*
 * Plays a Haas control with FakeHaasControl, a loopback listener that answers each query line
 * through a callback, and checks the events and data the Haas collector raises from the replies. A
 * second test starts collecting on a free port with nothing listening, to time the retry after a
 * refused connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELRENIA;
using Xunit;

namespace CncMonClient.Tests
{
    /// <summary>
    /// The Haas collector against a control played by a listener inside the test.
    /// </summary>
    public class HaasTests
    {
        [Fact]
        public void Replies_become_state_flags_and_part_count_data_and_a_dropped_connection_is_opened_again()
        {
            // Each step holds the ?Q104 and ?Q500 replies of one poll; step advances on the ?Q500
            // reply, since each poll asks ?Q104 first.
            string[][] steps = {
                new[] { "MODE, (MEM)", "PROGRAM, O01234, IDLE, PARTS, 5" },
                new[] { "MODE, (MEM)", "STATUS, BUSY" },
                new[] { "MODE, (MEM)", "PROGRAM, O01234, IDLE, PARTS, 6" },
                new[] { "MODE, (MEM)", "PROGRAM, O01234, ALARM ON, PARTS, 6" },
                new[] { "MODE, JOG", "PROGRAM, O01234, IDLE, PARTS, 6" },
                new[] { "MODE, (MEM)", "PROGRAM, O01234, FEED HOLD, PARTS, 6" },
            };
            int step = 0;
            List<HandelseEventArgs> events = new List<HandelseEventArgs>();
            List<DataEventArgs> data = new List<DataEventArgs>();
            using (FakeHaasControl control = new FakeHaasControl(query =>
            {
                // After the last step the callback returns null, and the test waits for a second
                // connection to show that the collector opened the connection again.
                if (step == steps.Length) return null;
                return query == "?Q104" ? steps[step][0] : steps[step++][1];
            }))
            {
                Haas haas = new Haas();
                haas.OnHandelseEvent += (sender, e) => { lock (events) events.Add(e); };
                haas.OnDataEvent += (sender, e) => { lock (data) data.Add(e); };
                haas.StartCollect(5, "127.0.0.1", control.Port);
                bool done = Reflect.WaitFor(() => events.Count == steps.Length && control.Connections > 1, 15000, pump: true);
                haas.Stop();
                Assert.True(done);
            }

            Assert.All(events, e => Assert.True(e.IsMask && e.Maskinnr == 5 && e.Program == "O01234"));
            // Traced: BUSY gives production, parts going from 5 to 6 a count, ALARM ON an alarm,
            // JOG while not busy manual and FEED HOLD a wait; the program stays O01234 through the
            // BUSY reply, which names none.
            Assert.Equal(new[] { false, true, false, false, false, false }, events.Select(e => e.IsProd));
            Assert.Equal(new[] { false, false, true, false, false, false }, events.Select(e => e.IsCounter));
            Assert.Equal(new[] { false, false, false, true, false, false }, events.Select(e => e.IsAlarm));
            Assert.Equal(new[] { false, false, false, false, true, false }, events.Select(e => e.IsManu));
            Assert.Equal(new[] { false, false, false, false, false, true }, events.Select(e => e.IsWait));
            // PARTS is sent on the first reading and afterwards only when it changes, so 5 and 6
            // appear once each.
            Assert.Equal(new[] { "PARTS 5", "PARTS 6" }, data.Select(d => d.Variable + " " + d.Value));
        }

        [Fact]
        public void A_refused_connection_fails_and_is_tried_again_ten_seconds_later()
        {
            DateTime failed = DateTime.MinValue, connecting = DateTime.MinValue;
            Haas haas = new Haas();
            haas.OnConnectionFailedEvent += (sender, e) => { if (failed == DateTime.MinValue) failed = DateTime.Now; };
            haas.OnConnectingEvent += (sender, e) => connecting = DateTime.Now;
            haas.StartCollect(6, "127.0.0.1", Reflect.FreePort());
            try
            {
                Assert.True(Reflect.WaitFor(() => failed != DateTime.MinValue, 5000, pump: true));
                Assert.True(Reflect.WaitFor(() => connecting != DateTime.MinValue, 13000, pump: true));
                // The failure is stamped only once; the next connect attempt should come about 10
                // seconds later, from the collector's retry timer.
                Assert.InRange((connecting - failed).TotalSeconds, 9, 12);
            }
            finally
            {
                haas.Stop();
            }
        }
    }
}
