/*
 * Translates a Lync contact's presence and activity text into the program's own Availability
 * values and reports whether a Lync or Communicator process is running. It also defines two plain
 * holders, one for a call participant and one for a log line. convertToAvailability checks the
 * activity text before the presence value, so a phone or meeting activity takes precedence over
 * the presence. The process check catches its own exceptions and then reports false.
 */
using System;
using Microsoft.Lync.Model;
using System.Diagnostics;
using Microsoft.Lync.Model.Conversation;

namespace LyncWrapper
{
    public class LyncPresenceHelper
    {
        /// <summary>
        /// Activity strings are matched with ==, so the comparison is exact and case-sensitive.
        /// </summary>
        private const string _onphone_id = "on-the-phone";
        private const string _inmeeting_id = "in-a-meeting";
        private const string _automatic_away_id = "Away";

        public static string phoneId()
        {
            return _onphone_id;
        }

        public static string meetingId()
        {
            return _inmeeting_id;
        }

        /// <summary>
        /// For example, Busy with activity "on-the-phone" yields InCall, not Busy. Away with
        /// activity "Away" yields AutomaticAway, while Away with any other activity, including
        /// null, yields Away. Presence values with no case here yield None.
        /// </summary>
        public static Availability convertToAvailability(ContactAvailability cAvailability, string activity)
        {
            if (activity == _onphone_id)
                return Availability.InCall;

            if (activity == _inmeeting_id)
                return Availability.InMeeting;

            switch (cAvailability)
            { 
                case ContactAvailability.Busy:
                    return Availability.Busy;
                case ContactAvailability.Free:
                    return Availability.Free;
                case ContactAvailability.FreeIdle:
                    return Availability.FreeIdle;
                case ContactAvailability.Away:
                    if (activity == _automatic_away_id)
                        return Availability.AutomaticAway;
                    else
                        return Availability.Away;
                case ContactAvailability.BusyIdle:
                    return Availability.BusyIdle;
                case ContactAvailability.DoNotDisturb:
                    return Availability.DoNotDisturb;
                case ContactAvailability.Offline:
                    return Availability.Offline; 
                case ContactAvailability.TemporarilyAway:
                    return Availability.TemporarilyAway;
                case ContactAvailability.Invalid:
                    return Availability.Invalid;
                default:
                    return Availability.None;
            }
        }
    }
    
    public class LyncProcessHelper
    {
        private const string _lyncps = "lync";
        private const string _communicatorps = "communicator";

        /// <summary>
        /// Names are given without ".exe" because GetProcessesByName matches on the process name. A
        /// failed lookup is written to the console and returns false, which callers cannot tell
        /// apart from "not running".
        /// </summary>
        public static bool isProcessRunning()
        {
            bool result = false;
            try
            {
                result = Process.GetProcessesByName(_lyncps).Length > 0 || Process.GetProcessesByName(_communicatorps).Length > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to log line {0} {1}", DateTime.Now.ToString("hh:mm:ss.FFF"), "Failed to check processes ex: " + ex.Message);
            }
            return result;
        }
    }

    public class MParticipant
    {
        public MParticipant(string number, string firstName, string lastName, string displayName)
        {
            this.Number = number;
            this.FirstName = firstName;
            this.LastName = lastName;
            this.DisplayName = displayName;
        }

        public String Number { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }
        public String DisplayName { get; set; }
    }

    public class MLoggingEvent
    {
        public MLoggingEvent(MessageType level, string line) 
        {
            this.Level = level;
            this.Line = line;
        }

        public MessageType Level { get; set; }
        public String Line { get; set; }
    }
}
