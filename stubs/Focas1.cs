// Stand-in for the FOCAS library (Focas1) that talks to a Fanuc control: a device library that no
// registry serves. It holds only the members that src/VELRENIA/Focas.cs calls. The control's
// state is a text file of key=value lines named after the address, e.g. focas-127.0.0.1-8193.txt
// in the working folder (keys: cnc_type, aut, run, alarm, prog, blk, parts, alarm_msg with
// messages split by '|', exe_name). No file means the connection is refused, and every call reads
// the file again, so a running client sees an edit.
using System;
using System.Collections.Generic;
using System.IO;

namespace FanucMon
{
    /// <summary>
    /// The timeout argument is ignored here and the handle is given at once; in the FOCAS library
    /// it is the number of seconds to wait for the control to accept the connection.
    /// </summary>
    public class Focas1
    {
        public const short EW_OK = 0;
        private const short EW_SOCKET = -16;

        private static readonly Dictionary<ushort, string> files = new Dictionary<ushort, string>();
        private static ushort lastHandle = 0;

        public class ODBSYS
        {
            public short max_axis;
            public char[] cnc_type = new char[2];
            public char[] mt_type = new char[2];
            public char[] series = new char[4];
            public char[] version = new char[4];
            public char[] axes = new char[2];
        }

        public class IODBSGNL
        {
            public short mode;
            public short rpd_ovrd;
            public short jog_ovrd;
            public short feed_ovrd;
            public short spdl_ovrd;
        }

        public class ODBST
        {
            public short dummy;
            public short tmmode;
            public short aut;
            public short run;
            public short motion;
            public short mstb;
            public short emergency;
            public short alarm;
            public short edit;
        }

        public class ODBALM
        {
            public short data;
        }

        public class ALMMSG
        {
            public string alm_msg;
        }

        public class ODBALMMSG
        {
            public ALMMSG msg1 = new ALMMSG(), msg2 = new ALMMSG(), msg3 = new ALMMSG(), msg4 = new ALMMSG(), msg5 = new ALMMSG();
            public ALMMSG msg6 = new ALMMSG(), msg7 = new ALMMSG(), msg8 = new ALMMSG(), msg9 = new ALMMSG(), msg10 = new ALMMSG();
        }

        public class IODBPSD_1
        {
            public int ldata;
        }

        public class ODBEXEPRG
        {
            public char[] name = new char[36];
            public int o_num;
        }

        public static short cnc_allclibhndl3(string ip, ushort port, int timeout, out ushort FlibHndl)
        {
            string file = "focas-" + ip + "-" + port + ".txt";
            FlibHndl = 0;
            if (!File.Exists(file))
                return EW_SOCKET;
            lock (files)
            {
                FlibHndl = ++lastHandle;
                files[FlibHndl] = file;
            }
            return EW_OK;
        }

        public static short cnc_freelibhndl(ushort FlibHndl)
        {
            lock (files)
                files.Remove(FlibHndl);
            return EW_OK;
        }

        public static short cnc_sysinfo(ushort FlibHndl, ODBSYS a)
        {
            Dictionary<string, string> s = Read(FlibHndl);
            if (s == null) return EW_SOCKET;
            // Only cnc_type is filled here, so max_axis, mt_type, series, version and axes keep
            // whatever they held, whereas the FOCAS library fills the whole record.
            Text(s, "cnc_type").PadLeft(2).CopyTo(0, a.cnc_type, 0, 2);
            return EW_OK;
        }

        public static short cnc_rdopnlsgnl(ushort FlibHndl, short slct, IODBSGNL a)
        {
            Dictionary<string, string> s = Read(FlibHndl);
            if (s == null) return EW_SOCKET;
            // slct is ignored and all five signals are read, whereas the FOCAS library reads only
            // the signals that slct selects.
            a.mode = (short)Number(s, "mode");
            a.rpd_ovrd = (short)Number(s, "rpd_ovrd");
            a.jog_ovrd = (short)Number(s, "jog_ovrd");
            a.feed_ovrd = (short)Number(s, "feed_ovrd");
            a.spdl_ovrd = (short)Number(s, "spdl_ovrd");
            return EW_OK;
        }

        public static short cnc_rdactpt(ushort FlibHndl, out int prog_no, out int blk_no)
        {
            Dictionary<string, string> s = Read(FlibHndl);
            prog_no = blk_no = 0;
            if (s == null) return EW_SOCKET;
            prog_no = Number(s, "prog");
            blk_no = Number(s, "blk");
            return EW_OK;
        }

        public static short cnc_statinfo(ushort FlibHndl, ODBST a)
        {
            Dictionary<string, string> s = Read(FlibHndl);
            if (s == null) return EW_SOCKET;
            // tmmode and mstb are never set here, unlike the FOCAS library, which fills them with
            // the rest of the status record.
            a.aut = (short)Number(s, "aut");
            a.run = (short)Number(s, "run");
            a.alarm = (short)Number(s, "alarm");
            a.edit = (short)Number(s, "edit");
            a.motion = (short)Number(s, "motion");
            a.emergency = (short)Number(s, "emergency");
            return EW_OK;
        }

        public static short cnc_alarm(ushort FlibHndl, ODBALM a)
        {
            Dictionary<string, string> s = Read(FlibHndl);
            if (s == null) return EW_SOCKET;
            a.data = (short)Number(s, "alarm");
            return EW_OK;
        }

        /// <summary>
        /// num asks for up to that many messages and gives back how many were read.
        /// </summary>
        public static short cnc_rdalmmsg(ushort FlibHndl, short type, ref short num, ODBALMMSG a)
        {
            Dictionary<string, string> s = Read(FlibHndl);
            if (s == null) return EW_SOCKET;
            string text = Text(s, "alarm_msg");
            string[] messages = text.Length == 0 ? new string[0] : text.Split('|');
            ALMMSG[] slots = { a.msg1, a.msg2, a.msg3, a.msg4, a.msg5, a.msg6, a.msg7, a.msg8, a.msg9, a.msg10 };
            num = (short)Math.Min(Math.Min((int)num, messages.Length), slots.Length);
            for (int i = 0; i < num; i++)
                slots[i].alm_msg = messages[i];
            return EW_OK;
        }

        /// <summary>
        /// Parameter 6711 is the part counter, kept under the key parts; any other number is
        /// read from a key such as param6712.
        /// </summary>
        public static short cnc_rdparam(ushort FlibHndl, short number, short axis, short length, IODBPSD_1 a)
        {
            Dictionary<string, string> s = Read(FlibHndl);
            if (s == null) return EW_SOCKET;
            // axis and length are ignored here; the FOCAS library uses them to choose the axis and
            // the size of the data it reads.
            a.ldata = Number(s, number == 6711 ? "parts" : "param" + number);
            return EW_OK;
        }

        public static short cnc_exeprgname(ushort FlibHndl, ODBEXEPRG a)
        {
            Dictionary<string, string> s = Read(FlibHndl);
            if (s == null) return EW_SOCKET;
            string name = Text(s, "exe_name");
            Array.Clear(a.name, 0, a.name.Length);
            name.CopyTo(0, a.name, 0, Math.Min(name.Length, a.name.Length));
            a.o_num = Number(s, "prog");
            return EW_OK;
        }

        private static Dictionary<string, string> Read(ushort FlibHndl)
        {
            string file;
            lock (files)
            {
                if (!files.TryGetValue(FlibHndl, out file)) return null;
            }
            try
            {
                Dictionary<string, string> state = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) state[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                return state;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static string Text(Dictionary<string, string> state, string key)
        {
            string value;
            return state.TryGetValue(key, out value) ? value : "";
        }

        private static int Number(Dictionary<string, string> state, string key)
        {
            int value;
            return int.TryParse(Text(state, key), out value) ? value : 0;
        }
    }
}
