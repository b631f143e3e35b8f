using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            Func<Func<HandelseEventArgs, bool>, bool> seen = test => Reflect.WaitFor(() => { lock (events) return events.Any(test); }, 6000);
            try
            {
                focas.StartCollect(3, "127.0.0.1", 20001);
                Assert.True(seen(e => e.IsProd && e.IsMask && e.Program == "O7" && e.Maskinnr == 3));

                File.WriteAllText(file, "cnc_type=31\naut=1\nrun=3\nalarm=1\nalarm_msg=1000 EMERGENCY STOP\nparts=5\n");
                Assert.True(seen(e => e.IsAlarm && !e.IsProd && e.Text == "1000 EMERGENCY STOP"));

                File.WriteAllText(file, "cnc_type=31\naut=1\nrun=3\nalarm=0\nparts=6\n");
                Assert.True(seen(e => e.IsCounter && e.IsProd));
            }
            finally
            {
                focas.Stop();
                File.Delete(file);
            }
        }

        [Fact]
        public void A_control_without_a_state_file_refuses_the_connection()
        {
            int failed = 0;
            Focas focas = new Focas();
            focas.OnConnectionFailedEvent += (sender, e) => failed = e.Maskinnr;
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

        /// <summary>
        /// Each series has its own aut and run codes; ProcessState turns them into the mode.
        /// </summary>
        [Theory]
        [InlineData("31", 1, 3, 0, "PROD")]
        [InlineData("31", 1, 0, 0, "AVBS")]
        [InlineData("31", 1, 2, 0, "ALRM")]
        [InlineData("31", 1, 1, 0, "ALRM")]
        [InlineData("16", 1, 2, 0, "PROD")]
        [InlineData("15", 2, 2, 0, "PROD")]
        [InlineData("31", 4, 0, 0, "MANU")]
        [InlineData("31", 0, 3, 0, "AVBS")]
        [InlineData("31", 1, 3, 1, "ALRM")]
        public void Status_codes_of_each_series_become_the_mode(string cncType, int aut, int run, int alarm, string mode)
        {
            string file = StateFile(20003);
            File.WriteAllText(file, $"cnc_type={cncType}\naut={aut}\nrun={run}\nalarm={alarm}\n");
            ushort handle;
            Assert.Equal(Focas1.EW_OK, Focas1.cnc_allclibhndl3("127.0.0.1", 20003, 10, out handle));
            try
            {
                Focas focas = new Focas();
                Item item = new Item { MachineType = cncType };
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
