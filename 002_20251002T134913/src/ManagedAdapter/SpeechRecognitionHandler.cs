#pragma warning disable 1591

using System;
using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Recognition;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ManagedAdapter
{
    /// <summary>
    /// Reports commands heard at or above the confidence to the bridge; with a null m_bp nothing is
    /// reported.
    /// </summary>
    public class SpeechRecognitionHandler : IDisposable
	{
		private ManagedBridgePrivate m_bp = null;
		
		private SpeechRecognitionEngine m_speechEngine;
		private string m_locale;
		private double m_confidence;
		private string[] m_commands;
		

        public SpeechRecognitionHandler(ManagedBridgePrivate bp, double confidence, string strLocale, string[] commands)
		{
			m_bp = bp;
			m_locale = strLocale;
			m_confidence = confidence;
			m_commands = commands;
		}

		private void Cleanup()
		{
			if (m_speechEngine != null)
			{
				m_speechEngine.Dispose();
				m_speechEngine = null;
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool StartListening()
		{
			bool bRet = false;

			try
			{
				ReadOnlyCollection<RecognizerInfo> ri = SpeechRecognitionEngine.InstalledRecognizers();
				
				// Disposes an earlier engine, so calling StartListening again doesn't leave two
				// engines listening.
				Cleanup();

				// Initialize a new instance of the SpeechRecognitionEngine object.
				m_speechEngine = new SpeechRecognitionEngine(new CultureInfo(m_locale));
				
				// Configure input to the speech recognizer.
				m_speechEngine.SetInputToDefaultAudioDevice();
				
				// Setup event handler for recognized speech event.
                m_speechEngine.SpeechRecognized += HandleSpeechRecognized;
                
				// async completion
                m_speechEngine.RecognizeCompleted += SpeechRecognizeCompleted;

				// set up grammar thing
				Choices commandsChoices = new Choices();
				// Without commands there is no grammar: the engine is created but never started,
				// and false is returned.
				if (m_commands != null && m_commands.Length > 0)
				{
					for (int i = 0; i < m_commands.Length; i++)
					{
						// converting strings to "words" for other languages requires a strings array, even if it's just one member.
						string[] commandAddition = new string[] {
							m_commands[i],
						};
						commandsChoices.Add(commandAddition);
					}

					// put all the choices together
					GrammarBuilder gb = new GrammarBuilder();
					gb.Append(commandsChoices);

					// activate the grammar for the listener to start looking for!
					Grammar lGrammar = new Grammar(gb);

					// load the grammar async, because. Seatbelt.
					m_speechEngine.LoadGrammarAsync(lGrammar);

					// start listening, async.
					m_speechEngine.RecognizeAsync(RecognizeMode.Multiple);

					if (m_bp != null)
					{
						m_bp.Message("Speech is listening.", enMessageType.enDebug);
					}

					bRet = true;
				}
				else
				{
					if (m_bp != null)
					{
						m_bp.Message("No commands.", enMessageType.enFatal);
					}
				}
			}
			catch (Exception e)
			{
				// Any failure becomes a fatal message and a false result; nothing is thrown to the
				// caller.
				if (m_bp != null)
				{
					m_bp.Message("Failed to start listening: " + e.ToString(), enMessageType.enFatal);
				}
			}

			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool StopListening()
		{
			bool bStop = false;

			if (m_speechEngine != null)
			{
				try
				{
					// SpeechRecognizeCompleted reports only errors, so a cancel sends no message
					// and no listening-ended signal.
					m_speechEngine.RecognizeAsyncCancel();
					bStop = true;
				}
				catch (Exception e)
				{
					if (m_bp != null)
					{
						m_bp.Message("Failed to stop listening: " + e.ToString(), enMessageType.enInfo);
					}
				}
			}

			return bStop;
		}

		/// <summary>
		/// Handle the SpeechRecognized event.
		/// </summary>
		/// <param name="sender">object sending the event.</param>
		/// <param name="e">event arguments.</param>
		public void HandleSpeechRecognized(object sender, SpeechRecognizedEventArgs e)
        {
            // Results under m_confidence are dropped without any report.
            if (e.Result.Confidence >= m_confidence)
            {
                if (m_bp != null)
                {
					m_bp.indicateCommandMatched(e.Result.Text);
                }
            }
        }

		/// <summary>
		/// Handle the completion event from the speech engine.
		/// </summary>
		/// <param name="sender">object sending the event</param>
		/// <param name="e">arguments for the event</param>
		public void SpeechRecognizeCompleted(object sender, RecognizeCompletedEventArgs e)
		{
			// Only a failed completion tells the bridge that listening ended; a normal or
			// cancelled end tells nothing.
			if (e.Error != null)
			{
				if (m_bp != null)
				{
					m_bp.Message("Error encountered with speech: " + e.Error.ToString(), enMessageType.enFatal);
					m_bp.indicateListeningActive(false);
				}
			}
		}

		#region IDisposable Members

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Only a disposing call releases the engine; disposing false does nothing.
			if (disposing)
			{
				Cleanup();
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
