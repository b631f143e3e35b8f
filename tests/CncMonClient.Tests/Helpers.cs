/*
 * Test plumbing for driving the main form from outside. Reflect reads, writes and invokes private
 * members and polls conditions. TempQueue, FakeApi and FakeHaasControl stand in for the event
 * folder, the monitoring server and a machine control on loopback. MainformHost ties them
 * together: it writes settings.json, builds the form, points the form's collector folder and API
 * address at these fakes, and restores everything on Dispose. In the tests the fakes are created
 * before the host, so their URL or port can go into the replies the form reads, and the host is
 * disposed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share settings.json, a display and ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CncMonClient.Tests
{
    /// <summary>
    /// Members are reached by name. A renamed field or handler in the form therefore shows up here
    /// as a NullReferenceException at run time, not as a build error.
    /// </summary>
    static class Reflect
    {
        /// <summary>
        /// Instance and static, public and non-public, so the form's private fields and event
        /// handlers are reachable.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object target, string name)
        {
            Type type = target.GetType();
            FieldInfo field = type.GetField(name, All);
            // A field of that name wins over a property. The value is cast, so T must match the
            // member's runtime type, such as Timer for "tmrGST".
            return (T)(field != null ? field.GetValue(target) : type.GetProperty(name, All).GetValue(target));
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, All).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // The method is looked up by name only, so args must fit its parameters, such as
            // (null, EventArgs.Empty) for an event handler. It runs on the calling thread.
            return target.GetType().GetMethod(name, All).Invoke(target, args);
        }

        /// <summary>
        /// Checks the condition every 20 ms until it holds or the time runs out. It returns false
        /// instead of throwing, so callers wrap it in Assert.True where a timeout must fail the
        /// test.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds, bool pump = false)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                // With pump, Application.DoEvents lets WinForms timers, BeginInvoke calls and
                // dialogs on this thread run while the test waits; without it they never fire
                // here.
                if (pump) Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port. The listener is stopped at
            // once, so a machine given this port gets a refused connection unless something else
            // binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A temporary event queue folder; Names lists the event files in sequence order.
    /// </summary>
    class TempQueue : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each instance's folder apart from every other.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "gst-" + Guid.NewGuid().ToString("N"));

        public TempQueue() { Directory.CreateDirectory(Folder); }

        /// <summary>
        /// Ordinal order matches the eight-digit zero-padded sequence numbers, so S00000009 sorts
        /// before S00000010 and S00000100.
        /// </summary>
        public List<string> Names => Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();

        /// <summary>Event and type of each file, such as "KTKT S".</summary>
        public List<string> Events(int maskinnr)
        {
            // Each name is parsed by API.Action, and only files whose Maskinnr equals the given
            // number are kept. Because Names is sorted, the list reads as that number's event
            // history in sequence.
            return Names.Select(n => new API.Action(n)).Where(a => a.Maskinnr == maskinnr.ToString()).Select(a => a.Handelse + " " + a.Typ).ToList();
        }

        public void Dispose() { Directory.Delete(Folder, true); }
    }

    /// <summary>
    /// The monitoring server's API played inside the test: Answer gets the path's end and the
    /// posted JSON and returns the reply, or null for a server error.
    /// </summary>
    class FakeApi : IDisposable
    {
        public readonly string Url;
        /// <summary>
        /// Bodies posted to a path ending in /data/submit; every other request goes to
        /// SettingsRequests.
        /// </summary>
        public readonly List<JObject> Submitted = new List<JObject>();
        public readonly List<JObject> SettingsRequests = new List<JObject>();
        /// <summary>
        /// Public and read on each request, so a test can swap it to change later replies.
        /// </summary>
        public Func<string, JObject, object> Answer;
        private readonly HttpListener listener = new HttpListener();

        public FakeApi(Func<string, JObject, object> answer)
        {
            Answer = answer;
            Url = "http://127.0.0.1:" + Reflect.FreePort();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // A background thread, so a listener blocked in GetContext does not keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Dispose stops the listener, which makes GetContext throw and ends this loop.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                JObject body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                string path = context.Request.Url.AbsolutePath;
                // Recorded before Answer runs, so a request counts even when its reply is a 500.
                lock (this) (path.EndsWith("/data/submit") ? Submitted : SettingsRequests).Add(body);
                object answer = Answer(path, body);
                // A null answer becomes status 500 with an empty body; any other object is sent as
                // JSON with status 200.
                context.Response.StatusCode = answer == null ? 500 : 200;
                byte[] data = Encoding.UTF8.GetBytes(answer == null ? "" : JsonConvert.SerializeObject(answer));
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { listener.Stop(); }
    }

    /// <summary>
    /// A Haas control played inside the test: Reply gets each query and returns the reply line,
    /// which is sent framed by STX and ETB and followed by a '>' prompt; null closes the
    /// connection.
    /// </summary>
    class FakeHaasControl : IDisposable
    {
        public readonly int Port;
        /// <summary>
        /// Incremented on the accept thread while tests may read it, hence Interlocked.
        /// </summary>
        public int Connections;
        public Func<string, string> Reply;
        private readonly TcpListener listener;

        public FakeHaasControl(Func<string, string> reply)
        {
            Reply = reply;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener makes AcceptTcpClient throw and ends accepting; open
                // connections keep their own threads until the peer closes.
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                Interlocked.Increment(ref Connections);
                // One thread per connection, so a reconnect is served while an older connection is
                // still open.
                new Thread(() =>
                {
                    using (client)
                    {
                        try
                        {
                            StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                            string query;
                            // Queries are newline-terminated, and ReadLine returns null once the
                            // client closes its side.
                            while ((query = reader.ReadLine()) != null)
                            {
                                string reply = Reply(query.Trim());
                                // Returning leaves the using block, which disposes the client and
                                // so closes the connection.
                                if (reply == null) return;
                                // After the ETB comes CR LF, then the '>' prompt with no newline
                                // after it.
                                byte[] data = Encoding.ASCII.GetBytes("\x02" + reply + "\x17\r\n>");
                                client.GetStream().Write(data, 0, data.Length);
                            }
                        }
                        catch (IOException) { }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        public void Dispose() { listener.Stop(); }
    }

    /// <summary>
    /// The main form as Program builds it, with its queue folder and API pointed at the test's
    /// own. settings.json is put back as it was when the form is disposed.
    /// </summary>
    class MainformHost : IDisposable
    {
        public readonly Mainform Form;
        public readonly TempQueue Queue = new TempQueue();
        /// <summary>
        /// The form's real settings file is overwritten here, so its earlier text is kept in
        /// savedSettings.
        /// </summary>
        private readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CncMon VELRENIA", "settings.json");
        private readonly string savedSettings;

        public MainformHost(long storedInstallation, string apiUrl = null)
        {
            // null records that no file existed, so Dispose deletes the file rather than restoring
            // it.
            savedSettings = File.Exists(settingsFile) ? File.ReadAllText(settingsFile) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            // Written before the form is built; the tests expect the form to start with this
            // number, such as 555000111222 in the first system event name.
            File.WriteAllText(settingsFile, "{\"Installation\": " + storedInstallation + "}");
            Form = new Mainform();
            // Redirected right after construction and before Show, so the events the form writes
            // land in Queue.
            Reflect.Get<VELRENIA>(Form, "Collector").GSTFolder = Queue.Folder;
            // Without apiUrl the form's own address is left as it is.
            if (apiUrl != null)
                Reflect.Get<API.SystemSettings>(Form, "APISettings").RemoteApUrl = apiUrl;
        }

        public T Get<T>(string name) => Reflect.Get<T>(Form, name);
        public object Call(string name, params object[] args) => Reflect.Call(Form, name, args);
        /// <summary>
        /// Read from disk on each use, so it shows what the form last saved.
        /// </summary>
        public long StoredInstallation => JObject.Parse(File.ReadAllText(settingsFile))["Installation"].Value<long>();
        /// <summary>
        /// Item texts such as "1 Mill" for Maskinnr 1 named Mill.
        /// </summary>
        public List<string> MachineList => Get<ListView>("lvMachines").Items.Cast<ListViewItem>().Select(i => i.Text).ToList();

        public void Dispose()
        {
            // Both collectors are stopped before the form is disposed and the queue folder
            // deleted, so nothing writes into the folder as it goes.
            Get<global::VELRENIA.Haas>("haases").Stop();
            Get<global::VELRENIA.Focas>("focases").Stop();
            Form.Dispose();
            Queue.Dispose();
            // Puts back the earlier settings text, or removes the file if none existed before.
            if (savedSettings == null) File.Delete(settingsFile); else File.WriteAllText(settingsFile, savedSettings);
        }
    }
}
