#pragma warning disable 1591
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;


using Microsoft.Exchange.WebServices.Data;
using Microsoft.Exchange.WebServices.Autodiscover;

// so many includes. sigh.
using std;
using System.Timers;

namespace ManagedAdapter
{
	public partial class ManagedBridgePrivate : IDisposable
	{
		/// <summary>
		/// Pointer supplied by the native host and never freed here. While null, every callback is
		/// skipped.
		/// </summary>
		private unsafe ManagedListener *m_Listener;
		private enMessageType m_LoggingLevel;
		private EwsRoomEvents m_CalEvents;

		// speech handling.
        private SpeechRecognitionHandler m_Speech;

        // timer to refresh re-connection frequently.
		private System.Timers.Timer m_Timer;
		private bool m_Exiting;

		// in case we want to manually adjust the interval for watching server events.
		private int m_Interval;

		// a list of things we can match to.
		private string[] m_commands;

		unsafe public ManagedBridgePrivate()
		{
			m_Listener = null;
			m_LoggingLevel = enMessageType.enDebug;
			m_Exiting = false;
			// 60000 ms is both the default and the lowest accepted interval.
			m_Interval = 60000;
			m_CalEvents = new EwsRoomEvents(this);
		}

		private void Cleanup()
		{
			UnInitialize();

			if (m_Speech != null)
			{
				m_Speech.Dispose();
			}
		}

		public void UnInitialize()
		{
			m_Exiting = true;

			stopTimer();

			// stop the polling also.
			if (m_CalEvents != null)
			{
				if (!m_CalEvents.stopping())
				{
					m_CalEvents.stopService();
				}
			}
		}

		// pointer to unmanaged MIDL "listener" interface instance.
		unsafe public void SetListener(ManagedListener *listener)
		{
			m_Listener = listener;
		}

		unsafe public ManagedListener *GetListener()
		{
			return m_Listener;
		}

		public void SetLoggingLevel(enMessageType level)
		{
			m_LoggingLevel = level;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool isIntervalAcceptable(int pollinterval)
		{
			bool bRet = false;

			// an interval must be between 60 seconds and 1 hour.
			if (pollinterval >= 60000 && pollinterval <= 3600000)
			{
				bRet = true;
			}

			return bRet;
		}

		// normally the string gets treated as a passed reference for mungeing, where here we need a plain old string.
		// hence the undecorated type.
		private string GetPropertyString(string data)
		{
			string ret = "";
			if (string.IsNullOrEmpty(data) == false)
			{
				ret = data;
			}
			return ret;
		}

		private string toDebugSecret(string str)
		{
			// Shows only whether a value was given: "*****" for any non-empty string, ""
			// otherwise.
			return (!string.IsNullOrEmpty(str)) ? "*****" : "";
		}

        public void DoConnectAndSignIn(string uname, string pw, string room, string url, int pollinterval, enEwsTracing tracingOn)
		{
			if (m_CalEvents == null)
			{
				Message("CalEvents not available for setup and starting.", enMessageType.enFatal);
				return;
			}
			
			const string debugDiv = ", ";
			Message("Connecting using: " +
				toDebugSecret(uname) + debugDiv +
				toDebugSecret(pw) + debugDiv +
				toDebugSecret(room) + debugDiv +
				toDebugSecret(url), enMessageType.enInfo);

			if (m_CalEvents.setupService(uname, pw, room, url, tracingOn))
			{
				Message("Signed in", enMessageType.enDebug);

				// start timer and call more immediately.
				if (isIntervalAcceptable(pollinterval))
				{
					m_Interval = pollinterval;
				}
				Message("Setting " + m_Interval + " as polling interval.", enMessageType.enDebug);

				// start polling
				m_Timer = new System.Timers.Timer(m_Interval);
				m_Timer.BeginInit();
				// One-shot: the result or error callbacks restart it after each run, so runs never
				// overlap.
				m_Timer.AutoReset = false;
				m_Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.DoHandleTimeout);
				m_Timer.Interval = m_Interval;
				m_Timer.EndInit();

				// start immediately before starting the timer. this is so the callback is off-thread from the original call.
				DoHandleTimeout(null, null);
			}
			else
			{
				Message("Failed to sign in", enMessageType.enError);
			}
		}

		public void DoStopAndDisconnect()
		{
			// Set before stopping, so a callback finishing later cannot restart the timer through
			// startTimer.
			m_Exiting = true;

			stopTimer();
			
			if (m_CalEvents == null)
			{
				Message("CalEvents not available for stopping.", enMessageType.enFatal);
			}
			else
			{
				m_CalEvents.stopService();

				if (m_Speech == null)
				{
					Message("Speech not available for stopping.", enMessageType.enFatal);
				}
				else
				{
					m_Speech.StopListening();
				}
			}
		}

		public void DoHandleTimeout(object state, ElapsedEventArgs e)
		{
			DateTime time = DateTime.Now;
			string strTime = string.Format("Begin ews search: @{0}.{1:000}", time.ToLongTimeString(), time.Millisecond);

			// m_Timer must already exist, which DoConnectAndSignIn ensures before its first call.
			m_Timer.Stop();

			Message(strTime, enMessageType.enInfo);
			m_CalEvents.startService();
		}

		public void SetupAndStartListening(double confidence, string strLocale, string[] commands)
		{
			m_commands = commands;

			// show me my custom commands!
			for (int i = 0; i < commands.Length; i++)
			{
				string val = commands[i];
				Message("Using command: " + val, enMessageType.enInfo);
			}

			// Create a new speech handler object.
			var speech = new SpeechRecognitionHandler(
				this,
				confidence,
				strLocale,
				m_commands);

			// The old handler is disposed only after the new one is built, so a failing
			// constructor leaves it in place.
			if (m_Speech != null)
			{
				m_Speech.Dispose();
			}
			m_Speech = speech;

            indicateListeningActive(speech.StartListening());
		}

		private void FinalCleanup()
		{
			UnInitialize();
		}
		#region IDisposable Members
		
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Only the disposing path also disposes m_Speech. The other path only stops polling.
			if (disposing)
			{
				Cleanup();
			}
			else
			{
				FinalCleanup();
			}
		}
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
