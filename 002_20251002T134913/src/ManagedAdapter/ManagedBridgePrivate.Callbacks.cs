/*
 * Forwards bridge events to the native host: each call turns the matching function pointer in
 * m_Listener into a delegate at call time and invokes it, and drops the event when no listener is
 * set. HandleEwsError and CalendarResults also restart m_Timer once they have reported, so polling
 * continues after both failure and success. stopTimer stops m_Timer only when it exists.
 */
#pragma warning disable 1591
using System;
using System.Runtime.InteropServices;

using Microsoft.Exchange.WebServices.Data;

namespace ManagedAdapter
{
	// calls into the native host's listener; with no listener set nothing is delivered.
	public partial class ManagedBridgePrivate
	{
		// delivered when at or above the logging level set.
		internal unsafe void Message(string line, enMessageType type)
		{
			if (m_Listener != null && type >= m_LoggingLevel)
			{
				Marshal.GetDelegateForFunctionPointer<ManagedListener.MessageCallback>(m_Listener->Message)(line, type);
			}
		}

		internal unsafe void HandleEwsError(enEwsError error)
		{
			if (m_Listener != null)
			{
				Marshal.GetDelegateForFunctionPointer<ManagedListener.HandleEwsErrorCallback>(m_Listener->HandleEwsError)(error);
			}

			// The timer is restarted even when no listener is set, so an error never ends polling.
			startTimer();
		}

		// the count, then each appointment in order.
		internal unsafe void CalendarResults(FindItemsResults<Appointment> results)
		{
			if (m_Listener != null)
			{
				Marshal.GetDelegateForFunctionPointer<ManagedListener.CalendarResultsCallback>(m_Listener->CalendarResults)(results.Items.Count);

				var calendarEvent = Marshal.GetDelegateForFunctionPointer<ManagedListener.CalendarEventCallback>(m_Listener->CalendarEvent);
				foreach (Appointment item in results.Items)
				{
					// Start and End are converted to UTC before they become Unix seconds. For
					// example, 10:00 local time at UTC+2 is sent as the seconds for 08:00 UTC.
					calendarEvent(item.Subject,
						new DateTimeOffset(item.Start.ToUniversalTime()).ToUnixTimeSeconds(),
						new DateTimeOffset(item.End.ToUniversalTime()).ToUnixTimeSeconds());
				}
			}

			startTimer();
		}

		internal unsafe void indicateCommandMatched(string command)
		{
			if (m_Listener != null)
			{
				Marshal.GetDelegateForFunctionPointer<ManagedListener.CommandMatchedCallback>(m_Listener->CommandMatched)(command);
			}
		}

		internal unsafe void indicateListeningActive(bool active)
		{
			if (m_Listener != null)
			{
				Marshal.GetDelegateForFunctionPointer<ManagedListener.ListeningActiveCallback>(m_Listener->ListeningActive)(active);
			}
		}

		// poll again after the interval, unless exiting.
		private void startTimer()
		{
			if (!m_Exiting)
			{
				m_Timer.Start();
			}
		}

		private void stopTimer()
		{
			if (m_Timer != null)
			{
				m_Timer.Stop();
			}
		}
	}
}
