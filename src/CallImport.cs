/*
 * Imports finished call recordings into the call database from the folders of three outside
 * recorders: SDRTrunk, ProScan and DSDPlus. For each enabled source, Start runs a BackgroundWorker
 * that scans the whole folder once and then arms a FileSystemWatcher. Each later event that names
 * an existing file rescans that folder. One static lock runs scans one at a time. A scan reads
 * each audio file's tags with that source's parser, drops calls outside the length limits or
 * matching a recent call, moves the file to the audio output folder and saves the call, queuing
 * any failed save for retry. Stop cancels the workers, disarms the watchers and stops the
 * watchdogs.
 */
using ATL;
using log4net;
using log4net.Config;
using log4net.Util;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace Trunking_Recorder
{
    /// <summary>
    /// Holds one watcher, one worker and one no-call watchdog for each source. The folder paths are
    /// copied from Settings when the object is built, so a changed folder is used only by a new
    /// CallImport. Start, ImportCalls and Stop all work on these per-source fields, selected by the
    /// constants below.
    /// </summary>
    class CallImport
    {
        /// <summary>
        /// Every import step, skip reason and failure is written to this logger, mostly at debug
        /// level. The watcher handlers also use it to record exceptions that would otherwise end
        /// their thread.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The watchers are created once with the object and reused across Start and Stop. Start
        /// sets Path on every run, but adds handlers and enables events only while
        /// EnableRaisingEvents is false. A second Start on a watcher that is already running
        /// therefore leaves its handlers as they are.
        /// </summary>
        private FileSystemWatcher CallImportSDRTrunkWatcher = new FileSystemWatcher();
        private FileSystemWatcher CallImportProScanWatcher = new FileSystemWatcher();
        private FileSystemWatcher CallImportDSDPlusWatcher = new FileSystemWatcher();
        /// <summary>
        /// These copies are read once, at construction. The existence checks in Start, the folder
        /// listed by ImportCalls, the watcher paths and the error messages all use them, not the
        /// live Settings values.
        /// </summary>
        private string SDRTrunkRecordingFolder = Settings.SDRTrunkRecordingFolder;
        private string ProScanRecordingFolder = Settings.ProScanRecordingFolder;
        private string DSDPlusRecordingFolder = Settings.DSDPlusRecordingFolder;
        // The retry queue is the one shared with live recording, so a call that failed to save
        // survives the new CallImport made on every restart.
        private Queue<RecordingDatabase> DBCallQueue = Database.Manager.DBCallQueue;

        /// <summary>
        /// Start replaces each public worker with a new BackgroundWorker whenever its source is
        /// enabled and its folder exists, and Stop cancels whichever instance is current. A worker
        /// only runs the first full scan and the watcher setup, then completes. The watcher keeps
        /// importing after the worker has finished.
        /// </summary>
        public BackgroundWorker CallImportSDRTrunkBW = new BackgroundWorker();
        public BackgroundWorker CallImportProScanBW = new BackgroundWorker();
        public BackgroundWorker CallImportDSDPlusBW = new BackgroundWorker();

        /// <summary>
        /// One watchdog per source. Start arms it with the configured minutes when the alert is on.
        /// ImportCalls calls Reset on it after each call from that source is saved to the database,
        /// and Stop stops all three.
        /// </summary>
        private Watchdog NoCallSDRTrunkWatchdog = new Watchdog();
        private Watchdog NoCallProScanWatchdog = new Watchdog();
        private Watchdog NoCallDSDPlusWatchdog = new Watchdog();

        /// <summary>
        /// This lock is static, so only one import runs at a time across all three sources, every
        /// watcher event, every worker and any CallImport instance. When several events arrive
        /// together, each scan waits here for the one before it to finish.
        /// </summary>
        public static readonly object callimportLock = new object();

        /// <summary>
        /// Passed to ImportCalls as ImportApp. The value chooses the folder to list, the pause
        /// after the listing, the parser, the log text and the watchdog to reset. Only 1, 2 and 3
        /// are handled.
        /// </summary>
        private const int SDRTrunk = 1;
        private const int ProScan = 2;
        private const int DSDPlus = 3;

        // The watcher handlers run on thread-pool threads, where an uncaught exception (a folder
        // or share gone while it is scanned) would end the program, so it is logged here.
        private void CallDataSDRTrunkChanged(object sender, FileSystemEventArgs CallFile)
        {
            try
            {
                // The event's file only decides whether a scan runs at all. ImportCalls still
                // scans the whole SDRTrunk folder, not just this file. No worker is passed, so
                // this scan does not check for cancellation.
                ImportCalls(null, null, CallFile, SDRTrunk);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error importing call '{0}' Error: '{1}'", CallFile.FullPath, ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as the SDRTrunk handler, for ProScan. It receives Changed events, plus
        /// Created events when the folder is a network path, and each one starts a full ProScan
        /// scan.
        /// </summary>
        private void CallDataProScanChanged(object sender, FileSystemEventArgs CallFile)
        {
            try
            {
                ImportCalls(null, null, CallFile, ProScan);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error importing call '{0}' Error: '{1}'", CallFile.FullPath, ex.Message);
            }
        }

        /// <summary>
        /// DSDPlus handler for Created and Changed events. Start subscribes it to Created for every
        /// DSDPlus folder, not only network ones.
        /// </summary>
        private void CallDataDSDPlusChanged(object sender, FileSystemEventArgs CallFile)
        {
            try
            {
                ImportCalls(null, null, CallFile, DSDPlus);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error importing call '{0}' Error: '{1}'", CallFile.FullPath, ex.Message);
            }
        }

        /// <summary>
        /// For Renamed events, FullPath is the new name. The existence check at the start of
        /// ImportCalls therefore looks for the file under its new name before the folder is
        /// rescanned.
        /// </summary>
        private void CallDataDSDPlusRenamed(object sender, RenamedEventArgs CallFile)
        {
            try
            {
                ImportCalls(null, null, CallFile, DSDPlus);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error importing call '{0}' Error: '{1}'", CallFile.FullPath, ex.Message);
            }
        }

        /// <summary>
        /// Sets up each enabled source in turn, SDRTrunk then ProScan then DSDPlus, and each source
        /// is independent of the others. A missing folder logs the problem, shows a message box and
        /// moves on to the next source. For a folder that exists, Start marks the window as
        /// importing, builds a fresh worker, arms the watchdog if needed and starts the worker.
        /// Start returns without waiting for any scan to finish.
        /// </summary>
        public void Start()
        {
            if (Settings.SDRTrunkRecordingEnabled)
            {
                if (Directory.Exists(SDRTrunkRecordingFolder))
                {
                    // Set before the worker starts and cleared only by Stop. It stays true even if
                    // the scan or the watcher setup later fails inside the worker.
                    CallStreams.AppWindow.IsCallImporting = true;

                    CallImportSDRTrunkBW = new BackgroundWorker();
                    CallImportSDRTrunkBW.WorkerReportsProgress = false;
                    CallImportSDRTrunkBW.WorkerSupportsCancellation = true;
                    // Thread_RunWorkerCompleted runs when this worker's first scan and watcher
                    // setup end, not when importing stops, because the watcher goes on raising
                    // events afterwards.
                    CallImportSDRTrunkBW.RunWorkerCompleted += Thread_RunWorkerCompleted;
                    // A watchdog still running from an earlier Start is left alone, so calling
                    // Start again does not restart its timing. The watchdog is armed only when the
                    // alert is enabled and the minutes are above zero. Zero or negative minutes
                    // leave it off.
                    if (!NoCallSDRTrunkWatchdog.IsRunning())
                    {
                        if (Settings.NoCallSDRTrunkImportAlertEnabled && Settings.NoCallSDRTrunkImportAlertMin > 0)
                        {
                            NoCallSDRTrunkWatchdog.Start(Settings.NoCallSDRTrunkImportAlertMin, "SDRTrunk");
                        }
                    }

                    CallImportSDRTrunkBW.DoWork += new DoWorkEventHandler(
                        delegate (object o, DoWorkEventArgs args)
                        {
                            // The name is written only while the pool thread has none, so a reused
                            // thread keeps whichever name it was given first. With the constant 1
                            // the name is CallImportSDRTrunk1Thread.
                            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = string.Format("CallImportSDRTrunk{0}Thread", SDRTrunk);

                            try
                            {
                                log.Info(string.Format("Starting SDRTrunk Call Importer watcher '{0}'", SDRTrunkRecordingFolder));
                                // The first scan gets the worker as its sender, so ImportCalls can
                                // see CancellationPending between files. If Stop cancels during
                                // this scan, the check that follows ends DoWork before the watcher
                                // is armed.
                                ImportCalls(o, args, null, SDRTrunk);
                                if (CallImportSDRTrunkBW.CancellationPending) { args.Cancel = true; return; }

                                // Path is assigned even when the watcher is already raising events
                                // from an earlier Start.
                                CallImportSDRTrunkWatcher.Path = SDRTrunkRecordingFolder;
                                if (!CallImportSDRTrunkWatcher.EnableRaisingEvents)
                                {
                                    // Network folders also send Created events to the same
                                    // handler, while local folders use Changed only. Every event
                                    // rescans the folder, so an extra event type adds scans rather
                                    // than extra imports: a file that one scan has moved away is
                                    // not listed by the next.
                                    if (Utilities.IsNetworkPath(SDRTrunkRecordingFolder))
                                    {
                                        log.Info(string.Format("Call import path detected as network '{0}'", SDRTrunkRecordingFolder));
                                        CallImportSDRTrunkWatcher.Created += new FileSystemEventHandler(CallDataSDRTrunkChanged);
                                    }
                                    // Watch for changes in attributes and LastWrite times.
                                    // Changed event is raised many times for each file as it is transcribed
                                    CallImportSDRTrunkWatcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite;

                                    // Watch all files.
                                    CallImportSDRTrunkWatcher.Filter = "*.*";

                                    // Add event handlers.
                                    CallImportSDRTrunkWatcher.Changed += new FileSystemEventHandler(CallDataSDRTrunkChanged);

                                    // Begin watching.
                                    CallImportSDRTrunkWatcher.EnableRaisingEvents = true;
                                }
                            }
                            catch (Exception x)
                            {
                                // An exception from the scan or the watcher setup is logged and
                                // shown in a message box here, from the worker thread. It does not
                                // reach RunWorkerCompleted as an error, and the watcher may be
                                // left unarmed.
                                log.Error(string.Format("Error starting call recordings import ({1}): {0}", x.Message, "SDRTrunk"));
                                MessageBoxResult error = MessageBox.Show(string.Format("Unable to start call recordings import. ({0})\n\nError: {1}", "SDRTrunk", x.Message), "Error starting call recording import", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    // Returns at once. The scan runs on a pool thread while Start goes on to the
                    // next source.
                    CallImportSDRTrunkBW.RunWorkerAsync();
                }
                else
                {
                    // A missing folder skips only this source. Its worker is not started, its
                    // watchdog is not armed, and this source does not set IsCallImporting.
                    log.Info(string.Format("Skipping SDRTrunk Call recording import watcher, invalid MetaData path '{0}'", SDRTrunkRecordingFolder));
                    MessageBoxResult error = MessageBox.Show(string.Format("Unable to start call recordings import. Folder for '{0}' recordings does not exist\n\nPath: '{1}'", "SDRTrunk", SDRTrunkRecordingFolder), "Error starting call recording import", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            if (Settings.ProScanRecordingEnabled)
            {
                if (Directory.Exists(ProScanRecordingFolder))
                {
                    // The notice file is rewritten on every Start. Its .txt extension is outside
                    // both the .mp3/.wav list that ImportCalls imports and the watcher's *.mp3
                    // filter, so it is never picked up as a call. If the write fails, the failure
                    // is logged and the import starts anyway.
                    try
                    {
                        //Create the file first in order to prevent folder deletion.
                        string KeepFolderNotice = "DO NOT DELETE THIS FILE!\n\nThis file is needed to ensure ProScan does not delete this folder. If the folder is deleted Trunking Recorder will stop importing the recorded calls.";
                        File.WriteAllText(Path.Combine(ProScanRecordingFolder, "TrunkingRecorder.txt"), KeepFolderNotice);
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Error creating ProScan text file in '{0}' Error: '{1}'", ProScanRecordingFolder, ex.Message);
                    }

                    CallStreams.AppWindow.IsCallImporting = true;

                    CallImportProScanBW = new BackgroundWorker();
                    CallImportProScanBW.WorkerReportsProgress = false;
                    CallImportProScanBW.WorkerSupportsCancellation = true;
                    CallImportProScanBW.RunWorkerCompleted += Thread_RunWorkerCompleted;
                    // As for SDRTrunk, a ProScan watchdog that is already running keeps its
                    // timing, and a new one starts only when the ProScan alert is on with a
                    // positive number of minutes.
                    if (!NoCallProScanWatchdog.IsRunning())
                    {
                        if (Settings.NoCallProScanImportAlertEnabled && Settings.NoCallProScanImportAlertMin > 0)
                        {
                            NoCallProScanWatchdog.Start(Settings.NoCallProScanImportAlertMin, "ProScan");
                        }
                    }

                    CallImportProScanBW.DoWork += new DoWorkEventHandler(
                        delegate (object o, DoWorkEventArgs args)
                        {
                            // Gives CallImportProScan1Thread, written only while the pool thread
                            // has no name yet.
                            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = string.Format("CallImportProScan{0}Thread", "1");

                            try
                            {
                                log.Info(string.Format("Starting ProScan Call Importer watcher '{0}'", ProScanRecordingFolder));
                                // Same order as for SDRTrunk: a full scan first, then a
                                // cancellation check, then the watcher setup. A cancelled first
                                // scan leaves the ProScan watcher disarmed.
                                ImportCalls(o, args, null, ProScan);
                                if (CallImportProScanBW.CancellationPending) { args.Cancel = true; return; }

                                CallImportProScanWatcher.Path = ProScanRecordingFolder;
                                if (!CallImportProScanWatcher.EnableRaisingEvents)
                                {
                                    // On a network folder, Created events are also routed to the
                                    // ProScan handler. Both kinds of event start the same
                                    // full-folder scan.
                                    if (Utilities.IsNetworkPath(ProScanRecordingFolder))
                                    {
                                        log.Info(string.Format("Call import path detected as network '{0}'", ProScanRecordingFolder));
                                        CallImportProScanWatcher.Created += new FileSystemEventHandler(CallDataProScanChanged);
                                    }
                                    // Watch for changes in attributes and LastWrite times.
                                    // Changed event is raised many times for each file as it is transcribed
                                    CallImportProScanWatcher.NotifyFilter = NotifyFilters.Attributes | NotifyFilters.LastWrite;

                                    // Only watch audio mp3 files.
                                    CallImportProScanWatcher.Filter = "*.mp3";
                                    // ProScan events are also raised for files in subfolders. This
                                    // matches the scan, which lists every subfolder for all
                                    // sources.
                                    CallImportProScanWatcher.IncludeSubdirectories = true;

                                    // Add event handlers.
                                    CallImportProScanWatcher.Changed += new FileSystemEventHandler(CallDataProScanChanged);

                                    // Begin watching.
                                    CallImportProScanWatcher.EnableRaisingEvents = true;
                                }
                            }
                            catch (Exception x)
                            {
                                log.Error(string.Format("Error starting call recordings import ({1}): {0}", x.Message, "ProScan"));
                                MessageBoxResult error = MessageBox.Show(string.Format("Unable to start call recordings import. ({0})\n\nError: {1}", "ProScan", x.Message), "Error starting call recording import", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    // Starts the ProScan scan on a pool thread and goes on to DSDPlus.
                    CallImportProScanBW.RunWorkerAsync();
                }
                else
                {
                    log.Info(string.Format("Skipping ProScan Call recording import watcher, invalid MetaData path '{0}'", ProScanRecordingFolder));
                    MessageBoxResult error = MessageBox.Show(string.Format("Unable to start call recordings import. Folder for '{0}' recordings does not exist\n\nPath: '{1}'", "ProScan", ProScanRecordingFolder), "Error starting call recording import", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            if (Settings.DSDPlusRecordingEnabled)
            {
                if (Directory.Exists(DSDPlusRecordingFolder))
                {
                    CallStreams.AppWindow.IsCallImporting = true;

                    CallImportDSDPlusBW = new BackgroundWorker();
                    CallImportDSDPlusBW.WorkerReportsProgress = false;
                    CallImportDSDPlusBW.WorkerSupportsCancellation = true;
                    CallImportDSDPlusBW.RunWorkerCompleted += Thread_RunWorkerCompleted;
                    // The DSDPlus watchdog follows the same rule: it is left alone if already
                    // running, and armed only with its alert enabled and a positive number of
                    // minutes.
                    if (!NoCallDSDPlusWatchdog.IsRunning())
                    {
                        if (Settings.NoCallDSDPlusImportAlertEnabled && Settings.NoCallDSDPlusImportAlertMin > 0)
                        {
                            NoCallDSDPlusWatchdog.Start(Settings.NoCallDSDPlusImportAlertMin, "DSDPlus");
                        }
                    }

                    CallImportDSDPlusBW.DoWork += new DoWorkEventHandler(
                        delegate (object o, DoWorkEventArgs args)
                        {
                            // Gives CallImportDSDPlus1Thread when the pool thread has no name yet.
                            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = string.Format("CallImportDSDPlus{0}Thread", "1");

                            try
                            {
                                log.Info(string.Format("Starting DSDPlus Call Importer watcher '{0}'", DSDPlusRecordingFolder));
                                ImportCalls(o, args, null, DSDPlus);
                                // A cancelled first scan returns before the DSDPlus watcher is
                                // configured, so no events are raised for this folder until the
                                // next Start.
                                if (CallImportDSDPlusBW.CancellationPending) { args.Cancel = true; return; }

                                CallImportDSDPlusWatcher.Path = DSDPlusRecordingFolder;
                                if (!CallImportDSDPlusWatcher.EnableRaisingEvents)
                                {
                                    // Add event handlers.
                                    CallImportDSDPlusWatcher.Created += new FileSystemEventHandler(CallDataDSDPlusChanged);
                                    // DSDPlus subscribes to Created and Renamed for every folder,
                                    // network or not. FileName is included in the filter set just
                                    // below, which covers rename events. Both kinds of event go
                                    // through the same full-folder scan as Changed.
                                    CallImportDSDPlusWatcher.Renamed += new RenamedEventHandler(CallDataDSDPlusRenamed);
                                    // Watch for changes in file names, attributes and LastWrite times.
                                    CallImportDSDPlusWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.LastWrite;

                                    // Only watch audio mp3 files.
                                    CallImportDSDPlusWatcher.Filter = "*.mp3";
                                    CallImportDSDPlusWatcher.IncludeSubdirectories = true;

                                    // Add event handlers.
                                    CallImportDSDPlusWatcher.Changed += new FileSystemEventHandler(CallDataDSDPlusChanged);

                                    // Begin watching.
                                    CallImportDSDPlusWatcher.EnableRaisingEvents = true;
                                }
                            }
                            catch (Exception x)
                            {
                                log.Error(string.Format("Error starting call recordings import ({1}): {0}", x.Message, "DSDPlus"));
                                MessageBoxResult error = MessageBox.Show(string.Format("Unable to start call recordings import. ({0})\n\nError: {1}", "DSDPlus", x.Message), "Error starting call recording import", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    // Starts the DSDPlus scan. After this, Start has launched at most three
                    // workers, and each runs independently under the shared lock.
                    CallImportDSDPlusBW.RunWorkerAsync();
                }
                else
                {
                    log.Info(string.Format("Skipping DSDPlus Call recording import watcher, invalid MetaData path '{0}'", DSDPlusRecordingFolder));
                    MessageBoxResult error = MessageBox.Show(string.Format("Unable to start call recordings import. Folder for '{0}' recordings does not exist\n\nPath: '{1}'", "DSDPlus", DSDPlusRecordingFolder), "Error starting call recording import", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Scans one source's whole recording folder and imports every .mp3 or .wav file in it, in
        /// enumeration order. For a first scan, sender is the worker and CallAudioFile is null. For
        /// watcher events, sender is null and CallAudioFile holds the event args. CallAudioFile
        /// decides both the early exit and whether each saved call is broadcast. The whole run
        /// holds callimportLock.
        /// </summary>
        public void ImportCalls(object sender, DoWorkEventArgs e, FileSystemEventArgs CallAudioFile, int ImportApp)
        {
            lock (callimportLock)
            {
                // The as cast yields null for watcher calls, so cancellation is checked only
                // during the first scan a worker runs.
                BackgroundWorker worker = sender as BackgroundWorker;
                RecordingDatabase CallInfo = new RecordingDatabase();
                // Each file's extension is lowercased before this comparison, so CALL.MP3 and
                // call.Wav both match. Every other file in the folder is ignored by the scan.
                string[] extensions = { ".mp3", ".wav", };
                //Check if the changed MP3 file exists
                if (CallAudioFile != null && !File.Exists(CallAudioFile.FullPath) && !File.Exists(string.Format(@"\\?\{0}", CallAudioFile.FullPath))) { return; }

                // When the event's file is missing under both its plain path and its long-path
                // form, the method has already returned with no scan. Otherwise this pause, and
                // the source-specific pause after the listing, run once per scan, not once per
                // file.
                Thread.Sleep(500); //Delay to ensure the file is not locked by the SDRTrunk while it is still being written

                FileInfo[] files = new FileInfo[1];
                DirectoryInfo d = null;

                // Any ImportApp other than 1 to 3 leaves the directory unset, and the listing
                // below then throws. For watcher events, that exception reaches the handler's
                // catch and is logged.
                if (ImportApp == SDRTrunk) { d = new DirectoryInfo(SDRTrunkRecordingFolder); }
                else if (ImportApp == ProScan) { d = new DirectoryInfo(ProScanRecordingFolder); }
                else if (ImportApp == DSDPlus) { d = new DirectoryInfo(DSDPlusRecordingFolder); }

                // The list is taken only once per scan. Files written after this point wait for
                // the next event or scan. AllDirectories means subfolder files are imported for
                // every source, including SDRTrunk, whose watcher is not set to watch subfolders.
                files = d.EnumerateFiles("*", System.IO.SearchOption.AllDirectories)
                .Where(f => extensions.Contains(f.Extension.ToLower())).ToArray();

                // This pause comes after the listing, so every listed file has had at least this
                // long since the scan saw it before it is parsed: 2.5 s for ProScan and 1 s for
                // the others. Later files in the list wait longer, because parsing the earlier
                // ones adds to the time.
                if (ImportApp == ProScan)
                {
                    Thread.Sleep(2500);
                }
                else if (ImportApp == SDRTrunk)
                {
                    Thread.Sleep(1000);
                }
                else if (ImportApp == DSDPlus)
                {
                    Thread.Sleep(1000);
                }

                if (ImportApp == SDRTrunk) { log.DebugFormat("Importing {0} calls from {1}", files.Length, "SDRTrunk"); }
                else if (ImportApp == ProScan) { log.DebugFormat("Importing {0} calls from {1}", files.Length, "ProScan"); }
                else if (ImportApp == DSDPlus) { log.DebugFormat("Importing {0} calls from {1}", files.Length, "DSDPlus"); }

                // Counts files handled so far, including those skipped as too new, too short, too
                // long or duplicate. It only feeds the status bar text. Files that vanish, fail to
                // parse or fail to move are not counted, so the shown number can stay below the
                // total.
                int CallsProcessed = 0;

                foreach (FileInfo fi in files)
                {
                    // Cancellation is checked before each file. Stop is called from here, which
                    // disarms all three watchers and stops all three watchdogs, not just this
                    // source's. The loop then ends and the remaining files are left in the folder.
                    if (worker != null)
                    {
                        if (worker.CancellationPending)
                        {
                            Stop();
                            e.Cancel = true;
                            break;
                        }
                    }

                    if (ImportApp == ProScan)
                    {
                        // A ProScan file last written within the last two seconds is skipped and
                        // left for a later scan, but it is counted as processed. Example: a file
                        // last written 1.2 s before this check is skipped, and one written 3 s
                        // before is parsed.
                        if (fi.LastWriteTime >= DateTime.Now.AddSeconds(-2))
                        {
                            //Call might still be being written by ProScan
                            log.InfoFormat("Call will be skipped since ProScan might still be writing to it, skipping file {0}", fi.FullName);
                            CallsProcessed = CallsProcessed + 1;
                            continue;
                        }
                    }

                    // Example: with 25 files, the bar reads (Importing 0 of 25 Calls) while the
                    // first file is handled. With 10 or fewer files the bar is never touched. The
                    // number shown is how many files were handled before the current one.
                    if (files.Length > 10)
                    {
                        //Only show status changes if multiple calls being processed
                        CallStreams.AppWindow.StatusBarCallImportingText = String.Format("(Importing {0} of {1} Calls)", CallsProcessed, files.Length);
                    }

                    // A fresh record for each file. A file that then turns out to be missing
                    // leaves this empty record in CallInfo, and otherwise the parser's result
                    // replaces it.
                    CallInfo = new RecordingDatabase();
                    string FullPath = fi.FullName;
                    //Check if the changed MP3 file exists
                    try
                    {
                        // If the plain path is not found, the \\?\ extended-length form is tried.
                        // Whichever form exists is the path used for parsing, deleting and moving.
                        // If neither exists, the file vanished after the listing and is skipped
                        // without being counted. An exception from the check is only logged, and
                        // parsing then goes ahead with the path as it stands.
                        if (!File.Exists(FullPath))
                        {
                            //The filename may be too long so retry with the long path prefix
                            FullPath = string.Format(@"\\?\{0}", FullPath);
                            if (!File.Exists(FullPath))
                            {
                                log.ErrorFormat("Error importing call, file no longer exists '{0}'", fi.FullName);
                                continue;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Error processing call file Error: '{0}'", ex.Message);
                    }

                    // Each parser returns null for a file that is not ready or cannot be used. The
                    // whole block below is then skipped and the file stays in the folder, so later
                    // scans parse it again.
                    if (ImportApp == SDRTrunk) { CallInfo = SDRTrunkMetaDataParse(FullPath); }
                    else if (ImportApp == ProScan) { CallInfo = ProScanDataParse(FullPath); }
                    else if (ImportApp == DSDPlus) { CallInfo = DSDPlusDataParse(FullPath); }

                    if (CallInfo != null)
                    {
                        //Do we keep calls below a length?
                        if (Settings.AudioMinLengthMS > 0 || Settings.AudioMaxLengthMS > 0)
                        {
                            var CallLength = Math.Round(CallInfo.CallDuration, 2, MidpointRounding.AwayFromZero);
                            // The limits are in milliseconds and the duration in seconds, so each
                            // limit is divided by 1000. Because && binds tighter than ||, the test
                            // reads: shorter than the minimum, or longer than a maximum that is
                            // set. Example: with min 1500 and max 0, a 1.2 s call is dropped as
                            // too short, and a 600 s call is kept because zero means no maximum.
                            if (CallLength < Convert.ToDouble(Settings.AudioMinLengthMS) / 1000 || CallLength > Convert.ToDouble(Settings.AudioMaxLengthMS) / 1000 && Settings.AudioMaxLengthMS > 0)
                            {
                                // Only the log line differs between the two cases. Both delete the
                                // audio file below, count the call as processed and move on
                                // without saving it.
                                if (CallLength < Convert.ToDouble(Settings.AudioMinLengthMS) / 1000)
                                {
                                    log.InfoFormat("Call will not be imported due to being too short, Call Length: '{9}' Min length: '{10}'. Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'",
                                                   CallInfo.TalkGroupInfo.systemid,
                                                   CallInfo.TalkGroupInfo.frequency,
                                                   CallInfo.TalkGroupInfo.receiver,
                                                   CallInfo.TalkGroupInfo.targetid,
                                                   CallInfo.TalkGroupInfo.targetlabel,
                                                   CallInfo.TalkGroupInfo.sourceid,
                                                   CallInfo.TalkGroupInfo.sourcelabel,
                                                   CallInfo.CallDuration,
                                                   CallInfo.StartTimeEpoch,
                                                   Math.Round(CallInfo.CallDuration, 2, MidpointRounding.AwayFromZero),
                                                   Convert.ToDouble(Settings.AudioMinLengthMS) / 1000);
                                }
                                else
                                {
                                    log.InfoFormat("Call will not be imported due to being too long, Call Length: '{9}' Max length: '{10}'. Talkgroup info = '{0}', '{1}', '{2}', '{3}-{4}', '{5}-{6}', '{7}', '{8}'",
                                                   CallInfo.TalkGroupInfo.systemid,
                                                   CallInfo.TalkGroupInfo.frequency,
                                                   CallInfo.TalkGroupInfo.receiver,
                                                   CallInfo.TalkGroupInfo.targetid,
                                                   CallInfo.TalkGroupInfo.targetlabel,
                                                   CallInfo.TalkGroupInfo.sourceid,
                                                   CallInfo.TalkGroupInfo.sourcelabel,
                                                   CallInfo.CallDuration,
                                                   CallInfo.StartTimeEpoch,
                                                   Math.Round(CallInfo.CallDuration, 2, MidpointRounding.AwayFromZero),
                                                   Convert.ToDouble(Settings.AudioMaxLengthMS) / 1000);
                                }
                                // A rejected call's audio is deleted from the recording folder so
                                // later scans do not parse it again. If the delete fails, the file
                                // stays and is parsed and rejected again on every later scan.
                                if (File.Exists(FullPath))
                                {
                                    try
                                    {
                                        File.Delete(FullPath);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.ErrorFormat("Error deleting call audio file '{0}': '{1}'", FullPath, ex.Message);
                                    }
                                }

                                CallsProcessed = CallsProcessed + 1;
                                continue;
                            }
                        }

                        //Duplicate Call check
                        if (Settings.APIDuplicateCheckEnabled)
                        {
                            bool DuplicateFound = false;
                            // The recent calls were saved with a missing system ID as ""
                            CallInfo.TalkGroupInfo.systemid = CallInfo.TalkGroupInfo.systemid ?? "";
                            // ListRecentCalls is copied into a local list, so the filters below
                            // work on a snapshot. Which calls that list holds is decided by the
                            // database manager.
                            List<RecordingDatabase> RecentCalls = new List<RecordingDatabase>(Database.Manager.ListRecentCalls());
                            log.DebugFormat("Recent Call list currently at '{0}'", RecentCalls.Count());
                            List<RecordingDatabase> Results;

                            //Lets lower query time by getting the list of other calls with the same info. No need to check the start times and durations on all other calls
                            if (Settings.APIDuplicateCheckIgnoreSiteID)
                            {
                                // With the site ignored, calls with the same system, targets,
                                // source, voice service and call type count as candidates even
                                // when they come from different sites. The else branch also
                                // requires the same site ID. Every field is compared with exact,
                                // case-sensitive string equality.
                                Results = RecentCalls.FindAll(f => f.TalkGroupInfo.systemid == CallInfo.TalkGroupInfo.systemid
                                        && f.TalkGroupInfo.targetidlist == CallInfo.TalkGroupInfo.targetidlist
                                        && f.TalkGroupInfo.sourceid == CallInfo.TalkGroupInfo.sourceid
                                        && f.TalkGroupInfo.voiceservice == CallInfo.TalkGroupInfo.voiceservice
                                        && f.TalkGroupInfo.calltype == CallInfo.TalkGroupInfo.calltype);
                            }
                            else
                            {
                                Results = RecentCalls.FindAll(f => f.TalkGroupInfo.systemid == CallInfo.TalkGroupInfo.systemid
                                        && f.TalkGroupInfo.targetidlist == CallInfo.TalkGroupInfo.targetidlist
                                        && f.TalkGroupInfo.sourceid == CallInfo.TalkGroupInfo.sourceid
                                        && f.TalkGroupInfo.voiceservice == CallInfo.TalkGroupInfo.voiceservice
                                        && f.TalkGroupInfo.calltype == CallInfo.TalkGroupInfo.calltype
                                        && f.TalkGroupInfo.siteid == CallInfo.TalkGroupInfo.siteid);

                            }
                            if (Results != null)
                            {
                                if (Results.Count > 0)
                                {
                                    log.DebugFormat("Found '{0}' potential duplicate calls, need to check start time and call length", Results.Count());
                                    log.DebugFormat("Duplicate Call start time max difference = '{0}', Call length max difference = '{1}'",
                                       Settings.APIDuplicateCheckOffsetMS,
                                       Settings.APIDuplicateCheckDurationOffsetMS);
                                    //Lets go through the small list of possible duplicates
                                    foreach (RecordingDatabase aRecord in Results)
                                    {
                                        // ts is the existing start minus the new start. Only its
                                        // absolute size is used, so it does not matter which of
                                        // the two calls started first.
                                        TimeSpan ts = aRecord.StartTime - CallInfo.StartTime; //check to see if the starttime plus duration is the same
                                        var CallLengthDiff = aRecord.CallDuration - CallInfo.CallDuration;

                                        // Example: with a start offset of 2000 ms and a duration
                                        // offset of 500 ms, an existing call starting 1.2 s
                                        // earlier and lasting 10.3 s, against a new 10.0 s call,
                                        // gives 1200 ≤ 2000 and 0.3 ≤ 0.5, so the new call is a
                                        // duplicate. Both tests must hold for a match.
                                        if (Math.Abs(ts.TotalMilliseconds) <= Settings.APIDuplicateCheckOffsetMS && Math.Round((Math.Abs(CallLengthDiff)), 2, MidpointRounding.AwayFromZero) <= Convert.ToDouble(Settings.APIDuplicateCheckDurationOffsetMS) / 1000)
                                        {
                                            log.DebugFormat("Found duplicate - Existing CallID '{0}' is a duplicate, new call will not be imported. Call Start Time diff = '{1}', Call length diff = '{2}'",
                                                aRecord.CallID,
                                                Math.Abs(ts.TotalMilliseconds),
                                                Math.Round((Math.Abs(CallLengthDiff)), 2, MidpointRounding.AwayFromZero));
                                            //Since Duplicate Call already exists just delete the file, skip the DB insert, and go to the next call

                                            if (File.Exists(FullPath))
                                            {
                                                try
                                                {
                                                    File.Delete(FullPath);
                                                }
                                                catch (Exception ex)
                                                {
                                                    log.ErrorFormat("Error deleting call audio file '{0}': '{1}'", FullPath, ex.Message);
                                                }
                                            }
                                            // The loop goes on through the remaining candidates
                                            // after a match. Later matches find the file already
                                            // gone, so it is deleted at most once and only logged
                                            // again.
                                            DuplicateFound = true;
                                        }
                                        else
                                        {
                                            log.DebugFormat("Exisitng CallID '{0}' is not a duplicate. (Start Time: '{3}', Call Length: '{4}') Call Start Time diff = '{1}', Call length diff = '{2}'", aRecord.CallID, Math.Abs(ts.TotalMilliseconds), Math.Round((Math.Abs(CallLengthDiff)), 2, MidpointRounding.AwayFromZero), aRecord.StartTimeEpoch, aRecord.CallDuration);
                                        }
                                    }
                                }
                            }
                            // A duplicate is counted as processed and is never moved, saved,
                            // streamed or broadcast.
                            if (DuplicateFound) { CallsProcessed = CallsProcessed + 1; continue; }
                        }

                        // CreateFile is asked first for a name under the special naming rules
                        // (false), then for the default name (true). If both return null, the call
                        // is skipped and its file stays in the recording folder, to be tried again
                        // by the next scan. The returned name has no extension, so the source
                        // file's lowercased extension is added.
                        string fileName = CallAudioOutput.CreateFile(CallInfo, false, Recording.IndividualFormat);
                        if (fileName == null)
                        {
                            //if file with special audio naming config was not found load default file
                            fileName = CallAudioOutput.CreateFile(CallInfo, true, Recording.IndividualFormat);
                            if (fileName == null)
                            {
                                continue;
                            }
                        }

                        string FinalspecialfileName = string.Format("{0}{1}", fileName, fi.Extension.ToLower());
                        log.DebugFormat("Call new filename: '{0}'", FinalspecialfileName);

                        //Move call to the final audio output location
                        string SaveFilePath = Path.Combine(Settings.AudioOutputFolder, FinalspecialfileName);
                        // A path longer than 255 characters gets the \\?\ prefix so the move can
                        // handle it. This prefix is added only for the first move attempt.
                        if (SaveFilePath.Length > 255)
                        {
                            //If the filename length is too long we need to add the prefix
                            SaveFilePath = string.Format(@"\\?\{0}", SaveFilePath);
                        }

                        try
                        {
                            log.DebugFormat("Moving call from '{0}' to '{1}'", FullPath, SaveFilePath);
                            // The file is moved, not copied, and the move is what removes it from
                            // later scans. If the move fails, one of two fallbacks follows,
                            // depending on whether a file with the target name already exists.
                            File.Move(FullPath, SaveFilePath);
                        }
                        catch (Exception ex) //incase the file already exists now, or failed above, then try again after adding a timestamp to the filename
                        {
                            log.DebugFormat("Error moving call file to '{0}' Error: '{1}'", SaveFilePath, ex.Message.Replace(Environment.NewLine, ""));
                            // If the target already exists, the folder and name are kept, and an
                            // underscore plus a 17-digit stamp from TimeSynch.Now, from year to
                            // millisecond, goes before the extension. For example, TG\Dispatch.mp3
                            // becomes TG\Dispatch_<stamp>.mp3. When the name has no folder,
                            // GetDirectoryName returns an empty string and Combine returns the
                            // name alone.
                            if (File.Exists(SaveFilePath))
                            {
                                //Probably duplicate file so lets just add the date and time
                                FinalspecialfileName = Path.Combine(Path.GetDirectoryName(FinalspecialfileName), string.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(FinalspecialfileName), TimeSynch.Now.ToString("yyyyMMddHHmmssfff"), fi.Extension));
                                SaveFilePath = Path.Combine(Settings.AudioOutputFolder, FinalspecialfileName);

                                log.DebugFormat("Duplicate file, now moving call from '{0}' to '{1}'", FullPath, SaveFilePath);
                                try
                                {
                                    File.Move(FullPath, SaveFilePath);
                                }
                                catch (Exception ex2)
                                {
                                    // If this second move fails, the call is skipped and its file
                                    // is left for a later scan, as with a third failure below.
                                    log.ErrorFormat("Error moving call file to '{0}' Error: '{1}'", SaveFilePath, ex2.Message);
                                    continue;
                                }
                            }
                            else
                            {
                                // Otherwise, the special name itself is assumed to be the problem,
                                // and the default naming is used. No default name or a third
                                // failure skips the call and leaves the file to be retried by a
                                // later scan.
                                fileName = CallAudioOutput.CreateFile(CallInfo, true, Recording.IndividualFormat);
                                if (fileName == null)
                                {
                                    log.ErrorFormat("Error creating default call filename for '{0}'", FullPath);
                                    continue;
                                }
                                FinalspecialfileName = String.Format("{0}{1}", fileName, fi.Extension.ToLower());
                                SaveFilePath = Path.Combine(Settings.AudioOutputFolder, FinalspecialfileName);
                                log.ErrorFormat("Error moving file using Custom Audio filename, now moving call from '{0}' to '{1}'", FullPath, SaveFilePath);
                                try
                                {
                                    File.Move(FullPath, SaveFilePath);
                                }
                                catch (Exception ex3) //couldn't fix the error with a duplicate file so we can skip this call.
                                {
                                    log.ErrorFormat("Error moving call file to '{0}' Error: '{1}'", SaveFilePath, ex3.Message);
                                    continue;
                                }
                            }
                        }

                        // Filename is stored relative to the audio output folder, without that
                        // folder or the \\?\ prefix. Whichever move attempt succeeded set this
                        // name. A non-null Filename is what lets the call be broadcast later.
                        CallInfo.Filename = FinalspecialfileName;

                        //Check if there are calls on the queue that were delayed in being saved to database
                        lock (DBCallQueue)
                        {
                            // Calls that failed to save earlier are written before this one. Each
                            // queued call is peeked at and dequeued only after its insert and its
                            // hand-offs to notifications and transcription have all succeeded. A
                            // failure leaves it at the head, and the loop stops so the calls
                            // behind it keep their order.
                            while (DBCallQueue.Count > 0)
                            {
                                RecordingDatabase QueueCall = DBCallQueue.Peek();

                                log.Debug(string.Format("Saving previous call to DB '{0}'",
                                                               QueueCall.TalkGroupInfo.sourceid));
                                //Insert call into Database
                                try
                                {
                                    // The queued call gets its database ID only now, and the ID is
                                    // stored on the record before notifications and transcription
                                    // receive it.
                                    long CallID = Trunking_Recorder.Database.Manager.InsertCall(QueueCall);
                                    QueueCall.CallID = CallID;
                                    Notifications.AddCall(QueueCall);
                                    Transcribe.AddCall(QueueCall);
                                    //Call saved successfully so remove from in memory queue
                                    DBCallQueue.Dequeue();
                                }
                                catch (Exception ex)
                                {
                                    log.Error(string.Format("Error saving queue call to Database, will retry later: {0}",
                                                      ex.Message.Replace(Environment.NewLine, "-")));
                                    break;//exit the queue save loop
                                }
                            }
                        }

                        log.DebugFormat("Saving call to DB '{0}'", CallInfo.TalkGroupInfo.sourceid);
                        //Insert call into Database
                        try
                        {
                            // The ID returned by InsertCall is stored on the record before any
                            // other component gets the call. Only a successful insert resets the
                            // source's no-call watchdog.
                            long CallID = Database.Manager.InsertCall(CallInfo);
                            CallInfo.CallID = CallID;
                            Notifications.AddCall(CallInfo);
                            Transcribe.AddCall(CallInfo);
                            if (ImportApp == SDRTrunk) { NoCallSDRTrunkWatchdog.Reset(); }
                            else if (ImportApp == ProScan) { NoCallProScanWatchdog.Reset(); }
                            else if (ImportApp == DSDPlus) { NoCallDSDPlusWatchdog.Reset(); }

                            //Only broadcast calls imported from the watcher, not from a batch import of old files
                            if (CallAudioFile != null)
                            {
                                // A scan started by a watcher broadcasts every saved call that has
                                // a filename. A first scan broadcasts at most one call, after the
                                // loop.
                                if (CallInfo.Filename != null)
                                {
                                    WebServer.BroadcastCall(CallInfo);
                                    log.DebugFormat("Broadcasting new call");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            //Save call to queue so that we can try again later to save to Database
                            log.Error(string.Format("Error saving call to Database, will retry later: {0}",
                                                              ex.Message.Replace(Environment.NewLine, "-")));

                            lock (DBCallQueue)
                            {
                                // A call that failed to save is kept only in memory, in the queue
                                // shared with live recording. It is retried by the next import or
                                // recorded call that gets this far, and it is lost if the program
                                // exits first.
                                DBCallQueue.Enqueue(CallInfo);
                            }
                        }

                        //Add call to audio stream(s)
                        CallStreams.AddCall(CallInfo);
                        // These stream and upload calls, with AddCall just above, run whether or
                        // not the database insert succeeded. When the insert failed, the call has
                        // no CallID yet.
                        CallStreams.AddUploadCall(CallInfo);
                        log.DebugFormat("Adding new call to streams");


                        // Only a call that reached the streams is counted here. Calls that failed
                        // to move or to get a name leave the counter unchanged.
                        CallsProcessed = CallsProcessed + 1;
                    }
                }

                // After the loop, CallInfo holds whatever the last iteration left in it. That can
                // be a parsed record, null from a failed parse, an empty record for a vanished
                // file, or an earlier record if the last files were skipped before parsing. For a
                // first scan, this one record is broadcast if it has a filename, so a batch of old
                // files gives a single broadcast.
                if (CallInfo != null)
                {
                    if (files.Length != 0 && CallAudioFile == null && CallInfo.Filename != null)
                    {
                        WebServer.BroadcastCall(CallInfo);
                        log.DebugFormat("Broadcasting single new call");
                    }
                }

                // Clears the status text set during the loop. The same more-than-ten test keeps
                // small scans from touching the bar at all.
                if (files.Length > 10)
                {
                    //Only show status changes if multiple calls being processed
                    CallStreams.AppWindow.StatusBarCallImportingText = String.Format("");
                }
            }
        }

        /// <summary>
        /// Builds a call record from an SDRTrunk recording's tags. Composer shows that the tags are
        /// complete, Title gives the targets, Artist the source, and a semicolon-separated Comment
        /// the time, system, site, decoder, channel and frequency. Returns null when the file is
        /// missing, empty or not finished, or when its comment tag cannot be used. Any exception is
        /// logged and also gives null. Receiver is always SDRTrunk, and call type 1 becomes 2 for
        /// patches.
        /// </summary>
        RecordingDatabase SDRTrunkMetaDataParse(string CallFilePath)
        {
            RecordingDatabase CallInfo = new RecordingDatabase();
            CallInfo.TalkGroupInfo = new talkgroup();
            CallInfo.TalkGroupInfo.calltype = "1";
            //SDRTrunk splits long audio clips in two, the parts are imported as separate calls
            //We don't want an offset in the start position
            CallInfo.StartPosition = 0;

            CallInfo.TalkGroupInfo.receiver = "SDRTrunk";
            log.DebugFormat("Started importing call '{0}'", CallFilePath);
            try
            {
                //Check if the changed MP3 file exists
                if (!File.Exists(CallFilePath))
                {
                    log.ErrorFormat("Error importing call, file doesn't exists '{0}'", CallFilePath);
                    return null;
                }

                // An empty file is skipped and not deleted, so it is checked again on every scan
                // until it grows or is removed.
                long FileSize = new System.IO.FileInfo(CallFilePath).Length;

                if (FileSize == 0)
                {
                    log.DebugFormat("Call file size was zero, skipping file {0}", CallFilePath);
                    return null;
                }

                // The composer tag must begin with sdrtrunk, compared in lowercase. If it does
                // not, the file is left for a later scan. The composer, title, artist and comment
                // values all come from this one Track.
                Track track = new Track(CallFilePath, true);
                if (!track.Composer.ToLower().StartsWith("sdrtrunk"))
                {
                    //Tag isn't complete yet this is known issue with SDRTrunk so we'll just wait till it's done
                    log.InfoFormat("Incomplete MetaData, skipping file since SDRTrunk might still be using it. Call Composer: '{0}' '{1}'", track.Composer, CallFilePath);
                    return null;
                }

                //Set the call length
                CallInfo.CallDuration = track.DurationMs / 1000;
                // The duration is in seconds, rounded to one decimal with halves away from zero,
                // so a 12.25 s result becomes 12.3. A track that rounds to 0.0 is handled just
                // below.
                CallInfo.CallDuration = Math.Round(CallInfo.CallDuration, 1, MidpointRounding.AwayFromZero);
                log.DebugFormat("Call Duration: '{0}'", CallInfo.CallDuration);
                // A zero duration means the file is treated as still in progress, unless it was
                // last written at least an hour ago, in which case it is deleted. If that delete
                // throws, the error is logged and parsing carries on with the zero duration.
                if (CallInfo.CallDuration == 0)
                {
                    try
                    {
                        var LastUpdate = new System.IO.FileInfo(CallFilePath).LastWriteTime;
                        //only delete really old files
                        if (LastUpdate <= DateTime.Now.AddSeconds(-3600))
                        {
                            log.InfoFormat("Incomplete MetaData on OLD file, file will be removed since it can't be imported. Call Duration was zero '{0}'", CallFilePath);
                            try
                            {
                                File.Delete(CallFilePath);
                                return null;
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("Error deleting call audio file '{0}': '{1}'", CallFilePath, ex.Message);
                            }
                        }
                        else
                        {
                            log.InfoFormat("Incomplete MetaData, skipping file since SDRTrunk might still be using it. Call Duration was zero '{0}'", CallFilePath);
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.InfoFormat("Incomplete MetaData, error processing file '{0}'. Error: '{1}'", CallFilePath, ex.Message);
                        return null;
                    }
                }

                string titlefield = track.Title;
                log.DebugFormat("Call Raw Target Title: '{0}'", titlefield);
                // A title beginning with P: is a patch and sets call type 2. Any other title is
                // read as a single group.
                if (titlefield.StartsWith("P:"))
                {
                    //Patch
                    log.DebugFormat("Call Type: 'PATCH'");
                    List<CallTarget> CallTargets = new List<CallTarget>();
                    string[] PatchTargetLabels = null;

                    CallInfo.TalkGroupInfo.calltype = "2";

                    // Example title: P:100 [200,300] "Main","Fire","EMS". Group 1 is the primary
                    // ID 100, group 2 is the bracketed list of patched IDs 200,300, and group 3 is
                    // the quoted label list after the bracket. A P: title without brackets fails
                    // this match and is handled by the simpler pattern in the else branch.
                    Regex reg = new Regex(@"P:(\d*).*?\[(.*)\] *(.*)");
                    Match match = reg.Match(titlefield);
                    if (match.Success)
                    {
                        //Target IDs
                        string[] PatchTargetIDs = match.Groups[2].Value.Split(',');
                        CallTarget PrimaryTarget = new CallTarget();
                        PrimaryTarget.targetid = match.Groups[1].Value.Trim();
                        log.DebugFormat("Patch Primary Target ID: '{0}'", PrimaryTarget.targetid);
                        if (match.Groups[3].Value.Length > 0)
                        {
                            try
                            {
                                log.DebugFormat("Patch Talkgroup Label CSV: '{0}'", match.Groups[3].Value);

                                // Malformed label data makes the parser throw MalformedLineException, such lines are skipped
                                string labelData = match.Groups[3].Value;

                                // The labels are read as one CSV line with quoted fields, so a
                                // comma inside quotes stays part of its label. Each ReadFields
                                // result replaces the previous one. A malformed line leaves the
                                // earlier value, which is null if nothing was read.
                                using (TextFieldParser parser =
                                    new TextFieldParser(new StringReader(labelData)))
                                {
                                    parser.TextFieldType = FieldType.Delimited;
                                    parser.Delimiters = new string[] { "," };
                                    parser.HasFieldsEnclosedInQuotes = true;

                                    while (!parser.EndOfData)
                                    {
                                        log.Debug("Reading Patch Talkgroup Label CSV");
                                        try
                                        {
                                            PatchTargetLabels = parser.ReadFields();
                                        }
                                        catch (MalformedLineException e)
                                        {
                                            log.Info(String.Format("Patch Talkgroup label data '{0}' is invalid and is being skipped", e.Message));
                                        }
                                    }
                                    parser.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Debug(string.Format("Error parsing Patch Talkgroup Label CSV: {0}", ex.Message));
                            }

                            if (PatchTargetLabels != null)
                            {
                                // There must be one more label than patched IDs, because the first
                                // label belongs to the primary target. In the example, three
                                // labels and two IDs match, so Main becomes the label of 100.
                                if (PatchTargetIDs.Length + 1 == PatchTargetLabels.Length)
                                {
                                    PrimaryTarget.targetlabel = PatchTargetLabels[0];
                                    log.DebugFormat("Patch Primary Target Label: '{0}'", PrimaryTarget.targetlabel);
                                }
                                else
                                {
                                    log.DebugFormat("Number of patch talkgroup labels does not equal talkgroups, unable to set primary target label");
                                }
                            }

                        }

                        // The primary target is always first in CallTargets. The patched IDs get
                        // labels only when the label count is the ID count plus one. If no label
                        // list was parsed, ?. yields null, the comparison is false, and every
                        // patched ID is added without a label.
                        CallTargets.Add(PrimaryTarget);

                        //Load list of Patched Talkgroups
                        if (PatchTargetIDs.Length  + 1 == PatchTargetLabels?.Length)
                        {
                            // Patched ID i takes label i+1, because label 0 belongs to the primary
                            // target. In the example, 200 gets Fire and 300 gets EMS.
                            for (int i = 0; i < PatchTargetIDs.Length; i++)
                            {
                                CallTargets.Add(new CallTarget {targetid = PatchTargetIDs[i].Trim(),targetlabel =PatchTargetLabels[i + 1] });
                                log.DebugFormat("Patch Talkgroup Target ID: '{0}' Target Label: '{1}'", PatchTargetIDs[i].Trim(), PatchTargetLabels[i + 1]);
                            }
                        }
                        else
                        {
                            log.DebugFormat("Number of patch talkgroup labels does not equal talkgroups, unable to set labels");
                            foreach (string TargetID in PatchTargetIDs)
                            {
                                CallTargets.Add(new CallTarget { targetid = TargetID.Trim() });
                                log.DebugFormat("Patch Talkgroup Target ID: '{0}'", TargetID.Trim());
                            }
                        }
                        // For a patch, the targets are stored only in CallTargets. This branch
                        // does not set targetid or targetlabel on TalkGroupInfo.
                        CallInfo.TalkGroupInfo.CallTargets = CallTargets;
                    }
                    else
                    {
                        if (titlefield != null)
                        {
                            //Check for incomplete Call metadata
                            reg = new Regex(@"P:(\d*) *(.*)");
                            // Example: P:100 "Main" gives target 100 and label Main, with the
                            // surrounding double quotes trimmed. A title with nothing after the ID
                            // leaves the label unset.
                            match = reg.Match(titlefield);
                            CallInfo.TalkGroupInfo.targetid = match.Groups[1].Value.Trim();
                            log.DebugFormat("Single Patch Target ID: '{0}'", CallInfo.TalkGroupInfo.targetid);
                            if (match.Groups[2].Value.Length > 0)
                            {
                                CallInfo.TalkGroupInfo.targetlabel = match.Groups[2].Value.Trim('"');
                                log.DebugFormat("Single Patch Target Label: '{0}'", CallInfo.TalkGroupInfo.targetlabel);
                            }
                        }
                    }
                }
                else
                {
                    //Group
                    if (titlefield != null)
                    {
                        // \d* can match nothing, so a title without leading digits gives an empty
                        // target ID and the whole title as the label. Example: 1234 "Dispatch"
                        // gives ID 1234 and label Dispatch.
                        Regex reg = new Regex(@"(\d*) *(.*)");
                        Match match = reg.Match(titlefield);
                        CallInfo.TalkGroupInfo.targetid = match.Groups[1].Value.Trim();
                        log.DebugFormat("Group Target ID: '{0}'", CallInfo.TalkGroupInfo.targetid);
                        if (match.Groups[2].Value.Length > 0)
                        {
                            CallInfo.TalkGroupInfo.targetlabel = match.Groups[2].Value.Trim('"');
                            log.DebugFormat("Group Target Label: '{0}'", CallInfo.TalkGroupInfo.targetlabel);
                        }
                    }

                }

                string RawCallSource = track.Artist;
                log.DebugFormat("Call Raw Source Title: '{0}'", RawCallSource);

                if (RawCallSource != null)
                {
                    //We need to filter out the unnecessary Tone and DTMF Data
                    //ex. TONE 1203.1 (700ms), DTMF * (330ms), 2765081, ASTON 1203.1
                    //Strip out Tones

                    Regex regTone = new Regex("TONE \\d+\\.\\d+ \\(\\d+ms\\),*");
                    // Each tone entry is removed together with any commas after it, and the DTMF
                    // pattern does the same for a single key character. For the sample in the
                    // comment above, only the source ID and its label remain, with extra spaces
                    // and commas before them.
                    RawCallSource = regTone.Replace(RawCallSource, string.Empty);

                    Regex regDTMF = new Regex("DTMF . \\(\\d+ms\\),*");
                    RawCallSource = regDTMF.Replace(RawCallSource, string.Empty);
                    // The stripped segments leave spaces and a comma before the ID
                    RawCallSource = RawCallSource.Trim(' ', ',');


                    //Only Source has been entered since it's a one to one call
                    Regex reg = new Regex(@"((?:\d|\.)*)[ ,]*(.*)");
                    // The ID is the leading run of digits and dots. Spaces and commas after it are
                    // skipped, and the rest becomes the label. For the sample, this gives source
                    // 2765081 and label ASTON 1203.1. A source that starts with a letter gives an
                    // empty ID and the whole text as the label.
                    Match match = reg.Match(RawCallSource);
                    CallInfo.TalkGroupInfo.sourceid = match.Groups[1].Value;
                    log.DebugFormat("Source ID: '{0}'", CallInfo.TalkGroupInfo.sourceid);
                    if (match.Groups[2].Value.Length > 0)
                    {
                        CallInfo.TalkGroupInfo.sourcelabel = match.Groups[2].Value;
                        log.DebugFormat("Source Label: '{0}'", CallInfo.TalkGroupInfo.sourcelabel);
                    }
                }


                string RawCallComment = track.Comment;
                if (RawCallComment != null)
                {
                    if (RawCallComment.Length > 0)
                    {
                        //Not sure exactly if the fields will always be in the same order so this loop is more resiliant
                        log.DebugFormat("Call Comment tag: '{0}'", RawCallComment);
                        // Empty pieces are dropped, and at least two entries are needed. A
                        // one-entry, blank or missing comment rejects the whole call. Entries with
                        // an unknown prefix are ignored, and a key that appears twice keeps its
                        // last value.
                        string[] Entries = RawCallComment.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                        if (Entries.Length > 1)
                        {
                            foreach (string entry in Entries)
                            {
                                if (entry.StartsWith("Date:"))
                                {
                                    //SDRTrunk saves everything in local time, so we need to convert to UTC since all system DB entries work in UTC
                                    try
                                    {
                                        // Substring(5) drops the Date: prefix. The text is parsed
                                        // in the invariant culture as local time, then converted
                                        // to UTC, so the stored start time differs from the tag by
                                        // the machine's UTC offset.
                                        CallInfo.StartTime = DateTime.Parse(entry.Substring(5), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal).ToUniversalTime();
                                        log.DebugFormat("Call Start Time: '{0}'", CallInfo.StartTime);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.ErrorFormat("Call Start Time invalid Raw time: '{0}' Error: '{1}'", entry.Substring(5), ex.Message);
                                        // A bad date rejects the call, as in the other parsers.
                                        return null;
                                    }
                                }
                                else if (entry.StartsWith("System:"))
                                {
                                    //Only System ID has been entered. Newer versions of SDRTrunk included the label
                                    string rawsystem = entry.Substring(7);

                                    // Example: System:1A2 North gives ID 1A2 and label North. The
                                    // pattern needs at least one space after the run of hex digits
                                    // and dashes, so System:1A2 on its own fails the match and the
                                    // whole text becomes the ID.
                                    Regex reg = new Regex(@"^([a-f0-9A-F\-]*) +(.*)");
                                    Match match = reg.Match(rawsystem);
                                    if (match.Success)
                                    {
                                        CallInfo.TalkGroupInfo.systemid = match.Groups[1].Value;
                                        log.DebugFormat("System ID: '{0}'", CallInfo.TalkGroupInfo.systemid);
                                        if (match.Groups[2].Value.Length > 0)
                                        {
                                            CallInfo.TalkGroupInfo.systemlabel = match.Groups[2].Value;
                                            log.DebugFormat("System Label: '{0}'", CallInfo.TalkGroupInfo.systemlabel);
                                        }
                                    }
                                    else
                                    {
                                        CallInfo.TalkGroupInfo.systemid = rawsystem;
                                        log.DebugFormat("System ID: '{0}', no label", CallInfo.TalkGroupInfo.systemid);
                                    }
                                }
                                else if (entry.StartsWith("Site:"))
                                {
                                    //Newer versions of SDRTrunk included the Site in the metadata
                                    string rawsite = entry.Substring(5);

                                    // Same ID and label split as the system entry. Example:
                                    // Site:0F Hill gives site 0F with label Hill, while a site
                                    // with no label is stored whole as the ID.
                                    Regex reg = new Regex(@"^([a-f0-9A-F\-]*) +(.*)");
                                    Match match = reg.Match(rawsite);
                                    if (match.Success)
                                    {
                                        CallInfo.TalkGroupInfo.siteid = match.Groups[1].Value;
                                        log.DebugFormat("Site ID: '{0}'", CallInfo.TalkGroupInfo.siteid);
                                        if (match.Groups[2].Value.Length > 0)
                                        {
                                            CallInfo.TalkGroupInfo.sitelabel = match.Groups[2].Value;
                                            log.DebugFormat("Site Label: '{0}'", CallInfo.TalkGroupInfo.sitelabel);
                                        }
                                    }
                                    else
                                    {
                                        CallInfo.TalkGroupInfo.siteid = rawsite;
                                        log.DebugFormat("Site ID: '{0}', no label", CallInfo.TalkGroupInfo.siteid);
                                    }

                                }
                                else if (entry.StartsWith("Decoder:"))
                                {
                                    // Decoder: and Channel: are each eight characters long, so
                                    // Substring(8) keeps everything after the colon as it is,
                                    // including any spaces.
                                    CallInfo.TalkGroupInfo.voiceservice = entry.Substring(8);
                                    log.DebugFormat("Voice Service: '{0}'", CallInfo.TalkGroupInfo.voiceservice);
                                }
                                else if (entry.StartsWith("Channel:"))
                                {
                                    CallInfo.TalkGroupInfo.lcn = entry.Substring(8);
                                    log.DebugFormat("LCN: '{0}'", CallInfo.TalkGroupInfo.lcn);
                                }
                                else if (entry.StartsWith("Frequency:"))
                                {
                                    //SDRTrunk outputs frequency in Hz we want MHz
                                    string rawfreq = entry.Substring(10);

                                    //we need to check for the good data time when Frequencey got left out
                                    double result = 0;
                                    // Example: Frequency:851012500 parses, is divided by one
                                    // million and formatted to five decimals, giving 851.01250.
                                    // Text that is not a number is stored unchanged.
                                    if (double.TryParse(rawfreq, out result))
                                    {
                                        CallInfo.TalkGroupInfo.frequency = (Convert.ToDouble(rawfreq) / 1000000).ToString("0.00000");
                                        log.DebugFormat("Frequency: '{0}MHz'", CallInfo.TalkGroupInfo.frequency);
                                    }
                                    else
                                    {
                                        CallInfo.TalkGroupInfo.frequency = rawfreq;
                                        log.DebugFormat("Frequency: '{0}'", CallInfo.TalkGroupInfo.frequency);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //Somehow corrupted call metadata, we can't use this call
                            log.ErrorFormat("Error processing call metadata, comment tag incorrect length");
                            return null;
                        }
                    }
                    else
                    {
                        //Somehow corrupted call metadata, we can't use this call
                        log.ErrorFormat("Error processing call metadata, comment tag was blank");
                        return null;
                    }
                }
                else
                {
                    //Somehow corrupted call metadata, we can't use this call
                    log.ErrorFormat("Error processing call metadata, comment tag was null");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error processing call metadata Error: '{0}'", ex.Message);
                return null;
            }

            // Fields with no matching comment entry stay unset. A comment without a Date: entry
            // leaves StartTime at its default value.
            return CallInfo;
        }

        /// <summary>
        /// Builds a call record from ProScan's tags. AlbumArtist is a pipe-separated list holding
        /// the time, receiver, frequency, voice service, source ID, two source labels and the site.
        /// Title carries the target ID and label, and Artist carries the system ID and a target
        /// tag. Returns null for a missing, empty or unfinished file, a zero duration, a bad start
        /// time or any exception.
        /// </summary>
        RecordingDatabase ProScanDataParse(string CallFilePath)
        {
            RecordingDatabase CallInfo = new RecordingDatabase();
            CallInfo.TalkGroupInfo = new talkgroup();
            CallInfo.TalkGroupInfo.calltype = "1";
            //We don't want an offset in the start position
            CallInfo.StartPosition = 0;

            log.DebugFormat("Started importing call '{0}'", CallFilePath);
            try
            {
                //Check if the changed MP3 file exists
                if (!File.Exists(CallFilePath))
                {
                    log.ErrorFormat("Error importing call, file doesn't exists '{0}'", CallFilePath);
                    return null;
                }

                long FileSize = new System.IO.FileInfo(CallFilePath).Length;

                if (FileSize == 0)
                {
                    log.DebugFormat("Call file size was zero, skipping file {0}", CallFilePath);
                    return null;
                }

                Track track = new Track(CallFilePath, true);

                // A pipe anywhere in AlbumArtist shows that ProScan has written its tags. Without
                // one, the file is left for a later scan.
                if (!track.AlbumArtist.ToLower().Contains("|"))
                {
                    //Tag isn't complete yet this is known issue with ProScan so we'll just wait till it's done
                    log.InfoFormat("Incomplete MetaData, skipping file since ProScan might still be using it. Call Album Artist: '{0}' '{1}'", track.AlbumArtist, CallFilePath);
                    return null;
                }

                //Set the call length
                CallInfo.CallDuration = track.DurationMs / 1000;
                CallInfo.CallDuration = Math.Round(CallInfo.CallDuration, 1, MidpointRounding.AwayFromZero);
                log.DebugFormat("Call Duration: '{0}'", CallInfo.CallDuration);
                // Unlike SDRTrunk, a zero-length ProScan recording is never deleted here. It is
                // skipped on every scan.
                if (CallInfo.CallDuration == 0)
                {
                    log.InfoFormat("Incomplete MetaData, skipping file since ProScan might still be using it. Call Duration was zero '{0}'", CallFilePath);
                    return null;
                }

                string titlefield = track.Title;
                log.DebugFormat("Call Raw Target Title: '{0}'", titlefield);

                if (titlefield != null)
                {
                    // Only a title with exactly one pipe is used. Example: 1234|Fire Main gives
                    // target 1234 and label Fire Main.
                    string[] TargetData = titlefield.Split(new Char[] { '|' });
                    if (TargetData.Length == 2)
                    {
                        CallInfo.TalkGroupInfo.targetid = TargetData[0].Trim();
                        log.DebugFormat("Target ID: '{0}'", CallInfo.TalkGroupInfo.targetid);
                        if (TargetData[1].Length > 0)
                        {
                            // Example: 1234|TGID:1234 gives an empty label, because the text only
                            // repeats the ID. The comparison uses the untrimmed label text and the
                            // trimmed ID.
                            if (TargetData[1] == string.Format("TGID:{0}", CallInfo.TalkGroupInfo.targetid))
                            {
                                CallInfo.TalkGroupInfo.targetlabel = ""; //Disregard ProScan Talkgroup label - Use Trunk Recorder Talkgroup label
                            }
                            else
                            {
                                CallInfo.TalkGroupInfo.targetlabel = TargetData[1].Trim();
                            }

                            log.DebugFormat("Target Label: '{0}'", CallInfo.TalkGroupInfo.targetlabel);
                        }
                    }


                }
                // The default system ID comes from settings and is replaced below when Artist has
                // a non-empty first part. It is also the site fallback further down.
                CallInfo.TalkGroupInfo.systemid = Settings.ProScanRecordingDefaultSystemID;
                log.DebugFormat("System ID: '{0}'", CallInfo.TalkGroupInfo.systemid);


                string RawSystemLabel = track.Artist;
                log.DebugFormat("Call Raw System Label: '{0}'", RawSystemLabel);
                if (RawSystemLabel != null)
                {
                    // Example: an Artist of 5A1|Fire gives system 5A1 and target tag Fire. An
                    // Artist without exactly one pipe keeps the default system and sets no tag.
                    string[] SystemData = RawSystemLabel.Split(new Char[] { '|' });
                    if (SystemData.Length == 2)
                    {
                        if (SystemData[0].Length > 0)
                        {
                            CallInfo.TalkGroupInfo.systemid = SystemData[0].Trim();
                            log.DebugFormat("System ID: '{0}'", CallInfo.TalkGroupInfo.systemid);
                        }

                        if (SystemData[1].Length > 0)
                        {
                            CallInfo.TalkGroupInfo.targettag = SystemData[1].Trim();
                            log.DebugFormat("Target Tag: '{0}'", CallInfo.TalkGroupInfo.targettag);
                        }
                    }
                }

                string RawCallSource = track.AlbumArtist;
                log.DebugFormat("Call Raw Source Title: '{0}'", RawCallSource);

                if (RawCallSource != null)
                {
                    string[] SourceData = RawCallSource.Split(new Char[] { '|' });
                    // Eight or more fields are needed. With fewer, the time, receiver, frequency,
                    // source and site are all left unset and the record is returned as it is.
                    // Fields after the eighth are ignored.
                    if (SourceData.Length >= 8)
                    {
                        //Time
                        //The time is local, so we need to convert to UTC since all system DB entries work in UTC
                        if (SourceData[0].Length > 0)
                        {
                            try
                            {
                                // Parsed as local time and converted to UTC, as for SDRTrunk. An
                                // empty time field leaves StartTime at its default value.
                                CallInfo.StartTime = DateTime.Parse(SourceData[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal).ToUniversalTime();
                                log.DebugFormat("Call Start Time: '{0}'", CallInfo.StartTime);
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("Call Start Time invalid Raw time: '{0}' Error: '{1}'", SourceData[0], ex.Message);
                                // A bad start time rejects the whole call.
                                return null;
                            }
                        }

                        //Receiver
                        if (SourceData[1].Length > 0)
                        {
                            CallInfo.TalkGroupInfo.receiver = SourceData[1].Trim();
                        }
                        else
                        {
                            CallInfo.TalkGroupInfo.receiver = "ProScan";
                        }
                        log.DebugFormat("Receiver: '{0}'", CallInfo.TalkGroupInfo.receiver);

                        //Frequency
                        if (SourceData[2].Length > 0)
                        {
                            CallInfo.TalkGroupInfo.frequency = SourceData[2].Trim();
                            log.DebugFormat("Frequency: '{0}'", CallInfo.TalkGroupInfo.frequency);
                            //LCN is included in the Frequency
                            if (CallInfo.TalkGroupInfo.frequency.Contains("/"))
                            {
                                // Example: 851.0125/3 splits into frequency 851.0125 and LCN 3.
                                // Only a single slash is handled; with more parts, the whole text
                                // stays as the frequency.
                                string[] FrequencyParts = CallInfo.TalkGroupInfo.frequency.Split(new Char[] { '/' });
                                if (FrequencyParts.Length == 2)
                                {
                                    if (FrequencyParts[0].Length > 0)
                                    {
                                        //frequency with slot removed
                                        CallInfo.TalkGroupInfo.frequency = FrequencyParts[0].Trim();
                                        log.DebugFormat("Frequency without slot: '{0}'", CallInfo.TalkGroupInfo.frequency);
                                    }
                                    if (FrequencyParts[1].Length > 0)
                                    {
                                        CallInfo.TalkGroupInfo.lcn = FrequencyParts[1].Trim();
                                        log.DebugFormat("LCN Slot: '{0}'", CallInfo.TalkGroupInfo.lcn);
                                    }
                                }
                            }
                        }

                        //Voice Service
                        if (SourceData[3].Length > 0)
                        {
                            CallInfo.TalkGroupInfo.voiceservice = SourceData[3].Trim();
                            log.DebugFormat("Voice Service: '{0}'", CallInfo.TalkGroupInfo.voiceservice);
                        }

                        //SourceID
                        if (SourceData[4].Length > 0)
                        {
                            CallInfo.TalkGroupInfo.sourceid = SourceData[4].Trim();
                            log.DebugFormat("Source ID: '{0}'", CallInfo.TalkGroupInfo.sourceid);
                        }


                        //Source Label
                        if (SourceData[5].Length > 0)
                        {
                            CallInfo.TalkGroupInfo.sourcelabel = SourceData[5].Trim();
                            log.DebugFormat("Source Label After Lookup: '{0}'", CallInfo.TalkGroupInfo.sourcelabel);
                        }
                        // Field 5 is used when present, and field 6 only when field 5 was empty. A
                        // label that then equals the source ID is blanked just below.
                        if (SourceData[6].Length > 0)
                        {
                            if (CallInfo.TalkGroupInfo.sourcelabel == null)
                            {
                                CallInfo.TalkGroupInfo.sourcelabel = SourceData[6].Trim();
                                log.DebugFormat("Source Label Before Lookup: '{0}'", CallInfo.TalkGroupInfo.sourcelabel);
                            }
                        }

                        if (CallInfo.TalkGroupInfo.sourceid != null && CallInfo.TalkGroupInfo.sourcelabel != null)
                        {
                            if (CallInfo.TalkGroupInfo.sourceid == CallInfo.TalkGroupInfo.sourcelabel)
                            {
                                CallInfo.TalkGroupInfo.sourcelabel = ""; //Disregard ProScan source label becuase it's just the same ID
                                log.DebugFormat("Source Label matches Source ID so it will not be used SourceID: '{0}'", CallInfo.TalkGroupInfo.sourceid);
                            }
                        }

                        //Site ID
                        if (SourceData[7].Length > 0)
                        {
                            CallInfo.TalkGroupInfo.siteid = SourceData[7].Trim();
                            log.DebugFormat("Site ID: '{0}'", CallInfo.TalkGroupInfo.siteid);
                        }
                        else
                        {
                            //If SiteID is blank and targetID equals frequency then use targetID as site ID
                            if (CallInfo.TalkGroupInfo.targetid == CallInfo.TalkGroupInfo.frequency)
                            {
                                // With no site field, a target ID equal to the frequency, after
                                // any slot has been removed, is taken as the site; otherwise the
                                // system ID is used. Example: target 851.0125 with frequency
                                // 851.0125/3 gives site 851.0125.
                                CallInfo.TalkGroupInfo.siteid = CallInfo.TalkGroupInfo.targetid;
                                log.DebugFormat("No Site ID provided, will use Target ID: '{0}'", CallInfo.TalkGroupInfo.siteid);
                            }
                            else
                            {
                                CallInfo.TalkGroupInfo.siteid = CallInfo.TalkGroupInfo.systemid;
                                log.DebugFormat("No Site ID provided, will use System ID: '{0}'", CallInfo.TalkGroupInfo.siteid);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error processing call metadata Error: '{0}'", ex.Message);
                return null;
            }

            return CallInfo;
        }

        /// <summary>
        /// Builds a call record from DSDPlus tags. A DSDP additional field of NUL-separated values
        /// gives the time, frequency, system and site, target, source and system type. The Title
        /// gives labels, tags, the call type and, when it is encoded there, the call length.
        /// Returns null for a missing, empty or unfinished file, too few DSDP fields, a bad start
        /// time or any exception.
        /// </summary>
        RecordingDatabase DSDPlusDataParse(string CallFilePath)
        {
            RecordingDatabase CallInfo = new RecordingDatabase();
            CallInfo.TalkGroupInfo = new talkgroup();
            CallInfo.TalkGroupInfo.calltype = "1";
            //We don't want an offset in the start position
            CallInfo.StartPosition = 0;

            log.DebugFormat("Started importing call '{0}'", CallFilePath);
            try
            {
                //Check if the changed MP3 file exists
                if (!File.Exists(CallFilePath))
                {
                    log.ErrorFormat("Error importing call, file doesn't exists '{0}'", CallFilePath);
                    return null;
                }

                long FileSize = new System.IO.FileInfo(CallFilePath).Length;

                if (FileSize == 0)
                {
                    log.DebugFormat("Call file size was zero, skipping file {0}", CallFilePath);
                    return null;
                }

                Track track = new Track(CallFilePath, true);

                // The DSDP field shows that DSDPlus has finished tagging. Without it, the file is
                // left for a later scan.
                if (!track.AdditionalFields.ContainsKey("DSDP"))
                {
                    //Tag isn't complete yet this is known issue with DSDPlus so we'll just wait till it's done
                    log.InfoFormat("Incomplete MetaData, skipping file since DSDPlus might still be using it. Call Title: '{0}' '{1}'", track.Title, CallFilePath);
                    return null;
                }

                //Set the call length
                CallInfo.CallDuration = track.DurationMs / 1000;
                CallInfo.CallDuration = Math.Round(CallInfo.CallDuration, 1, MidpointRounding.AwayFromZero);
                log.DebugFormat("Call Track Duration: '{0}'", CallInfo.CallDuration);
                // This zero test uses the track length. A length read from the title further down
                // can replace it afterwards.
                if (CallInfo.CallDuration == 0)
                {
                    log.InfoFormat("Incomplete MetaData, skipping file since DSDPlus might still be using it. Call Duration was zero '{0}'", CallFilePath);
                    return null;
                }

                CallInfo.TalkGroupInfo.receiver = "DSDPlus";
                // Voice service is always empty for DSDPlus calls, so the duplicate check compares
                // it as an empty string.
                CallInfo.TalkGroupInfo.voiceservice = "";


                string RawDSDPAdditionalField = track.AdditionalFields["DSDP"];
                log.DebugFormat("Call 'DSDP' field: '{0}'", RawDSDPAdditionalField.Replace("\0", "|"));
                // The fields are split on NUL characters, which the log line above shows as pipes.
                // At least ten fields are needed, and only indexes 1 to 6 are read.
                string[] DSDPData = RawDSDPAdditionalField.Split('\0');
                if (DSDPData.Length >= 10)
                {

                    //Time
                    if (DSDPData[1].Length == 14)
                    {
                        try
                        {
                            //Not using ternaries so it's easier to read
                            string strRegex = @"(\d{4})(\d{2})(\d{2})(\d{2})(\d{2})(\d{2})";
                            string strReplace = @"$1/$2/$3 $4:$5:$6";
                            // Fourteen characters in the form YYYYMMDDhhmmss are rewritten as
                            // YYYY/MM/DD hh:mm:ss before parsing. A 14-character value that is not
                            // all digits is left unchanged, and a parse failure then rejects the
                            // call.
                            string StartTimeString = Regex.Replace(DSDPData[1], strRegex, strReplace);

                            //The time is local, so we need to convert to UTC since all system DB entries work in UTC
                            CallInfo.StartTime = DateTime.Parse(StartTimeString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal).ToUniversalTime();
                            log.DebugFormat("Call Start Time: '{0}'", CallInfo.StartTime);
                        }
                        catch (Exception ex)
                        {
                            log.ErrorFormat("Call Start Time invalid Raw time: '{0}' Error: '{1}'", DSDPData[1], ex.Message);
                            return null;
                        }
                    }
                    else
                    {
                        log.InfoFormat("Incomplete MetaData, skipping file since DSDPlus might still be using it. Incorrect start date and time '{0}'", DSDPData[1]);
                        return null;
                    }


                    //Frequency
                    if (DSDPData[2].Length > 0)
                    {
                        //DSDPlus outputs frequency in Hz we want MHz
                        string rawfreq = DSDPData[2].Trim();

                        //we need to check for the good data time when Frequencey got left out
                        double result = 0;
                        if (double.TryParse(rawfreq, out result))
                        {
                            CallInfo.TalkGroupInfo.frequency = (Convert.ToDouble(rawfreq) / 1000000).ToString("0.00000");
                            log.DebugFormat("Frequency: '{0}MHz'", CallInfo.TalkGroupInfo.frequency);
                        }
                        else
                        {
                            CallInfo.TalkGroupInfo.frequency = rawfreq;
                            log.DebugFormat("Frequency: '{0}'", CallInfo.TalkGroupInfo.frequency);
                        }
                    }

                    // The default system ID from settings, replaced when field 3 holds a
                    // system-site pair.
                    CallInfo.TalkGroupInfo.systemid = Settings.DSDPlusRecordingDefaultSystemID;
                    string RawSiteNameID = DSDPData[3];
                    if(DSDPData[6].Length > 0)
                    {
                        //P25 Phase 1 or Phase 2
                        CallInfo.TalkGroupInfo.systemtype = DSDPData[6].Trim();
                        log.DebugFormat("System Type: '{0}'", CallInfo.TalkGroupInfo.systemtype);
                    }

                    if (DSDPData[3].Length > 0)
                    {
                        log.DebugFormat("Call Raw System & Site: '{0}'", RawSiteNameID);
                        if (RawSiteNameID != null)
                        {
                            // Field 3 must split on '-' into exactly two parts. Example:
                            // T1A2.BEE00-1.3 gives system 1A2BEE00, with the dot removed and the
                            // leading T dropped, and site 1-3, with the dot turned into a dash. A
                            // value with no dash, or with more than one, keeps the default system
                            // and sets no site.
                            string[] SiteData = RawSiteNameID.Split(new Char[] { '-' });
                            if (SiteData.Length == 2)
                            {
                                //SystemID has system type (phase 1 or phase 2) as the first character
                                if (SiteData[0].Length > 0)
                                {
                                    CallInfo.TalkGroupInfo.systemid = SiteData[0].Trim().Replace(".","");
                                    List<string> SystemKeys = new List<string> { "T", "S", "L", "H", "R", "G" };
                                    // Only one leading letter is dropped, and only when it is T,
                                    // S, L, H, R or G.
                                    bool hasKey = SystemKeys.Any(x => CallInfo.TalkGroupInfo.systemid.StartsWith(x));
                                    if (hasKey) { CallInfo.TalkGroupInfo.systemid = CallInfo.TalkGroupInfo.systemid.Substring(1); }
                                    log.DebugFormat("System ID: '{0}'", CallInfo.TalkGroupInfo.systemid);
                                }

                                if (SiteData[1].Length > 0)
                                {
                                    CallInfo.TalkGroupInfo.siteid = SiteData[1].Trim().Replace(".","-");
                                    log.DebugFormat("Site Id: '{0}'", CallInfo.TalkGroupInfo.siteid);
                                }
                            }
                        }
                    }

                    if (DSDPData[4].Length > 0)
                    {
                        CallInfo.TalkGroupInfo.targetid = DSDPData[4].Trim();
                        log.DebugFormat("Target Id: '{0}'", CallInfo.TalkGroupInfo.targetid);
                    }

                    if (DSDPData[5].Length > 0)
                    {
                        CallInfo.TalkGroupInfo.sourceid = DSDPData[5].Trim();
                        log.DebugFormat("Sourceid Id: '{0}'", CallInfo.TalkGroupInfo.sourceid);
                    }
                }
                else
                {
                    //Somehow corrupted call metadata, we can't use this call
                    log.InfoFormat("Incomplete MetaData, skipping file since DSDPlus might still be using it. Incorrect number of DSDP fields '{0}'", DSDPData.Length);
                    return null;
                }

                string RawFileName = track.Title;
                log.DebugFormat("Call Raw Title: '{0}'", RawFileName);

                if (RawFileName != null)
                {
                    //Some Titles can have two tag strings, one for the talkgroup and one for the target tag

                    //Extract out the Target Tag and Label
                    string targetlabel = "";
                    string targettag = "";
                    // The IDs are escaped and may not follow a digit, so that an ID does not match
                    // inside a longer one. The expected form is "<target>[label]_<source>".
                    Regex reg0 = new Regex(string.Format(@"(?<!\d){0}\[(.*)\]_{1}", Regex.Escape(CallInfo.TalkGroupInfo.targetid ?? ""), Regex.Escape(CallInfo.TalkGroupInfo.sourceid ?? "")));
                    // Example title: 170924_30_GC_1234[Fire_Dispatch]_5678[Engine_1], with target
                    // 1234 and source 5678. The capture is Fire_Dispatch, and its underscores
                    // become spaces. The capture is greedy, so it runs to the last ]_5678 in the
                    // title.
                    Match match0 = reg0.Match(RawFileName);
                    if (match0.Success)
                    {
                        log.DebugFormat("Raw Target Label: '{0}'", match0.Groups[1].Value);
                        targetlabel = match0.Groups[1].Value.Trim().Replace("_", " ");

                        //The Trunk Tag comes in brackets prepended to the talkgroup
                        Regex regTargetTag = new Regex(@"\[(.*)\](.*)");
                        // A label such as [County]Fire Dispatch gives tag County and label Fire
                        // Dispatch. Here the capture is greedy and need not start the label, so
                        // the tag runs to the last ] in it.
                        Match matchTargetTag = regTargetTag.Match(targetlabel);
                        if (matchTargetTag.Success)
                        {
                            log.DebugFormat("Raw Target Tag: '{0}'", matchTargetTag.Groups[1].Value);
                            targettag = matchTargetTag.Groups[1].Value.Trim().Replace("_", " ");
                            targetlabel = matchTargetTag.Groups[2].Value.Trim().Replace("_", " "); ;
                        }
                    }

                    CallInfo.TalkGroupInfo.targetlabel = targetlabel;
                    CallInfo.TalkGroupInfo.targettag = targettag;
                    log.DebugFormat("Target Label: '{0}', Target Tag: '{1}'", CallInfo.TalkGroupInfo.targetlabel, CallInfo.TalkGroupInfo.targettag);

                    //Extract out the Source Tag and Label
                    string sourcelabel = "";
                    string sourcetag = "";
                    // In the example, 5678[Engine_1] gives source label Engine 1. This pattern has
                    // no trailing part and a greedy capture, so any text after the source bracket,
                    // up to the last ], is included.
                    Regex reg1 = new Regex(string.Format(@"(?<!\d){0}\[(.*)\]", Regex.Escape(CallInfo.TalkGroupInfo.sourceid ?? "")));
                    Match match1 = reg1.Match(RawFileName);
                    if (match1.Success)
                    {
                        log.DebugFormat("Raw Source Label: '{0}'", match1.Groups[1].Value);
                        sourcelabel = match1.Groups[1].Value.Trim().Replace("_", " ");

                        //The Trunk Tag comes in brackets prepended to the source id
                        Regex regSourceTag = new Regex(@"^\[(.*?)\](.*)");
                        // Unlike the target tag, this tag must start the label and stops at the
                        // first ], so [A]B[C] gives tag A and label B[C].
                        Match matchSourceTag = regSourceTag.Match(sourcelabel);
                        if (matchSourceTag.Success)
                        {
                            log.DebugFormat("Raw Source Tag: '{0}'", matchSourceTag.Groups[1].Value);
                            sourcetag = matchSourceTag.Groups[1].Value.Trim().Replace("_", " ");
                            sourcelabel = matchSourceTag.Groups[2].Value.Trim().Replace("_", " ");
                        }
                    }
                    CallInfo.TalkGroupInfo.sourcelabel = sourcelabel;
                    CallInfo.TalkGroupInfo.sourcetag = sourcetag;
                    log.DebugFormat("Source Label: '{0}', Source Tag: '{1}'", CallInfo.TalkGroupInfo.sourcelabel, CallInfo.TalkGroupInfo.sourcetag);

                    //Determine call type
                    Regex reg2 = new Regex(@"_GC_");
                    // _GC_ sets call type 1 and _PC_ sets 0, and _GC_ is checked first. A title
                    // with neither keeps the initial type 1.
                    Match match2 = reg2.Match(RawFileName);
                    if(match2.Success)
                    {
                        CallInfo.TalkGroupInfo.calltype = "1";
                    }
                    else
                    {
                        Regex reg3 = new Regex(@"_PC_");
                        Match match3 = reg3.Match(RawFileName);
                        if (match3.Success)
                        {
                            CallInfo.TalkGroupInfo.calltype = "0";
                        }
                    }
                    log.DebugFormat("Call Type '{0}'", CallInfo.TalkGroupInfo.calltype);

                    //Extract Call Length
                    Regex reg4 = new Regex(@"^\d{6}_(\d+)_"); //Example 170924_30_GC
                    // The pattern is six digits, an underscore, then the length in whole seconds:
                    // in 170924_30_GC the length is 30, which replaces the track duration. A title
                    // without this start, or with a number that does not parse, falls back to the
                    // track length.
                    Match match4 = reg4.Match(RawFileName);
                    if(match4.Success)
                    {
                        string RawLength = match4.Groups[1].Value.Trim();

                        double result = 0;
                        if (double.TryParse(RawLength, out result))
                        {
                            //Use the call length encoded in the title
                            CallInfo.CallDuration = Convert.ToDouble(RawLength);
                            log.DebugFormat("CallDuration from Title: '{0} sec'", CallInfo.CallDuration);
                        }
                        else
                        {
                            //Failed to parse Call length so default to track length
                            CallInfo.CallDuration = track.DurationMs / 1000;
                            log.DebugFormat("CallDuration from Track: '{0} sec'", CallInfo.CallDuration);
                        }
                    }
                    else
                    {
                        //Failed to parse Call length so default to track length
                        CallInfo.CallDuration = track.DurationMs / 1000;
                        log.DebugFormat("CallDuration from Track: '{0} sec'", CallInfo.CallDuration);
                    }

                    //Round Call length to one decimal point
                    CallInfo.CallDuration = Math.Round(CallInfo.CallDuration, 1, MidpointRounding.AwayFromZero);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error processing call metadata Error: '{0}'", ex.Message);
                return null;
            }

            // A null Title leaves the labels, tags and call type unset and keeps the rounded track
            // duration.
            return CallInfo;
        }


        /// <summary>
        /// Clears the importing flag, asks every busy worker to cancel, turns off each active
        /// watcher and removes its handlers, then stops all three watchdogs. Cancellation is only a
        /// request: a running scan sees it before its next file. The handlers are removed because
        /// Start adds them again whenever a watcher is not raising events; a second copy would scan
        /// twice for each event.
        /// </summary>
        public void Stop()
        {
            CallStreams.AppWindow.IsCallImporting = false;
            if (CallImportSDRTrunkBW != null)
            {
                if (CallImportSDRTrunkBW.IsBusy)
                {
                    log.Debug(String.Format("Stopping SDRTrunk call recording import thread"));
                    CallImportSDRTrunkBW.CancelAsync();
                }
            }

            if (CallImportSDRTrunkWatcher != null)
            {
                if (CallImportSDRTrunkWatcher.EnableRaisingEvents)
                {
                    log.Info("Stopping SDRTrunk Call recording import watcher");
                    CallImportSDRTrunkWatcher.EnableRaisingEvents = false;
                    // A new delegate for the same method on the same instance is equal to the one
                    // that was added, so -= removes it. Removing Created when it was never added
                    // does nothing.
                    CallImportSDRTrunkWatcher.Changed -= new FileSystemEventHandler(CallDataSDRTrunkChanged);
                    CallImportSDRTrunkWatcher.Created -= new FileSystemEventHandler(CallDataSDRTrunkChanged);
                }
            }

            if (CallImportProScanBW != null)
            {
                if (CallImportProScanBW.IsBusy)
                {
                    log.Debug(String.Format("Stopping ProScan call recording import thread"));
                    CallImportProScanBW.CancelAsync();
                }
            }

            if (CallImportProScanWatcher != null)
            {
                if (CallImportProScanWatcher.EnableRaisingEvents)
                {
                    log.Info("Stopping ProScan Call recording import watcher");
                    CallImportProScanWatcher.EnableRaisingEvents = false;
                    CallImportProScanWatcher.Changed -= new FileSystemEventHandler(CallDataProScanChanged);
                    CallImportProScanWatcher.Created -= new FileSystemEventHandler(CallDataProScanChanged);
                }
            }

            if (CallImportDSDPlusBW != null)
            {
                if (CallImportDSDPlusBW.IsBusy)
                {
                    log.Debug(String.Format("Stopping DSDPlus call recording import thread"));
                    CallImportDSDPlusBW.CancelAsync();
                }
            }

            if (CallImportDSDPlusWatcher != null)
            {
                if (CallImportDSDPlusWatcher.EnableRaisingEvents)
                {
                    log.Info("Stopping DSDPlus Call recording import watcher");
                    CallImportDSDPlusWatcher.EnableRaisingEvents = false;
                    CallImportDSDPlusWatcher.Changed -= new FileSystemEventHandler(CallDataDSDPlusChanged);
                    CallImportDSDPlusWatcher.Created -= new FileSystemEventHandler(CallDataDSDPlusChanged);
                    CallImportDSDPlusWatcher.Renamed -= new RenamedEventHandler(CallDataDSDPlusRenamed);
                }
            }
            // The watchdogs are stopped whatever their state. Start arms them again only if their
            // alerts are enabled.
            NoCallSDRTrunkWatchdog.Stop();
            NoCallProScanWatchdog.Stop();
            NoCallDSDPlusWatchdog.Stop();
        }

        /// <summary>
        /// Raised each time any source's worker finishes DoWork. e.Cancelled is true when DoWork
        /// set Cancel after a cancelled scan. Exceptions caught inside DoWork never appear in
        /// e.Error.
        /// </summary>
        public void Thread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == true)
            {
                log.Debug(string.Format("Background thread canceled"));
            }
            else if (e.Error != null)
            {
                log.Error(string.Format("Background thread error: {0}", e.Error.Message));
            }

            // Every call upload still flagged Starting is cleared, and CallStreams.Start is called
            // once for each such upload. With three workers, the first one to finish does this
            // work and later completions find no flags set, unless new ones appeared.
            foreach (CallUpload CallUpload in CallStreams.CallUploads.Values)
            {
                if (CallUpload.Starting == true)
                {
                    CallUpload.Starting = false;
                    CallStreams.Start();
                }
            }
        }

        /// <summary>
        /// Reports a file as locked when it cannot be opened for reading with no sharing, which
        /// fails while any other handle holds it. Any IOException counts as locked, including a
        /// missing file. Other exceptions, such as access denied, are passed to the caller. The
        /// stream is closed at once, so the check itself leaves no lock behind.
        /// </summary>
        protected virtual Boolean IsFileLocked(FileInfo file)
        {
            try
            {
                using (System.IO.FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }
    }
}
