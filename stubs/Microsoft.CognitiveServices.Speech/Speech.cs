// Stand-in for the Azure Speech SDK (namespace Microsoft.CognitiveServices.Speech), a client of a cloud service that
// can't be had here. Written from the project's callers only (src/Transcribe.cs): the members it calls, with their
// shapes. A plain stand-in: recognition reports, through the Canceled event as a connection error, that the service
// could not be reached, so the caller runs to its own error path. It returns no recognized text.
using System;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    /// <summary>
    /// Subscription, region and recognition options for a recognizer.
    /// </summary>
    public class SpeechConfig
    {
        private SpeechConfig(string region)
        {
            Region = region;
        }

        /// <summary>
        /// Builds the config only; the service is not contacted.
        /// </summary>
        public static SpeechConfig FromSubscription(string subscriptionKey, string region)
        {
            return new SpeechConfig(region);
        }

        internal string Region { get; }

        /// <summary>Custom speech endpoint ID; blank is the default endpoint.</summary>
        public string EndpointId { get; set; }

        /// <summary>Recognition language; blank is the default language.</summary>
        public string SpeechRecognitionLanguage { get; set; }
    }

    /// <summary>
    /// Continuous recognition of one audio input. The service can't be reached from this stand-in, so a started
    /// recognition raises SessionStarted, then Canceled with CancellationReason.Error, then SessionStopped.
    /// </summary>
    public class SpeechRecognizer : IDisposable
    {
        private readonly SpeechConfig speechConfig;

        public SpeechRecognizer(SpeechConfig speechConfig, AudioConfig audioConfig)
        {
            this.speechConfig = speechConfig;
        }

#pragma warning disable CS0067 // never raised: the stand-in recognizes nothing
        public event EventHandler<SpeechRecognitionEventArgs> Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs> Recognized;
#pragma warning restore CS0067
        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;
        public event EventHandler<SessionEventArgs> SessionStarted;
        public event EventHandler<SessionEventArgs> SessionStopped;

        /// <summary>
        /// Starts recognition. The events are raised on a pool thread; the returned task completes after them.
        /// </summary>
        public Task StartContinuousRecognitionAsync()
        {
            return Task.Run(() =>
            {
                SessionStarted?.Invoke(this, new SessionEventArgs());
                Canceled?.Invoke(this, new SpeechRecognitionCanceledEventArgs(
                    CancellationReason.Error,
                    CancellationErrorCode.ConnectionFailure,
                    string.Format("Connection failed: the Azure speech service (region '{0}') could not be reached; this build has a stand-in for the Speech SDK.", speechConfig.Region)));
                SessionStopped?.Invoke(this, new SessionEventArgs());
            });
        }

        /// <summary>
        /// Stops recognition; the stand-in's session has already stopped.
        /// </summary>
        public Task StopContinuousRecognitionAsync()
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Phrase hints given to a recognizer.
    /// </summary>
    public class PhraseListGrammar
    {
        private PhraseListGrammar()
        {
        }

        public static PhraseListGrammar FromRecognizer(SpeechRecognizer recognizer)
        {
            return new PhraseListGrammar();
        }

        /// <summary>
        /// Adds a hint; the stand-in has no service to give it to.
        /// </summary>
        public void AddPhrase(string text)
        {
        }
    }

    /// <summary>Recognizing and Recognized event data.</summary>
    public class SpeechRecognitionEventArgs : EventArgs
    {
        public SpeechRecognitionResult Result { get; }
    }

    /// <summary>One recognition result.</summary>
    public class SpeechRecognitionResult
    {
        public ResultReason Reason { get; }
        public string Text { get; }
    }

    /// <summary>Canceled event data.</summary>
    public class SpeechRecognitionCanceledEventArgs : EventArgs
    {
        internal SpeechRecognitionCanceledEventArgs(CancellationReason reason, CancellationErrorCode errorCode, string errorDetails)
        {
            Reason = reason;
            ErrorCode = errorCode;
            ErrorDetails = errorDetails;
        }

        public CancellationReason Reason { get; }
        public CancellationErrorCode ErrorCode { get; }
        public string ErrorDetails { get; }
    }

    /// <summary>SessionStarted and SessionStopped event data.</summary>
    public class SessionEventArgs : EventArgs
    {
    }

    public enum ResultReason
    {
        NoMatch,
        RecognizedSpeech
    }

    public enum CancellationReason
    {
        Error
    }

    public enum CancellationErrorCode
    {
        ConnectionFailure
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    /// <summary>
    /// The audio a recognizer reads: a WAV file.
    /// </summary>
    public class AudioConfig : IDisposable
    {
        private AudioConfig()
        {
        }

        public static AudioConfig FromWavFileInput(string fileName)
        {
            return new AudioConfig();
        }

        public void Dispose()
        {
        }
    }
}
