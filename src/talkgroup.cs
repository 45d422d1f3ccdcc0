/*
 * Holds the state of one call: receiver, frequency, targets, source, system and site, plus
 * recording flags. The single-value target properties read and write the first entry of
 * CallTargets, and the list properties join the values of every entry. The ShouldSerialize methods
 * keep computed and runtime-only values out of serializers that follow that naming pattern. Target
 * data is therefore written through the CallTargets field.
 */
using System;
using System.Collections.Generic;

namespace Trunking_Recorder
{
    public class talkgroup
    {
        public string action { get; set; }
        public string receiver { get; set; }
        public string receiverstream { get; set; }
        public int receiverVCO { get; set; }
        public string frequency { get; set; }
        /// <summary>
        /// With no targets, the getter returns null and the setter adds a new target that has only
        /// this value set.
        /// </summary>
        public string targetid { get { if (CallTargets.Count > 0) { return CallTargets[0].targetid; } else { return null; }  } set { if (CallTargets.Count > 0) { CallTargets[0].targetid = value; return; } else { CallTarget calltarget = new CallTarget(); calltarget.targetid = value; CallTargets.Add(calltarget); } } }
        /// <summary>
        /// Each id is compared with the whole string built so far. For targets "100" and "200", the
        /// first is skipped because it equals "100", and the second gives "100, 200". With no
        /// targets, the result is null.
        /// </summary>
        public string targetidlist { get { string TargetList = targetid; foreach (CallTarget calltarget in CallTargets) { if (TargetList != calltarget.targetid) TargetList += string.Format(", {0}", calltarget.targetid); } return TargetList; } }
        /// <summary>
        /// Setting a label on an empty list creates a target whose id is null.
        /// </summary>
        public string targetlabel { get { if (CallTargets.Count > 0) { return CallTargets[0].targetlabel; } else { return null; } } set { if (CallTargets.Count > 0) { CallTargets[0].targetlabel = value; return; } else { CallTarget calltarget = new CallTarget(); calltarget.targetlabel = value; CallTargets.Add(calltarget); } } }
        public string targettag { get { if (CallTargets.Count > 0) { return CallTargets[0].targettag; } else { return null; } } set { if (CallTargets.Count > 0) { CallTargets[0].targettag = value; return; } else { CallTarget calltarget = new CallTarget(); calltarget.targettag = value; CallTargets.Add(calltarget); } } }
        public string targetlabellist { get { string TargetList = targetlabel; foreach (CallTarget calltarget in CallTargets) { if (TargetList != calltarget.targetlabel) TargetList += string.Format(", {0}", calltarget.targetlabel); } return TargetList; } }
        public string sourceid { get; set; }
        public string sourcelabel { get; set; }
        public string sourcetag { get; set; }
        public string lcn { get; set; }
        public string voiceservice { get; set; }
        public string systemid { get; set; }
        public string systemlabel { get; set; }
        public string systemtype { get; set; }
        public string siteid { get; set; }
        public string sitelabel { get; set; }
        public int duplicate { get; set; }
        public string calltype { get; set; }
        /// <summary>
        /// For targetid "100", siteid "3" and systemid "7", this gives "100-3-7", or "100-3-7-2"
        /// when duplicate is 2. It is null while there is no target id.
        /// </summary>
        public string calltargetid { get { if (targetid != null) { if (duplicate > 0) { return string.Format("{0}-{1}-{2}-{3}", targetid, siteid, systemid, duplicate); } else { return string.Format("{0}-{1}-{2}", targetid, siteid, systemid); } } else { return null; } } }


        public bool isrecording { get; set; }
        public string recordinglength { get; set; }
        public DateTime ParkTime { get; set; }
        /// <summary>
        /// Every ShouldSerialize method below returns false, so that property is never written.
        /// </summary>
        public bool ShouldSerializeaction()
        {
            return false;
        }
        public bool ShouldSerializeisrecording()
        {
            return false;
        }
        public bool ShouldSerializeParkTime()
        {
            return false;
        }
        public bool ShouldSerializereceiverstream()
        {
            return false;
        }
        public bool ShouldSerializerecordinglength()
        {
            return false;
        }
        public bool ShouldSerializetargetidlist()
        {
            return false;
        }
        public bool ShouldSerializetargetlabellist()
        {
            return false;
        }
        public bool ShouldSerializetargetid()
        {
            return false;
        }
        public bool ShouldSerializetargetlabel()
        {
            return false;
        }
        public bool ShouldSerializetargettag()
        {
            return false;
        }
        public bool ShouldSerializecalltargetid()
        {
            return false;
        }
        public bool ShouldSerializeduplicate()
        {
            return false;
        }

        /// <summary>
        /// It is initialized here so the target properties can read Count on a new instance.
        /// </summary>
        public List<CallTarget> CallTargets = new List<CallTarget>();

        /// <summary>
        /// MemberwiseClone copies field values only, so the copy shares this CallTargets list.
        /// Setting targetid on the copy also changes the original.
        /// </summary>
        public  talkgroup CreateShallowCopy(talkgroup inputtalkgroup)
        {
            return (talkgroup)inputtalkgroup.MemberwiseClone();
        }
    }
}
