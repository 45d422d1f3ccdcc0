using System;
using System.IO;

namespace Trunking_Recorder
{
    /// <summary>
    /// Names the audio file of a call.
    /// </summary>
    public static class CallAudioOutput
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the file's path relative to the audio output folder, without extension, with its
        /// folders created; null when the name can't be made (the callers then ask for the default).
        /// UseDefaultNaming false takes the custom audio filename format when that is enabled.
        /// The default name is "yyyy-MM-dd\system_target", with "_HHmmss" of the call start added
        /// unless RecordingFormat is Continuous, whose file must keep one name for a target all day.
        /// </summary>
        public static string CreateFile(RecordingDatabase CallInfo, bool UseDefaultNaming, int RecordingFormat)
        {
            try
            {
                // A call that has not started yet (live recording) is named for now
                DateTime start = CallInfo.StartTime == DateTime.MinValue ? TimeSynch.UtcNow : CallInfo.StartTime;
                string name;
                if (!UseDefaultNaming && Settings.CustomAudioFilenameEnabled && !string.IsNullOrEmpty(Settings.CustomAudioFilenameFormat))
                {
                    name = new CustomMetaData().GetCustomMetadata(CallInfo.TalkGroupInfo, Settings.CustomAudioFilenameFormat, true, CallInfo.StartTime);
                    if (name.Trim().Length == 0)
                    {
                        log.ErrorFormat("Custom audio filename format '{0}' gave an empty name", Settings.CustomAudioFilenameFormat);
                        return null;
                    }
                }
                else
                {
                    name = FileProcessing.FilterFilename(string.Format("{0}_{1}", CallInfo.TalkGroupInfo.systemid, CallInfo.TalkGroupInfo.targetid));
                    if (RecordingFormat != Recording.ContinuousFormat)
                    {
                        name += start.ToLocalTime().ToString("_HHmmss");
                    }
                    name = Path.Combine(start.ToLocalTime().ToString("yyyy-MM-dd"), name);
                }

                string folder = Path.GetDirectoryName(Path.Combine(Settings.AudioOutputFolder, name));
                Directory.CreateDirectory(folder);
                return name;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error creating audio filename: {0}", ex.Message);
                return null;
            }
        }
    }
}
