/*
 * Plain data holders for the recorder: metadata for one call, an audio input device with its
 * receiver labels, a numbered set of selected calls, and an MP3 writer paired with its file name
 * and position. The call metadata decides its own serialization through ShouldSerialize methods.
 * Among the properties that have such a method, only CallText is emitted.
 */
using NAudio.Lame;
using NAudio.Wave;
using System;
using System.Collections.Generic;

namespace Trunking_Recorder
{
    public class RecordingDatabase
    {
        public int SeqNo { get; set; }

        public long CallID { get; set; }
                
        public string CallText { get; set; }
	    
        public double StartPosition { get; set; }
		
		public string Filename { get; set; }	
	
		public talkgroup TalkGroupInfo { get; set; }

        public DateTime StartTime { get; set; }
		
		public double CallDuration { get; set; } = 0;

		public int RecordingDeviceNumber { get; set; }

        public TimeSpan StartPositionSec { get; set; }

        /// <summary>
        /// Whole seconds from 1970-01-01 to StartTime, ignoring StartTime's Kind; for example,
        /// 1970-01-01 00:01:30.4 gives 90. Math.Round uses banker's rounding, so an exact .5 goes
        /// to the even second.
        /// </summary>
        public double StartTimeEpoch
        {
            get { return  Math.Round((StartTime - new DateTime(1970, 1, 1)).TotalSeconds,0);}
        }

        /// <summary>
        /// Serializers that follow the ShouldSerializeX convention skip SeqNo, as they do every
        /// member whose method below returns false.
        /// </summary>
        public bool ShouldSerializeSeqNo()
        {
            return false;
        }

        public bool ShouldSerializeCallID()
        {
            return false;
        }

        public bool ShouldSerializeCallText()
        {
            return true;
        }
        public bool ShouldSerializeStartPosition()
        {
            return false;
        }
        public bool ShouldSerializeFilename()
        {
            return false;
        }

        public bool ShouldSerializeRecordingDeviceNumber()
        {
            return false;
        }
        public bool ShouldSerializeStartTimeEpoch()
        {
            return false;
        }
    }
    public class AudioStream
    {
        public int DeviceNumber { get; set; }
        public string VoiceReceiver { get; set; }
        public string VoiceReceiverVCO { get; set; }
        public WaveIn AudioWaveIn { get; set; }
    }

    public class CallCollection
    {
        public int TotalCalls { get; set; }

        public Dictionary<int, RecordingDatabase> SelectedCalls { get; set; }
    }
    public class MP3Writer
    { 
        public LameMP3FileWriter MP3FileWriter { get; set; }
        public string Filename { get; set; }
        public long Position { get; set; }
    }
}
