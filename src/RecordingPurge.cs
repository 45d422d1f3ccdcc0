using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using log4net;
using Microsoft.Win32;
using Trunking_Recorder.Database;

namespace Trunking_Recorder
{
    /// <summary>
    /// Deletes old calls and their audio once a day at the set hour.
    /// </summary>
    public static class RecordingPurge
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static Timer timer;

        static RecordingPurge()
        {
            // The interval is set from the purge hour when the timer is reset or started
            timer = new Timer();
            timer.Elapsed += (s, e) =>
            {
                // Update the interval so it fires at the same hour each day
                timer.Interval = GetSleepTime();
                OnDayChanged();
            };
            SystemEvents.TimeChanged += OnSystemTimeChanged;
        }

        public static event EventHandler<EventArgs> DayChanged;

        public static bool Subsribed()
        {
            return DayChanged != null;
        }

        // Recompute the interval after the purge hour changed
        public static void ResetTimer()
        {
            timer.Interval = GetSleepTime();
        }

        public static void StartTimer()
        {
            timer.Interval = GetSleepTime();
            timer.Start();
        }

        public static void StopTimer()
        {
            timer.Stop();
        }

        private static double GetSleepTime()
        {
            return GetSleepTime(Settings.SelectedRecordingPurgeTime.Rate, TimeSynch.Now);
        }

        // Milliseconds from Now to one second past the next purge hour (0-23), today if still ahead, else tomorrow
        private static double GetSleepTime(int Hour, DateTime Now)
        {
            DateTime PurgeTime = Now.Date.AddHours(Hour);
            if (PurgeTime <= Now)
            {
                PurgeTime = PurgeTime.AddDays(1);
            }
            return (PurgeTime - Now).TotalMilliseconds + 1000;
        }

        private static void OnDayChanged()
        {
            DayChanged?.Invoke(null, null);
        }

        private static void OnSystemTimeChanged(object sender, EventArgs e)
        {
            timer.Interval = GetSleepTime();
        }

        /// <summary>
        /// Deletes the calls older than the days to keep of each enabled talkgroup (Type 0 or 1) or system (Type 2) purge
        /// member, then the audio files (and their subtitles) no remaining call uses, then, when set, the labels no call
        /// uses. Errors are thrown to the caller.
        /// </summary>
        public static void Purge()
        {
            log.InfoFormat("Starting recording purge");
            int Calls = 0;
            foreach (Settings.CallPurgeSetting PurgeSetting in Settings.CallPurgeSettings.Where(p => p.Enabled))
            {
                // 0 days to keep (the value of a member never set) keeps its calls
                foreach (Settings.DBTalkgroup Member in PurgeSetting.GroupMembers.Where(m => m.enabled && m.daystokeep > 0))
                {
                    Calls += Manager.StagePurgeCalls(Member.systemid, PurgeSetting.Type == 2 ? null : Member.targetid, Member.daystokeep);
                }
            }

            int Files = 0;
            foreach (string Filename in Manager.SelectPurgeCallFiles())
            {
                string AudioFile = Path.Combine(Settings.AudioOutputFolder, Filename);
                try
                {
                    File.Delete(AudioFile);
                    // The subtitles are written beside the audio as "<file>.srt"
                    File.Delete(AudioFile + ".srt");
                    Files++;
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error deleting purged audio file '{0}': '{1}'", AudioFile, ex.Message);
                }
            }
            Manager.ClearPurgeCalls();
            log.InfoFormat("Recording purge deleted {0} calls and {1} audio files", Calls, Files);

            if (Settings.RecordingPurgeMetaEnabled)
            {
                log.InfoFormat("Recording purge deleted {0} talkgroups, {1} sites, {2} systems and {3} users no call uses", Manager.PurgeGroups(), Manager.PurgeSites(), Manager.PurgeSystems(), Manager.PurgeUsers());
            }
        }

        /// <summary>
        /// Deletes the files in the audio_export subfolder of the audio folder older than the given days.
        /// </summary>
        public static void DeleteExportAudio(string Folder, int Days)
        {
            string ExportFolder = Path.Combine(Folder, "audio_export");
            if (!Directory.Exists(ExportFolder))
            {
                return;
            }
            foreach (FileInfo ExportFile in new DirectoryInfo(ExportFolder).GetFiles().Where(f => f.LastWriteTime < TimeSynch.Now.AddDays(-Days)))
            {
                try
                {
                    ExportFile.Delete();
                    log.DebugFormat("Deleted old export audio file '{0}'", ExportFile.FullName);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error deleting export audio file '{0}': '{1}'", ExportFile.FullName, ex.Message);
                }
            }
        }
    }
}
