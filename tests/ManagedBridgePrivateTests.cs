/*
 * Tests for ManagedBridgePrivate that record each callback and log message it sends to a fake Host
 * as a string, such as "CalendarResults 10" or "enInfo ...", and assert on that sequence. Connect
 * signs a host in against a fake Exchange service. Microphone feeds spoken phrases to the bridge's
 * speech listener. Each test waits on the recorded calls with WaitFor before asserting, because
 * results arrive after the call that started them.
 */
namespace Tests
{
    using System;
    using System.Linq;
    using System.Threading;
    using ManagedAdapter;
    using Xunit;

    /// <summary>
    /// ManagedBridgePrivate as its native host calls it. One at a time: the bridge's error state and standard input are shared.
    /// </summary>
    public class ManagedBridgePrivateTests
    {
        [Fact]
        public void RoomCalendarIsDeliveredInStartOrder()
        {
            using (var host = Connect("secret", "room@example.com", Exchange.Url, enEwsTracing.enNone))
            {
                Assert.True(host.WaitFor(calls => calls.Any(c => c.StartsWith("CalendarResults"))));
                // Event i starts i - 60 minutes from Exchange.Now and every event ends 30 minutes
                // after it, so event 0 starts at Now - 60 min and event 9 at Now - 51 min; the
                // count line must come first.
                var expected = Enumerable.Range(0, 10).Select(i => "CalendarEvent Meeting " + i + " "
                    + new DateTimeOffset(Exchange.Now.AddMinutes(i - 60)).ToUnixTimeSeconds() + " " + new DateTimeOffset(Exchange.Now.AddMinutes(30)).ToUnixTimeSeconds());
                Assert.Equal(new[] { "CalendarResults 10" }.Concat(expected), host.Calls().Where(c => c.StartsWith("Calendar")));
            }
        }

        /// <summary>
        /// Three bridges share one microphone. The polling one is never stopped and acts as a
        /// clock: once it has its second result, the other two have had a full interval in which to
        /// poll or listen again.
        /// </summary>
        [Fact]
        public void PollingRepeatsUntilStoppedOrDisposed()
        {
            var microphone = new Microphone();
            using (var polling = Connect("secret", "room@example.com", Exchange.Url, enEwsTracing.enNone))
            using (var stopped = Connect("secret", "room@example.com", Exchange.Url, enEwsTracing.enNone))
            using (var disposed = Connect("secret", "room@example.com", Exchange.Url, enEwsTracing.enNone))
            {
                stopped.Bridge.SetupAndStartListening(0.8, "en-US", new[] { "lights on" });
                microphone.Say("lights on");
                // Both the match and the first calendar result are awaited before stopping, so the
                // single-result assertions below count only what arrived after DoStopAndDisconnect
                // and Dispose.
                Assert.True(stopped.WaitFor("CommandMatched lights on"));
                Assert.True(stopped.WaitFor("CalendarResults 10") && disposed.WaitFor("CalendarResults 10"));

                stopped.Bridge.DoStopAndDisconnect();
                disposed.Bridge.Dispose();
                microphone.Say("lights on");

                // Two results on the polling host means one 60000 ms interval has passed since the
                // first. The longer wait of 75 is what lets that second poll land.
                Assert.True(polling.WaitFor(calls => calls.Count(c => c == "CalendarResults 10") == 2, 75));
                // Assert.Single with a value checks that exactly one recorded call equals it, so a
                // second poll or a second match after stopping fails here.
                Assert.Single(stopped.Calls(), "CalendarResults 10");
                Assert.Single(stopped.Calls(), "CommandMatched lights on");
                Assert.Single(disposed.Calls(), "CalendarResults 10");
            }
        }

        [Fact]
        public void SetupErrorsAreDelivered()
        {
            // A wrong password and an unknown room mailbox both end in enCalendarSetupFailed, not
            // enServiceSetupFailed.
            using (var host = Connect("wrong", "room@example.com", Exchange.Url, enEwsTracing.enNone))
            {
                Assert.True(host.WaitFor("HandleEwsError enCalendarSetupFailed"));
            }

            using (var host = Connect("secret", "nobody@example.com", Exchange.Url, enEwsTracing.enNone))
            {
                Assert.True(host.WaitFor("HandleEwsError enCalendarSetupFailed"));
            }

            // No URL: autodiscover asks https://localhost, where nothing answers.
            using (var host = Connect("secret", "room@localhost", string.Empty, enEwsTracing.enNone))
            {
                Assert.True(host.WaitFor("HandleEwsError enServiceSetupFailed"));
            }
        }

        [Fact]
        public void TracingDeliversXmlOrOnlyErrors()
        {
            // With XML tracing, the two requests and two responses of one successful calendar
            // fetch are each logged as enInfo lines, and each response contains NoError.
            using (var host = Connect("secret", "room@example.com", Exchange.Url, enEwsTracing.enXmlMessage))
            {
                Assert.True(host.WaitFor("CalendarResults 10"));
                Assert.Equal(2, host.Calls().Count(c => c.StartsWith("enInfo Tracing [EwsRequest]: <?xml")));
                Assert.Equal(2, host.Calls().Count(c => c.StartsWith("enInfo Tracing [EwsResponse]: <?xml") && c.Contains("NoError")));
            }

            // With error-only tracing, successful responses leave no trace.
            using (var host = Connect("secret", "room@example.com", Exchange.Url, enEwsTracing.enErrorOnly))
            {
                Assert.True(host.WaitFor("CalendarResults 10"));
                Assert.DoesNotContain(host.Calls(), c => c.Contains("Tracing [EwsResponse]"));
            }

            // The failing mailbox lookup is the case where a response is traced in error-only
            // mode.
            using (var host = Connect("secret", "nobody@example.com", Exchange.Url, enEwsTracing.enErrorOnly))
            {
                Assert.True(host.WaitFor("HandleEwsError enCalendarSetupFailed"));
                Assert.Contains(host.Calls(), c => c.StartsWith("enInfo Tracing [EwsResponse]") && c.Contains("<m:ResponseCode>ErrorNonExistentMailbox</m:ResponseCode>"));
            }
        }

        [Fact]
        public void VoiceCommandIsMatchedAtOrAboveConfidence()
        {
            var microphone = new Microphone();
            using (var host = new Host(enMessageType.enDebug))
            {
                host.Bridge.SetupAndStartListening(0.8, "en-US", new[] { "lights on", "lights off" });
                // Of these two phrases, only one may reach the 0.8 confidence threshold, and it
                // must be matched to "lights off".
                microphone.Say("lamps of");
                microphone.Say("light of");

                Assert.True(host.WaitFor("CommandMatched lights off"));
                // Dropping every "en"-prefixed log line leaves only the bridge's own callbacks, in
                // order.
                Assert.Equal(new[] { "ListeningActive True", "CommandMatched lights off" }, host.Calls().Where(c => !c.StartsWith("en")));
                host.Bridge.DoStopAndDisconnect();
            }

            // Disposed while listening: nothing is heard after.
            microphone = new Microphone();
            using (var host = new Host(enMessageType.enDebug))
            {
                host.Bridge.SetupAndStartListening(0.8, "en-US", new[] { "lights on" });
                host.Bridge.Dispose();
                microphone.Say("lights on");
                Assert.False(host.WaitFor(calls => calls.Contains("CommandMatched lights on"), 2));
            }

            // Set up again: only the new commands are heard.
            microphone = new Microphone();
            using (var host = new Host(enMessageType.enDebug))
            {
                host.Bridge.SetupAndStartListening(0.8, "en-US", new[] { "lights on" });
                // A second setup on the same bridge replaces the first command list; "lights on"
                // must never match after it.
                host.Bridge.SetupAndStartListening(0.8, "en-US", new[] { "blinds down" });
                microphone.Say("lights on");
                microphone.Say("blinds down");
                microphone.Say("blinds down");
                Assert.True(host.WaitFor("CommandMatched blinds down"));
                Assert.DoesNotContain("CommandMatched lights on", host.Calls());
            }
        }

        [Fact]
        public void ListeningFailsWithoutCommandsOrRecognizerOrMicrophone()
        {
            using (var host = new Host(enMessageType.enDebug))
            {
                host.Bridge.SetupAndStartListening(0.8, "en-US", new string[0]);
                // With no commands, setup gives up before listening: one fatal message, then
                // ListeningActive False.
                Assert.Equal(new[] { "enFatal No commands.", "ListeningActive False" }, host.Calls().Where(c => !c.StartsWith("enDebug")));
            }

            using (var host = new Host(enMessageType.enDebug))
            {
                host.Bridge.SetupAndStartListening(0.8, "fr-FR", new[] { "allumer" });
                // For a culture with no installed recognizer, the fatal message is the second
                // recorded call and ListeningActive False is the last.
                Assert.StartsWith("enFatal Failed to start listening", host.Calls()[1]);
                Assert.Equal("ListeningActive False", host.Calls().Last());
            }

            var microphone = new Microphone();
            using (var host = new Host(enMessageType.enDebug))
            {
                host.Bridge.SetupAndStartListening(0.8, "en-US", new[] { "lights on" });
                // Losing the microphone while listening is reported as a speech error, and
                // listening ends.
                microphone.Unplug();
                Assert.True(host.WaitFor("ListeningActive False"));
                Assert.Contains(host.Calls(), c => c.StartsWith("enFatal Error encountered with speech"));
            }
        }

        [Fact]
        public void LoggingLevelFiltersMessages()
        {
            // At enError level, enInfo lines are dropped and enFatal lines still pass, so messages
            // below the chosen level are filtered out.
            using (var host = new Host(enMessageType.enError))
            {
                host.Bridge.SetupAndStartListening(0.8, "fr-FR", new[] { "allumer" });
                Assert.DoesNotContain("enInfo Using command: allumer", host.Calls());
                Assert.Contains(host.Calls(), c => c.StartsWith("enFatal Failed to start listening"));
            }

            using (var host = new Host(enMessageType.enInfo))
            {
                host.Bridge.SetupAndStartListening(0.8, "fr-FR", new[] { "allumer" });
                Assert.Contains("enInfo Using command: allumer", host.Calls());
            }
        }

        [Fact]
        public void PollIntervalIsBetweenAMinuteAndAnHour()
        {
            // Each pair is {requested, expected} in milliseconds. 61000 and 3600000 are kept as
            // they are. 59999, just under a minute, and 3600001, just over an hour, both fall back
            // to 60000 rather than being clamped to the nearest bound.
            foreach (var interval in new[] { new[] { 59999, 60000 }, new[] { 61000, 61000 }, new[] { 3600000, 3600000 }, new[] { 3600001, 60000 } })
            {
                using (var host = new Host(enMessageType.enDebug))
                {
                    host.Bridge.DoConnectAndSignIn("user", "secret", "room@example.com", Exchange.Url, interval[0], enEwsTracing.enNone);
                    Assert.Contains("enDebug Setting " + interval[1] + " as polling interval.", host.Calls());
                    // The fetch still succeeds with each interval, so an out-of-range value does
                    // not stop sign-in.
                    Assert.True(host.WaitFor("CalendarResults 10"));
                }
            }
        }

        [Fact]
        public void AutodiscoverRedirectsOnlyToHttps()
        {
            // The callback is checked with no bridge behind it: only the scheme of the redirect
            // URL decides.
            var events = new EwsRoomEvents(null);
            Assert.True(events.RedirectionUrlValidationCallback("https://mail.example.com/autodiscover/autodiscover.xml"));
            Assert.False(events.RedirectionUrlValidationCallback("http://mail.example.com/autodiscover/autodiscover.xml"));
        }

        /// <summary>
        /// Signs in as "user" with a one-minute poll interval and debug logging, so all messages
        /// are recorded. Results arrive later, so callers must wait with WaitFor.
        /// </summary>
        private static Host Connect(string password, string room, string url, enEwsTracing tracing)
        {
            var host = new Host(enMessageType.enDebug);
            host.Bridge.DoConnectAndSignIn("user", password, room, url, 60000, tracing);
            return host;
        }
    }
}
