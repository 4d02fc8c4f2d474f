#pragma warning disable 1591
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;

using Microsoft.Exchange.WebServices.Data;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace ManagedAdapter
{
	/// <summary>
	/// Runs one EWS calendar fetch per startService on a BackgroundWorker and reports results or
	/// errors through m_bp. It also serves as the service's trace listener.
	/// </summary>
	public class EwsRoomEvents : ITraceListener, IDisposable
	{
		private ManagedBridgePrivate m_bp = null;
		private ExchangeService m_service = null;
		private BackgroundWorker m_bgw = null;
		private string m_meetingRoomID = null;
		private string m_serviceUrl = null;
		private bool m_stopping = false;
		private bool m_auto = false;
		private bool m_tracingEnabled = false;
		private bool m_errorTracingEnabled = false;

		public EwsRoomEvents(ManagedBridgePrivate bp)
		{
			m_bp = bp;
			m_bgw = new BackgroundWorker();
			m_bgw.WorkerReportsProgress = true;
			m_bgw.WorkerSupportsCancellation = true;
			m_bgw.DoWork += Bgw_DoWork;
			m_bgw.ProgressChanged += Bgw_ProgressChanged;
			m_bgw.RunWorkerCompleted += Bgw_RunWorkerCompleted;
		}

		#region user interface
		[return: MarshalAs(UnmanagedType.U1)]
		public bool setupService(string uname, string pw, string meetingRoomID, string serviceUrl, enEwsTracing tracingOn)
		{
			bool bRet = false;

			try
			{
				// no GC handling needed for these classes, they all contain only managed elements.
				m_service = new ExchangeService(Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010);

				TraceFlags tf;
				enEwsTracing tracingFlags = tracingOn;
				if (tracingFlags != enEwsTracing.enNone)
				{
					try
					{
						if (tracingFlags == enEwsTracing.enErrorOnly)
						{
							m_errorTracingEnabled = true;
							tracingFlags = enEwsTracing.enXmlMessage;
							// continue to enable tracing xml messages because we're using both error (success) responses and xml messages in the 
							// tracing data. So we want to get xml messages but change output. Errors occur when there's a xml error on it,
							// so we can skip output if it's not an error message.
						}
						// Relies on the enEwsTracing values equalling the TraceFlags bit values.
						tf = (TraceFlags)tracingFlags;

						m_tracingEnabled = true;
						m_service.TraceListener = this;
						m_service.TraceFlags = tf;
						m_service.TraceEnabled = m_tracingEnabled;

						if (m_bp != null)
						{
							m_bp.Message("Enabled tracing[" + (int)tf + "].", enMessageType.enDebug);
						}
					}
					catch (Exception e)
					{
						if (m_bp != null)
						{
							m_bp.Message("Failed to setup tracing value: " + e.ToString(), enMessageType.enError);
						}
					}
				}

				// network credentials go here, too.
				m_service.Credentials = new WebCredentials(uname, pw);

				m_meetingRoomID = meetingRoomID;
				m_serviceUrl = serviceUrl;

				// m_service was just assigned by new, so this always holds when reached.
				if (m_service != null)
				{
					bRet = true;
				}
			}
			catch (Exception e)
			{
				if (m_bp != null)
				{
					m_bp.Message("Service setup failed: " + e.ToString(), enMessageType.enFatal);
				}
			}
			
			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool startService()
		{
			bool bRet = false;

			try
			{
				// Reset before each run so a previous run's error does not decide this one. If the
				// worker is still busy, RunWorkerAsync throws and false is returned.
				NativeModule.FsmErrorCode = enEwsError.enNoError;
				m_bgw.RunWorkerAsync();
				bRet = true;
			}
			catch (Exception e)
			{
				if (m_bp != null)
				{
					m_bp.Message("Failed to start procedure: " + e.ToString(), enMessageType.enError);
				}
			}

			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool stopService()
		{
			// True only means cancellation was requested. The worker sees it at its next
			// CancellationPending check.
			m_stopping = false;

			try
			{
				m_bgw.CancelAsync();
				m_stopping = true;
			}
			catch (Exception e)
			{
				if (m_bp != null)
				{
					m_bp.Message("Failed to stop procedure: " + e.ToString(), enMessageType.enError);
				}
			}

			return m_stopping;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool stopping()
		{
			return m_stopping;
		}

		public ExchangeService getService()
		{
			return m_service;
		}
		#endregion

		#region EWS API support
		[return: MarshalAs(UnmanagedType.U1)]
		public bool RedirectionUrlValidationCallback(string redirectionUrl)
		{
			bool bRet = false;

			// only use secure URLs for autodiscovery.
			if (new Uri(redirectionUrl).Scheme == "https")
			{
				bRet = true;
			}

			m_auto = bRet;
			return bRet;
		}

		#endregion

		#region ITraceListener Members

		public virtual void Trace(string typestr, string tracestr)
		{
			if (m_bp != null && m_tracingEnabled)
			{
				if (!string.IsNullOrEmpty(typestr) && !string.IsNullOrEmpty(tracestr))
				{
					// In error-only mode, responses carrying NoError are dropped. Every other
					// trace, including requests, is published.
					if (m_errorTracingEnabled && tracestr.Contains("<m:ResponseCode>NoError</m:ResponseCode>"))
					{
						// let's not publish this data
					}
					else
					{
						m_bp.Message("Tracing [" + typestr + "]: " + tracestr, enMessageType.enInfo);
					}
				}
				else
				{
					m_bp.Message("Tracing received null or empty data.", enMessageType.enError);
				}
			}
		}
		#endregion

		#region EWS Service RW
		// if we were doing a lot more work, we'd want to make this thread suspendable
		// with a worker queue. But we're not. it's bad to run processes in threads
		// unsupervised. So this function will always be used as a background
		// thread. UI should never attempt to start it or anything else in it.
		protected void doConnectSetup()
		{
			// handle a service connection attempt.
			bool bConnectSetupOk = false;

			if (m_service != null)
			{
				// docs say don't do this arbitrarily. It's a DNS thing.
				if (string.IsNullOrEmpty(m_serviceUrl))
				{
					try
					{
						m_service.AutodiscoverUrl(m_meetingRoomID, RedirectionUrlValidationCallback);

						bConnectSetupOk = true;
					}
					catch (Exception e)
					{
						if (m_bp != null)
						{
							m_bp.Message("Auto-discovery failed: " + e.ToString(), enMessageType.enFatal);
						}
					}
				}
				else
				{
					// try static if it is specified.
					try
					{
						m_service.Url = new Uri(m_serviceUrl);
						bConnectSetupOk = true;

						if (m_auto)
						{
							if (m_service.Url != null)
							{
								m_serviceUrl = m_service.Url.ToString();
							}
							else
							{
								m_auto = false;
							}
						}
					}
					catch (Exception e)
					{
						if (m_bp != null)
						{
							m_bp.Message("Service discovery failed: " + e.ToString(), enMessageType.enFatal);
						}
					}
				}
			}
			else
			{
				if (m_bp != null)
				{
					m_bp.Message("Could not start auto-discovery.", enMessageType.enError);
				}
			}

			if (bConnectSetupOk)
			{
				if (m_auto)
				{
					if (m_service.Url != null)
					{
						// Storing the discovered URL means later runs take the static branch
						// instead of repeating autodiscovery.
						m_serviceUrl = m_service.Url.ToString();
						if (m_bp != null)
						{
							m_bp.Message("Auto discovery was able to get a URL to use.", enMessageType.enDebug);
						}
					}
					else
					{
						if (m_bp != null)
						{
							m_bp.Message("Auto discovery failed to get a URL to use continuously.", enMessageType.enError);
						}
					}

					// reset whether or not it's automatic.
					m_auto = false;
				}

				// FsmErrorCode is how MyProcedure and the completion handler learn the outcome.
				NativeModule.FsmErrorCode = enEwsError.enNoError;
			}
			else
			{
				NativeModule.FsmErrorCode = enEwsError.enServiceSetupFailed;
			}
		}

		/// <summary>
		/// Returns null and sets enCalendarSetupFailed if binding fails. An exception from
		/// FindAppointments instead ends the worker, and reading e.Result in the completion handler
		/// then throws and is reported as enProcedureSetupFailed.
		/// </summary>
		protected FindItemsResults<Appointment> getEvent()
		{
			// get room availability calendar
			if (m_service != null)
			{
				CalendarFolder calendar = null;
				CalendarView cView = null;

				try
				{
					DateTime startTime = DateTime.UtcNow;

					// cut off at midnight
					DateTime now = DateTime.Now;
					// Window ends at 23:59:59.999 today in local time, converted to UTC. For
					// example, at 14:00 local it covers about ten hours, with at most 10
					// appointments.
					DateTime endTime =
						new DateTime(now.Year, now.Month, now.Day,
							23, 59, 59, 999).ToUniversalTime();

					// limit results to 10.
					cView = new CalendarView(startTime, endTime, 10);

					FolderId folderId = new FolderId(WellKnownFolderName.Calendar, m_meetingRoomID);

					// put our calendar together
					calendar = CalendarFolder.Bind(m_service, folderId);
				}
				catch (Exception e)
				{
					if (m_bp != null)
					{
						m_bp.Message("Connecting calendar failed: " + e.ToString(), enMessageType.enFatal);
					}
					NativeModule.FsmErrorCode = enEwsError.enCalendarSetupFailed;
					return null;
				}

				// return results, parsing is done on the other worker callback below.
				return calendar.FindAppointments(cView);
			}
			else
			{
				if (m_bp != null)
				{
					m_bp.Message("Could not start getting events.", enMessageType.enError);
				}
			}

			return null;
		}

		#region EWS Service Background Worker Process
		// Start to conduct a (service EWS) connection setup to the configured server, exchange account, etc.
		private void Bgw_DoWork(object sender, DoWorkEventArgs e)
		{
			// Get the BackgroundWorker that raised this event.
			BackgroundWorker worker = sender as BackgroundWorker;

			// Assign the result of the computation
			// to the Result property of the DoWorkEventArgs
			// object. This is will be available to the
			// RunWorkerCompleted eventhandler.
			if (worker.CancellationPending == true)
			{
				e.Cancel = true;
			}
			else
			{
				// Perform a time consuming operation and report progress.
				e.Result = MyProcedure(worker, e);
			}
		}

		// Run the "thread process" and get calendars.
		private FindItemsResults<Appointment> MyProcedure(BackgroundWorker worker, DoWorkEventArgs e)
		{
			if (worker.CancellationPending == true)
			{
				e.Cancel = true;
			}

			// set up and get our events
			FindItemsResults<Appointment> findResults = null;
			if (!e.Cancel)
			{
				doConnectSetup();

				// solidify the connection to EWS or Exchange server before continuing.
				if (NativeModule.FsmErrorCode == enEwsError.enNoError && !worker.CancellationPending)
				{
					// download and sort calendar
					worker.ReportProgress(50);
					findResults = getEvent();

					// A calendar failure is marked cancelled, but the completion handler checks
					// FsmErrorCode first, so the error is still reported.
					if (NativeModule.FsmErrorCode != enEwsError.enNoError)
					{
						e.Cancel = true;
					}
				}
				else
				{
					e.Cancel = true;
				}
			}

			// complete
			worker.ReportProgress(100);

			return findResults;
		}

		private void Bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			int nValue = e.ProgressPercentage;
		}

		// When the connection attempt completes, tell result to UI or handle error states.
		private void Bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (m_bp != null)
			{
				try
				{
					// The error code is checked before cancellation for that reason. Only the two
					// setup errors are passed on.
					if (NativeModule.FsmErrorCode != enEwsError.enNoError)
					{
						if (NativeModule.FsmErrorCode == enEwsError.enCalendarSetupFailed
							|| NativeModule.FsmErrorCode == enEwsError.enServiceSetupFailed)
						{
							m_bp.HandleEwsError(NativeModule.FsmErrorCode);
						}
					}
					else if ((e.Cancelled == true) || (((BackgroundWorker)sender).CancellationPending == true))
					{
						// No bridge callback here, so polling is not restarted after a cancel.
						m_bp.Message("Procedure cancelled.", enMessageType.enDebug);
					}
					else
					{
						if (e.Result != null)
						{
							FindItemsResults<Appointment> findResults = (FindItemsResults<Appointment>)e.Result;
							m_bp.CalendarResults(findResults);
						}
						else
						{
							// A null result with no error and no cancel is treated as a failure by
							// the catch below.
							throw new NullReferenceException("Calendar data result object is null.");
						}
					}
				}
				catch (Exception e2)
				{
					m_bp.Message("Failed to get appointment items: " + e2.ToString(), enMessageType.enFatal);

					// Or this is something, might as well be network or connection problem:
					NativeModule.FsmErrorCode = enEwsError.enProcedureSetupFailed;
					// HandleEwsError restarts the poll timer, so the next attempt is still
					// scheduled.
					m_bp.HandleEwsError(enEwsError.enProcedureSetupFailed);
				}
			}
		}
		#endregion
		#endregion

		#region IDisposable Members

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
		}
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
