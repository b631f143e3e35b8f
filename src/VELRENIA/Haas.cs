using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Text;
using static VELRENIA.CncMon;

namespace VELRENIA
{
    /// <summary>
    /// Collects state from Haas controls over their machine-data-collection TCP port, one worker
    /// per machine, in the same manner as Focas does for Fanuc controls.
    /// </summary>
    public class Haas
    {
        public delegate void HandelseEventHandler(object sender, HandelseEventArgs e);
        public event HandelseEventHandler OnHandelseEvent;
        public delegate void DataEventHandler(object sender, DataEventArgs e);
        public event DataEventHandler OnDataEvent;
        public delegate void ConnectionFailedEventHandler(object sender, ConnectionNotifyEventArgs e);
        public event ConnectionFailedEventHandler OnConnectionFailedEvent;
        public delegate void ConnectingEventHandler(object sender, ConnectionNotifyEventArgs e);
        public event ConnectingEventHandler OnConnectingEvent;
        private List<AbortableBackgroundWorker> bws = new List<AbortableBackgroundWorker>();
        private List<Item> items = new List<Item>();

        public void StartCollect(int maskinnr, string ip, int port)
        {
            Item item = new Item();
            item.Host = ip;
            item.Port = (ushort)port;
            item.MachineNumber = maskinnr;
            items.Add(item);
            RestartBackgroundWorker(item);
        }

        private void RestartBackgroundWorker(Item item)
        {
            AbortableBackgroundWorker bw = new AbortableBackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            // The item is kept here, because e.Result cannot be read from a cancelled worker.
            bw.RunWorkerCompleted += (sender, e) => bw_RunWorkerCompleted(bw, item, e);
            bw.RunWorkerAsync(item);
            lock (bws)
                bws.Add(bw);
        }

        private void bw_RunWorkerCompleted(AbortableBackgroundWorker bw, Item item, RunWorkerCompletedEventArgs e)
        {
            lock (bws)
                bws.Remove(bw);
            if (e.Cancelled || item.Aborted || bw.Aborted)
                return;
            if (item.ConnectFailed)
            {
                if (OnConnectionFailedEvent != null)
                    OnConnectionFailedEvent(this, new ConnectionNotifyEventArgs(item.MachineNumber));
                // A refused or unanswered connect is tried again after 10 s.
                System.Threading.Timer retryTimer = null;
                retryTimer = new System.Threading.Timer((state) =>
                {
                    retryTimer.Dispose();
                    if (item.Aborted) return;
                    if (OnConnectingEvent != null)
                        OnConnectingEvent(this, new ConnectionNotifyEventArgs(item.MachineNumber));
                    if (!item.Aborted)
                        RestartBackgroundWorker(item);
                }, null, 10000, System.Threading.Timeout.Infinite);
            }
            else
            {
                // A connection that dropped or stopped answering is opened again at once.
                RestartBackgroundWorker(item);
            }
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            Item item = (Item)e.Argument;
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    IAsyncResult connect = client.BeginConnect(item.Host, item.Port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(10000))
                        throw new SocketException((int)SocketError.TimedOut);
                    client.EndConnect(connect);
                }
                catch (SocketException)
                {
                    item.ConnectFailed = true;
                    return;
                }
                item.ConnectFailed = false;
                try
                {
                    Poll(item, client.GetStream());
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Asks for the mode (?Q104) and the program status (?Q500) about once a second, until
        /// the control stops answering.
        /// </summary>
        private void Poll(Item item, NetworkStream stream)
        {
            stream.ReadTimeout = 5000;
            string program = null;
            int lastParts = -1;
            while (!item.Aborted)
            {
                string[] mode = Query(stream, "?Q104");
                string[] status = Query(stream, "?Q500");
                // "STATUS, BUSY" while a program runs, else "PROGRAM, O01234, IDLE, PARTS, 380".
                bool busy = status.Length > 1 && status[0] == "STATUS" && status[1] == "BUSY";
                string statusWord = status.Length > 2 ? status[2] : "";
                string modeWord = mode.Length > 1 ? mode[1].Trim('(', ')') : "";
                if (status[0] == "PROGRAM" && status.Length > 1)
                    program = status[1];
                int parts;
                bool counted = false;
                if (status.Length > 4 && status[3] == "PARTS" && int.TryParse(status[4], out parts))
                {
                    counted = lastParts >= 0 && parts > lastParts;
                    if (parts != lastParts && OnDataEvent != null)
                        OnDataEvent(this, new DataEventArgs(item.MachineNumber, "PARTS", parts.ToString()));
                    lastParts = parts;
                }
                if (OnHandelseEvent != null)
                {
                    OnHandelseEvent(this, new HandelseEventArgs(item.MachineNumber,
                        true,
                        busy,
                        statusWord.Contains("ALARM"),
                        counted,
                        (modeWord == "JOG" || modeWord == "HAND") && !busy,
                        statusWord == "FEED HOLD",
                        false,
                        false,
                        program,
                        null));
                }
                for (int i = 0; i < 10; i++)
                    System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends one query and splits its reply on commas. The reply may come framed by STX and
        /// ETB and followed by a '>' prompt; those and blank lines are passed over.
        /// </summary>
        private static string[] Query(NetworkStream stream, string query)
        {
            byte[] request = Encoding.ASCII.GetBytes(query + "\r\n");
            stream.Write(request, 0, request.Length);
            string line = "";
            while (line.Length == 0)
            {
                StringBuilder reply = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) != '\n')
                {
                    if (b < 0) throw new IOException("Connection closed");
                    reply.Append((char)b);
                }
                line = reply.ToString().Trim('\x02', '\x17', '>', '\r', ' ');
            }
            string[] fields = line.Split(',');
            for (int i = 0; i < fields.Length; i++)
                fields[i] = fields[i].Trim();
            return fields;
        }

        /// <summary>
        /// Aborted is set before the workers are aborted, so pending retry timers and completion
        /// handlers start no new workers.
        /// </summary>
        public void Stop()
        {
            foreach (Item item in items)
                item.Aborted = true;
            lock (bws)
            {
                foreach (AbortableBackgroundWorker bw in bws.ToArray())
                    bw.Abort();
            }
        }
    }
}
