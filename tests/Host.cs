namespace Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading;
    using ManagedAdapter;

    /// <summary>
    /// The native host's part: a ManagedListener whose callbacks record each call that the bridge makes.
    /// </summary>
    public sealed unsafe class Host : IDisposable
    {
        private readonly List<string> _calls = new List<string>();
        /// <summary>
        /// Each delegate stays referenced here, so the garbage collector can't collect it while the
        /// bridge still holds only its function pointer.
        /// </summary>
        private readonly List<Delegate> _callbacks = new List<Delegate>();
        private readonly ManagedListener* _listener;

        public Host(enMessageType level)
        {
            // The listener lives in unmanaged memory, so its address stays put for the bridge.
            // Dispose frees it.
            this._listener = (ManagedListener*)Marshal.AllocHGlobal(sizeof(ManagedListener));
            this._listener->Message = this.Pointer<ManagedListener.MessageCallback>((line, type) => this.Add(type + " " + line));
            this._listener->HandleEwsError = this.Pointer<ManagedListener.HandleEwsErrorCallback>(error => this.Add("HandleEwsError " + error));
            this._listener->CalendarResults = this.Pointer<ManagedListener.CalendarResultsCallback>(count => this.Add("CalendarResults " + count));
            this._listener->CalendarEvent = this.Pointer<ManagedListener.CalendarEventCallback>((subject, start, end) => this.Add("CalendarEvent " + subject + " " + start + " " + end));
            this._listener->CommandMatched = this.Pointer<ManagedListener.CommandMatchedCallback>(command => this.Add("CommandMatched " + command));
            this._listener->ListeningActive = this.Pointer<ManagedListener.ListeningActiveCallback>(active => this.Add("ListeningActive " + active));
            this.Bridge = new ManagedBridgePrivate();
            this.Bridge.SetListener(this._listener);
            this.Bridge.SetLoggingLevel(level);
        }

        public ManagedBridgePrivate Bridge { get; private set; }

        public List<string> Calls()
        {
            lock (this._calls)
            {
                return new List<string>(this._calls);
            }
        }

        public bool WaitFor(Func<List<string>, bool> condition, int seconds = 10)
        {
            // The condition is polled every 100 ms, so the default of 10 seconds allows at most
            // 100 checks. The final check after the loop decides the result, even if the condition
            // became true during the last sleep.
            for (int i = 0; i < seconds * 10 && !condition(this.Calls()); i++)
            {
                Thread.Sleep(100);
            }

            return condition(this.Calls());
        }

        public bool WaitFor(string call)
        {
            return this.WaitFor(calls => calls.Contains(call));
        }

        public void Dispose()
        {
            this.Bridge.Dispose();
            // The listener is detached before its memory is freed, so the bridge is left with no
            // pointer into freed memory.
            this.Bridge.SetListener(null);
            Marshal.FreeHGlobal((IntPtr)this._listener);
        }

        private IntPtr Pointer<T>(T callback) where T : Delegate
        {
            this._callbacks.Add(callback);
            return Marshal.GetFunctionPointerForDelegate(callback);
        }

        private void Add(string call)
        {
            lock (this._calls)
            {
                this._calls.Add(call);
            }
        }
    }

    /// <summary>
    /// Standard input as the speech stand-in hears it: what is said is read as one line.
    /// </summary>
    public class Microphone : TextReader
    {
        private readonly BlockingCollection<string> _phrases = new BlockingCollection<string>();

        public Microphone()
        {
            Console.SetIn(this);
        }

        public void Say(string phrase)
        {
            this._phrases.Add(phrase);
        }

        // Reading fails from then on.
        public void Unplug()
        {
            this._phrases.CompleteAdding();
        }

        public override string ReadLine()
        {
            return this._phrases.Take();
        }
    }

    /// <summary>
    /// The Exchange server stand-in on a free loopback port, with a calendar made around the time it starts.
    /// </summary>
    public static class Exchange
    {
        public static readonly DateTime Now = DateTime.Now;
        public static readonly string Url = Start();

        private static string Line(string mailbox, DateTime start, DateTime end, string subject)
        {
            // The "s" format writes local time as yyyy-MM-ddTHH:mm:ss, with no offset.
            return mailbox + "|" + start.ToString("s") + "|" + end.ToString("s") + "|" + subject;
        }

        private static string Start()
        {
            // Port 0 makes the system choose a free port. The listener is stopped again to release
            // that port for the server.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // Eleven meetings of the room in progress, listed latest first, and one of yesterday.
            string calendar = Path.GetTempFileName();
            // i runs from 10 down to 0. Meeting 10 started 50 minutes before Now and Meeting 0
            // started 60 minutes before, and all eleven end 30 minutes after Now.
            File.WriteAllLines(calendar, Enumerable.Range(0, 11).Reverse()
                .Select(i => Line("room@example.com", Now.AddMinutes(i - 60), Now.AddMinutes(30), "Meeting " + i))
                .Concat(new[] { Line("room@example.com", Now.AddDays(-1), Now.AddDays(-1).AddHours(1), "Yesterday") }));

            new Thread(() => ExchangeServer.Program.Main(new[] { "127.0.0.1:" + port, "user", "secret", calendar })) { IsBackground = true }.Start();
            // The loop tries up to 100 times, 100 ms apart (about ten seconds), and returns the
            // URL whether or not the server ever answered.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            return "http://127.0.0.1:" + port + "/EWS/Exchange.asmx";
        }
    }
}
