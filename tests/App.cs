using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wintermute.Tests
{
    /// <summary>
    /// The program as it runs: one main window on a UI thread of its own, made once for the run,
    /// since the program keeps its state in statics.
    /// </summary>
    internal static class App
    {
        private static Form1? window;

        internal static Form1 Window
        {
            get
            {
                lock (typeof(App))
                {
                    if (window == null)
                    {
                        using ManualResetEventSlim shown = new();
                        Thread ui = new(() =>
                        {
                            window = new Form1();
                            window.Shown += (s, e) => shown.Set();
                            Application.Run(window);
                        }) { IsBackground = true };
                        ui.SetApartmentState(ApartmentState.STA);
                        ui.Start();
                        Assert.True(shown.Wait(60000), "main window did not open");
                    }
                    return window!;
                }
            }
        }

        /// <summary>
        /// Makes sure the window runs behind a good licence, which only a test sets, and runs a
        /// command as the local parser does.
        /// </summary>
        internal static void Run(string command)
        {
            _ = Window;
            LicenceServer.GoodLicence = true;
            LocalCommandParser.RunCommandSync(command);
        }

        internal static T OnUi<T>(Func<T> f) => (T)Window.Invoke(f);

        internal static void OnUi(Action a) => Window.Invoke(a);

        internal static T Control<T>(string name) where T : Control => (T)Window.Controls.Find(name, true)[0];

        /// <summary>Calls a control's protected event method, as the user's key or mouse does.</summary>
        internal static void Raise(Control control, string method, EventArgs args)
        {
            OnUi(() => control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null)!.Invoke(control, new object[] { args }));
        }

        /// <summary>Types a line into the command box and presses Enter.</summary>
        internal static void Type(string line)
        {
            TextBox box = Control<TextBox>("commandBox");
            OnUi(() => box.Text = line);
            Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        }

        internal static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            do
            {
                try
                {
                    if (condition()) return true;
                }
                catch (Exception)
                {
                    // What was read was being written at the time; read it again.
                }
                Thread.Sleep(20);
            }
            while (DateTime.Now < end);
            return false;
        }

        /// <summary>The system log, read on the window's thread as the window reads it.</summary>
        internal static string Log => OnUi(() => LogChannel.SysLog.GetText(20000, 5, false));

        internal static bool Logged(string text, int ms = 5000) => WaitFor(() => Log.Contains(text), ms);

        /// <summary>Clears the show through do_reset and the window's loop.</summary>
        internal static void Reset()
        {
            Run("do_reset:");
            Assert.True(WaitFor(() => !Form1.DoReset));
        }

        internal static Variable Variable(string name)
        {
            Assert.True(Utils.TryParseVariable(name, out Variable? v), name);
            return v!;
        }
    }

    /// <summary>A UDP socket on 127.0.0.1, or another loopback address, standing in for a device, QLab or a remote panel.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly UdpClient udp;

        internal Peer(int port, string address = "127.0.0.1")
        {
            // Bound beside the program's own listener on the same port: a socket bound to
            // 127.0.0.1 is the one that receives what is sent there.
            udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Parse(address), port));
            udp.Client.ReceiveTimeout = 5000;
        }

        internal int Port => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

        internal byte[] ReceiveBytes()
        {
            IPEndPoint from = new(IPAddress.Any, 0);
            return udp.Receive(ref from);
        }

        internal string Receive() => Encoding.ASCII.GetString(ReceiveBytes());

        /// <summary>Receives until a packet holds the text, so that stray packets are passed over.</summary>
        internal string ReceiveContaining(string text)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            string s;
            do s = Receive(); while (!s.Contains(text) && DateTime.Now < end);
            Assert.Contains(text, s);
            return s;
        }

        internal void Send(string text, int port) => Send(Encoding.ASCII.GetBytes(text), port);

        /// <summary>Sends again until its effect is seen, since a new listener takes a moment to bind.</summary>
        internal void SendUntil(string text, int port, Func<bool> seen) => SendUntil(Encoding.ASCII.GetBytes(text), port, seen);

        internal void SendUntil(byte[] data, int port, Func<bool> seen)
        {
            Assert.True(App.WaitFor(() =>
            {
                Send(data, port);
                return App.WaitFor(seen, 300);
            }));
        }

        internal void Send(byte[] data, int port) => udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));

        public void Dispose() => udp.Dispose();
    }
}
