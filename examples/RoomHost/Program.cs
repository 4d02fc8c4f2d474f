/*
 * Runs ManagedBridgePrivate from the command line. Six static callback delegates are turned into
 * function pointers in a ManagedListener, and the bridge receives that listener's address. The
 * bridge then signs in to the room's calendar, starts listening for the given commands, runs for
 * the given seconds, and is stopped and disposed. Each callback only prints its arguments.
 */
namespace RoomHost
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using ManagedAdapter;

    /// <summary>
    /// The native host's part: hands ManagedBridgePrivate a listener of callbacks that print each call,
    /// follows a room's calendar and listens for voice commands (typed on standard input) for the seconds given.
    /// </summary>
    public static class Program
    {
        // Kept alive for as long as the bridge may call them.
        private static readonly ManagedListener.MessageCallback OnMessage = (line, type) => Console.WriteLine(type + ": " + line);
        private static readonly ManagedListener.HandleEwsErrorCallback OnEwsError = error => Console.WriteLine("HandleEwsError " + error);
        private static readonly ManagedListener.CalendarResultsCallback OnResults = count => Console.WriteLine("CalendarResults " + count);
        private static readonly ManagedListener.CalendarEventCallback OnEvent = (subject, start, end) => Console.WriteLine(
            "CalendarEvent " + Local(start) + " - " + Local(end) + " " + subject);
        private static readonly ManagedListener.CommandMatchedCallback OnCommand = command => Console.WriteLine("CommandMatched " + command);
        private static readonly ManagedListener.ListeningActiveCallback OnListening = active => Console.WriteLine("ListeningActive " + active);

        public static unsafe int Main(string[] args)
        {
            // Nine fixed arguments come first, and every argument from the tenth on is a command,
            // so at least one command is needed.
            if (args.Length < 10)
            {
                Console.Error.WriteLine("usage: RoomHost <user> <password> <room> <EWS url or \"\"> <poll interval ms> <enNone|enXmlMessage|enErrorOnly> <confidence> <locale> <seconds> <command>...");
                return 2;
            }

            // A local struct: the address passed to SetListener points into Main's frame, which
            // outlives the bridge because the using block ends first.
            var listener = new ManagedListener
            {
                Message = Marshal.GetFunctionPointerForDelegate(OnMessage),
                HandleEwsError = Marshal.GetFunctionPointerForDelegate(OnEwsError),
                CalendarResults = Marshal.GetFunctionPointerForDelegate(OnResults),
                CalendarEvent = Marshal.GetFunctionPointerForDelegate(OnEvent),
                CommandMatched = Marshal.GetFunctionPointerForDelegate(OnCommand),
                ListeningActive = Marshal.GetFunctionPointerForDelegate(OnListening)
            };

            using (var bridge = new ManagedBridgePrivate())
            {
                bridge.SetListener(&listener);
                bridge.SetLoggingLevel(enMessageType.enDebug);
                bridge.DoConnectAndSignIn(args[0], args[1], args[2], args[3], int.Parse(args[4]), (enEwsTracing)Enum.Parse(typeof(enEwsTracing), args[5]));
                // The invariant culture makes a confidence such as 0.7 parse the same way under
                // any system locale.
                bridge.SetupAndStartListening(double.Parse(args[6], CultureInfo.InvariantCulture), args[7], args.Skip(9).ToArray());
                // args[8] counts seconds: 30 sleeps 30000 ms before the stop.
                Thread.Sleep(int.Parse(args[8]) * 1000);
                bridge.DoStopAndDisconnect();
            }

            return 0;
        }

        /// <summary>
        /// Turns Unix seconds into local wall-clock text; for example, 0 gives the local time at
        /// 1970-01-01 00:00 UTC.
        /// </summary>
        private static string Local(long unixSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        }
    }
}
