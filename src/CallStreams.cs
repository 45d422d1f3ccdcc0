/*
 * Keeps one streaming worker and one upload worker for each configured setting ID, each run on its
 * own BackgroundWorker. Start adds entries for new setting IDs and launches every idle, enabled
 * one. Stop asks busy workers to cancel. If Start is called while a worker is still draining a
 * cancel, the entry is flagged as Starting, and the shared completion handler calls Start again
 * once that worker finishes. New recordings are handed to every entry through AddCall and
 * AddUploadCall. Delete calls stop all workers and drop the removed IDs, so a later Start
 * relaunches only what remains in settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Trunking_Recorder.Database;

namespace Trunking_Recorder
{
    public static class CallStreams
    {
        public static AppWindow GuiAppWindow; 
        /// <summary>
        /// Wraps the public field above. It must be set before any worker finishes, because
        /// Thread_RunWorkerCompleted writes the streaming and uploading flags through it.
        /// </summary>
        public static AppWindow AppWindow
        {
            get { return GuiAppWindow; }
            set { GuiAppWindow = value; }
        }

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Keyed by stream setting ID. Start adds entries and DeleteCallStreams removes them. An
        /// entry stays here even when its setting is disabled; it just gets no worker.
        /// </summary>
        public static Dictionary<int, Streaming> Streams = new Dictionary<int,Streaming>();
        /// <summary>
        /// Keyed by upload setting ID, with the same lifecycle as Streams but driven by
        /// DeleteCallUploads.
        /// </summary>
        public static Dictionary<int, CallUpload> CallUploads = new Dictionary<int, CallUpload>();

        /// <summary>
        /// Asks every stream and every upload to empty its own queue. No worker is stopped or
        /// restarted here.
        /// </summary>
        public static void Clear()
        {
            //Clear out any old or stuck calls
            log.Info("Clearing Call stream and upload queues");
            foreach(Streaming CallStream in Streams.Values)
            {
				CallStream.Clear();
            }
            foreach (CallUpload CallUpload in CallUploads.Values)
            {
                CallUpload.Clear();
            }
        }
		/// <summary>
		/// Matches on each entry's StreamID rather than the dictionary key, and touches streams
		/// only; upload queues are left as they are.
		/// </summary>
		public static void Clear( int StreamID )
		{
			//Clear out any old or stuck calls for a given stream
			log.Info("Clearing Call stream queues");
			foreach( Streaming CallStream in Streams.Values )
			{
				if( CallStream.StreamID == StreamID ) CallStream.Clear();
			}
		}


		/// <summary>
		/// Each call is handed to every stream; Streaming.AddCall keeps it only when that stream is enabled and its filters take it.
		/// </summary>
		public static void AddCall( RecordingDatabase NewCall )
        {
            foreach (Streaming CallStream in Streams.Values)
            {
                CallStream.AddCall(NewCall);
            }
        }
        /// <summary>
        /// Every upload entry receives the call, whatever its state; any filtering is up to
        /// CallUpload.AddCall.
        /// </summary>
        public static void AddUploadCall(RecordingDatabase NewCall)
        {
            foreach (CallUpload CallUpload in CallUploads.Values)
            {
                CallUpload.AddCall(NewCall);
            }
        }
        /// <summary>
        /// Stop cancels every busy worker, not just the deleted ones. Workers that are kept stay
        /// cancelled until Start is called again, and they restart only after their cancel has
        /// finished.
        /// </summary>
        public static bool DeleteCallStreams(List<Settings.CallStreamSetting> CallStreams) 
        {
            Manager.DeleteCallStreams(CallStreams);

            Stop();

            foreach (Settings.CallStreamSetting CallStream in CallStreams)
            {
                // The key check means an ID with no entry is skipped instead of failing the
                // removal.
                if (Streams.ContainsKey(CallStream.ID)) { Streams.Remove(CallStream.ID); }
            }
            //A new one will get loaded with the right parameters when Start() is called
            return true;
        }
        public static bool DeleteCallUploads(List<Settings.CallUploadSetting> CallUploads)
        {
            Manager.DeleteCallUploads(CallUploads);

            // Upload cancels also fire each upload's tokenSource, so any work watching that token
            // is told to end as well.
            Stop();


            foreach (Settings.CallUploadSetting CallUpload in CallUploads)
            {
                if (CallStreams.CallUploads.ContainsKey(CallUpload.ID)) { CallStreams.CallUploads.Remove(CallUpload.ID); }
            }
            //A new one will get loaded with the right parameters when Start() is called
            return true;
        }
		/// <summary>
		/// Safe to call repeatedly: busy workers are not replaced, and missing dictionary entries
		/// are created first, so every current setting ID has an entry before the launch loops run.
		/// </summary>
		public static void Start()
		{
            //Create any that don't currently exist for new stream ID's
            foreach (Settings.CallStreamSetting CallStreamSetting in Settings.SelectCallStreams())
            {
                if (!Streams.ContainsKey(CallStreamSetting.ID))
                {
                    Streams.Add(CallStreamSetting.ID, new Streaming(CallStreamSetting.ID));
                }
            }
            foreach (Settings.CallUploadSetting CallUploadSetting in Settings.SelectCallUploads())
            {
                if (!CallUploads.ContainsKey(CallUploadSetting.ID))
                {
                    CallUploads.Add(CallUploadSetting.ID, new CallUpload(CallUploadSetting.ID));
                }
            }

            //Starts the stream that actually does the work
            foreach (KeyValuePair<int, Streaming> CallStream in Streams)
			{
                // A worker is only replaced when idle. Replacing it gives a fresh
                // BackgroundWorker, so handlers from an earlier run are not attached again to the
                // same object.
                if (!CallStream.Value.StreamBW.IsBusy)
                {
                    if (Settings.StreamSettings(CallStream.Value.StreamID) != null)
                    {
                        if (Settings.StreamSettings(CallStream.Value.StreamID).Enabled == true)
                        {
                            // On older Windows versions no worker is created, so the entry stays
                            // idle even when it is enabled.
                            if (Settings.IsWinVistaOrHigher())
                            {
                                CallStream.Value.StreamBW = new BackgroundWorker();
                                CallStream.Value.StreamBW.WorkerReportsProgress = false;
                                CallStream.Value.StreamBW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Thread_RunWorkerCompleted);
                                // Each delegate captures its own loop pair, so the thread name and
                                // the Start call refer to the entry that created this worker.
                                CallStream.Value.StreamBW.DoWork += new DoWorkEventHandler(
                                    delegate (object o, DoWorkEventArgs args)
                                        {
                                            // Pooled threads can be reused, so the name is set
                                            // only if the thread has none yet; otherwise it keeps
                                            // whatever name it already had.
                                            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = $"Streaming{CallStream.Value.StreamID}Thread";
                                            try
                                            {
                                                CallStream.Value.Start(o, args);
                                            }
                                            catch (System.Exception ex)
                                            {
                                                // A failure to start is logged and shown to the user
                                                // in a message box. It does not reach e.Error, so
                                                // the completion handler sees an ordinary finish.
                                                log.Error($"Error starting call audio stream ({CallStream.Value.StreamID}): {ex.Message}");
                                                var result = System.Windows.MessageBox.Show($"Unable to start call streaming for Stream{CallStream.Value.StreamID}.\n\nError: {ex.Message}", "Error starting call streaming", MessageBoxButton.OK, MessageBoxImage.Error);
                                            }
                                        }
                                );
                                CallStream.Value.StreamBW.RunWorkerAsync();
                            }
                        }
                    }
                }
                else
                {
                    // Example: Stop is followed at once by Start. The old worker is still busy
                    // with CancellationPending, so Starting is set. When that worker completes,
                    // the handler calls Start, IsBusy is now false, and a new worker is launched.
                    if (CallStream.Value.StreamBW.CancellationPending) { CallStream.Value.Starting = true; }
                    else log.Error($"Call stream ({CallStream.Value.StreamID}) already started");
                }
            }

            foreach (KeyValuePair<int, CallUpload> CallUpload in CallUploads)
            {
                if (!CallUpload.Value.CallUploadBW.IsBusy)
                {
                    if (Settings.CallUploadSettings(CallUpload.Value.CallUploadID) != null)
                    {
                        if (Settings.CallUploadSettings(CallUpload.Value.CallUploadID).Enabled == true)
                        {
                            // As with streams, uploads get no worker on versions below Vista.
                            if (Settings.IsWinVistaOrHigher())
                            {
                                CallUpload.Value.CallUploadBW = new BackgroundWorker();
                                CallUpload.Value.CallUploadBW.WorkerReportsProgress = false;
                                CallUpload.Value.CallUploadBW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Thread_RunWorkerCompleted);
                                CallUpload.Value.CallUploadBW.DoWork += new DoWorkEventHandler(
                                    delegate (object o, DoWorkEventArgs args)
                                        {
                                            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = $"CallUpload{CallUpload.Value.CallUploadID}Thread";
                                            try
                                            {
                                                CallUpload.Value.Start(o, args);
                                            }
                                            catch (System.Exception ex)
                                            {
                                                log.Error($"Error starting call audio upload ({CallUpload.Value.CallUploadID}): {ex.Message}");
                                                var result = System.Windows.MessageBox.Show($"Unable to start call audio uploading for Call Upload{CallUpload.Value.CallUploadID}.\n\nError: {ex.Message}", "Error starting call audio uploading", MessageBoxButton.OK, MessageBoxImage.Error);
                                            }
                                        }
                                );
                                CallUpload.Value.CallUploadBW.RunWorkerAsync();
                            }
                        }
                    }
                }
                else
                {
                    // Gives uploads the same deferred restart as streams, through the Starting
                    // flag and the shared completion handler.
                    if (CallUpload.Value.CallUploadBW.CancellationPending) { CallUpload.Value.Starting = true; }
                    else log.Error($"Call CallUpload ({CallUpload.Value.CallUploadID}) already started");
                }
            }

        }

		public static void Stop()
		{

            foreach (KeyValuePair<int, Streaming> CallStream in Streams)
			{
				if( CallStream.Value.StreamBW != null )
				{
					if( CallStream.Value.StreamBW.IsBusy )
					{
						log.Debug("Stopping call stream (" + CallStream.Value.StreamID + ")");
						CallStream.Value.StreamBW.CancelAsync();
					}
				}
			}
            foreach (KeyValuePair<int, CallUpload> CallUpload in CallUploads)
            {
                if (CallUpload.Value.CallUploadBW != null)
                {
                    if (CallUpload.Value.CallUploadBW.IsBusy)
                    {
                        log.Debug("Stopping call upload (" + CallUpload.Value.CallUploadID + ")");
                        CallUpload.Value.CallUploadBW.CancelAsync();
                        CallUpload.Value.tokenSource.Cancel();
                    }
                }
            }

        }

        /// <summary>
        /// Shared by every stream and upload worker, so any worker's completion restarts every
        /// flagged entry. If a flagged worker is still busy with a cancel pending, Start sets its
        /// flag again, so its restart waits for its own completion.
        /// </summary>
        public static void Thread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //Thread has finished, restart any that were waiting to start
            if (e.Cancelled)
            {
                log.Debug($"Background thread canceled");
            }
            else if (e.Error != null)
            {
                log.Error($"Background thread error: {e.Error.Message}");
            }
            foreach( Streaming CallStream in Streams.Values)
			{
				if( CallStream.Starting )
				{
					// The flag is cleared before Start runs; otherwise Start could not set it
					// again for a worker that is still draining.
					CallStream.Starting = false;
					Start();
				}
			}
            foreach (CallUpload CallUpload in CallUploads.Values)
            {
                if (CallUpload.Starting)
                {
                    CallUpload.Starting = false;
                    Start();
                }
            }
            // One flag for all streams and one for all uploads, on while any of their workers runs. Set here, on
            // the UI thread, where a finished worker is no longer busy.
            AppWindow.IsStreaming = Streams.Values.Any(s => s.StreamBW.IsBusy);
            // Both flags are computed from IsBusy after any restarts above, so a worker that was
            // just relaunched counts as running.
            AppWindow.IsCallUploading = CallUploads.Values.Any(u => u.CallUploadBW.IsBusy);

        }
    }
}
