// Stand-in for the Microsoft Speech Platform (Microsoft.Speech): the engine and microphone can't be had, so its
// default audio device is standard input, one spoken phrase a line, matched against the loaded grammar's choices.
// Only the members that ManagedAdapter uses.
namespace Microsoft.Speech.AudioFormat
{
    /// <summary>
    /// No audio formats are chosen here: the type only gives the namespace its place.
    /// </summary>
    public class SpeechAudioFormatInfo
    {
    }
}

namespace Microsoft.Speech.Recognition
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public enum RecognizeMode
    {
        Multiple
    }

    public class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture)
        {
            this.Culture = culture;
        }

        public CultureInfo Culture { get; private set; }
    }

    public class Choices
    {
        internal readonly List<string> Phrases = new List<string>();

        public void Add(params string[] phrases)
        {
            this.Phrases.AddRange(phrases);
        }
    }

    public class GrammarBuilder
    {
        internal readonly List<string> Phrases = new List<string>();

        public void Append(Choices alternateChoices)
        {
            this.Phrases.AddRange(alternateChoices.Phrases);
        }
    }

    public class Grammar
    {
        internal readonly List<string> Phrases;

        public Grammar(GrammarBuilder builder)
        {
            this.Phrases = new List<string>(builder.Phrases);
        }
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string text, float confidence)
        {
            this.Text = text;
            this.Confidence = confidence;
        }

        public string Text { get; private set; }
        public float Confidence { get; private set; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result)
        {
            this.Result = result;
        }

        public RecognitionResult Result { get; private set; }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null)
        {
        }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        private readonly List<string> _phrases = new List<string>();
        private TextReader _input;
        private int _running;

        public SpeechRecognitionEngine(CultureInfo culture)
        {
            if (!InstalledRecognizers().Any(r => r.Culture.Equals(culture)))
            {
                throw new ArgumentException("No recognizer is installed for the culture " + culture.Name + ".");
            }
        }

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            // This stub always reports a single en-US recognizer, whatever is installed, so the
            // constructor throws ArgumentException for any other culture.
            return new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo(new CultureInfo("en-US")) });
        }

        public void SetInputToDefaultAudioDevice()
        {
            this._input = Console.In;
        }

        public void LoadGrammarAsync(Grammar grammar)
        {
            // This stub adds the phrases at once, on the calling thread, while the real engine
            // loads a grammar in the background.
            lock (this._phrases)
            {
                this._phrases.AddRange(grammar.Phrases);
            }
        }

        /// <summary>
        /// Listens on a background thread until cancelled or the input ends.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            // This stub ignores the mode and keeps reading line after line until it is stopped or
            // the input ends.
            this._running = 1;
            new Thread(this.Recognize) { IsBackground = true }.Start();
        }

        public void RecognizeAsyncCancel()
        {
            this.Complete(null, true);
        }

        /// <summary>
        /// Stops listening: no phrase is recognized from then on, and no completion is told.
        /// </summary>
        public void Dispose()
        {
            Volatile.Write(ref this._running, 0);
        }

        private void Recognize()
        {
            try
            {
                string heard;
                while (Volatile.Read(ref this._running) == 1 && (heard = this._input.ReadLine()) != null)
                {
                    RecognitionResult best;
                    lock (this._phrases)
                    {
                        // Unlike the real engine, which rejects weak matches, this stub answers
                        // every line with its closest phrase, however low the score. For example,
                        // "lights of" against "lights off" has edit distance 1 over a longest
                        // length of 10, which gives a confidence of 0.9.
                        best = this._phrases.Select(p => new RecognitionResult(p, Similarity(heard, p))).OrderByDescending(r => r.Confidence).FirstOrDefault();
                    }

                    var handler = this.SpeechRecognized;
                    if (best != null && handler != null && Volatile.Read(ref this._running) == 1)
                    {
                        handler(this, new SpeechRecognizedEventArgs(best));
                    }
                }

                this.Complete(null, false);
            }
            catch (Exception e)
            {
                this.Complete(e, false);
            }
        }

        private void Complete(Exception error, bool cancelled)
        {
            var handler = this.RecognizeCompleted;
            if (Interlocked.Exchange(ref this._running, 0) == 1 && handler != null)
            {
                handler(this, new RecognizeCompletedEventArgs(error, cancelled));
            }
        }

        /// <summary>
        /// 1 for the same words, down to 0, by the edit distance between them.
        /// </summary>
        private static float Similarity(string heard, string phrase)
        {
            string a = heard.Trim().ToLowerInvariant();
            string b = phrase.Trim().ToLowerInvariant();
            var distance = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++)
            {
                for (int j = 0; j <= b.Length; j++)
                {
                    distance[i, j] = i == 0 || j == 0 ? i + j : Math.Min(
                        Math.Min(distance[i - 1, j] + 1, distance[i, j - 1] + 1),
                        distance[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                }
            }

            return 1f - ((float)distance[a.Length, b.Length] / Math.Max(1, Math.Max(a.Length, b.Length)));
        }
    }
}
