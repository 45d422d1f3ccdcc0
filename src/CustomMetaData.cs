using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Trunking_Recorder
{
    internal class CustomMetaData
    {
        // Summary:
        //       Generate meta data from talkgroup info using provided format
        public String GetCustomMetadata(talkgroup talkgroupinfo, string CustomMetaDataFormat, Boolean FilterFolderChar, DateTime CallStartDate)
        {
            // Default when stream 1 is absent is zero, so a %streamcount placeholder with no
            // threshold still prints "0".
            int intStreamQueueCount = 0;
            if (CallStreams.Streams.ContainsKey(1))
            {
                intStreamQueueCount = CallStreams.Streams[1].Calls().Length;
            }
            // The stream queue count is taken once here, so the template reflects the queue length
            // at the moment of the call.
            return GetCustomMetadata(talkgroupinfo, CustomMetaDataFormat, FilterFolderChar, intStreamQueueCount, CallStartDate);
        }

        // Summary:
        //       Generate meta data from talkgroup info using provided format
        public String GetCustomMetadata(talkgroup talkgroupinfo, string CustomMetaDataFormat, bool FilterFolderChar, int StreamQueueCount, DateTime CallStartDate)
        {
            // A null talkgroup yields an empty string rather than a partial template.
            if (talkgroupinfo != null)
            {
                // Using UTC time
                DateTime tgStartDate = TimeSynch.UtcNow;

                // Use call start time if specified
                if (CallStartDate != DateTime.MinValue) tgStartDate = CallStartDate;

                // Calc unix time
                TimeSpan t = tgStartDate - new DateTime(1970, 1, 1);
                // Seconds since 1970 measured from tgStartDate as given, with no zone conversion,
                // truncated to int. Example: 1,700,000,000.9 seconds becomes 1700000000.
                int tgStartUnixTime = (int)t.TotalSeconds;

                // Replace system id, call type and target id/label if multiple target id/label is detected
                string tgVoiceType = talkgroupinfo.voiceservice;
                // Null is mapped to empty so the dictionary lookup below does not throw on a null
                // key.
                if (tgVoiceType == null)
                {
                    tgVoiceType = "";
                }
                if (CallAudioTypes.Voice.ContainsKey(tgVoiceType))
                {
                    // Indexes with the raw field rather than tgVoiceType; the ContainsKey check
                    // above only passes for a non-null value, so this is reached only when the two
                    // are equal.
                    tgVoiceType = CallAudioTypes.Voice[talkgroupinfo.voiceservice];
                }
                string tgCallType = talkgroupinfo.calltype;
                if (tgCallType == null)
                {
                    tgCallType = "";
                }
                if (CallTypes.Voice.ContainsKey(tgCallType))
                {
                    tgCallType = CallTypes.Voice[talkgroupinfo.calltype];
                }
                // Callsign meta data
                string tgStationLabel = talkgroupinfo.targetlabel;
                string tgStationId = talkgroupinfo.targetid;
                string tgStationTag = talkgroupinfo.targettag;
                string tgSourceLabel = talkgroupinfo.sourcelabel;





                // Setup for multi-station calls
                if (talkgroupinfo.calltype == "2")
                {
                    List<string> tgStationIds = new List<string> { tgStationId };
                    foreach (CallTarget target in talkgroupinfo.CallTargets)
                    {
                        // Each id already joined is skipped, the first target's among them.
                        if (!tgStationIds.Contains(target.targetid)) //filter out any duplicate id's, sometimes missing in type 2 calls
                        {
                            tgStationIds.Add(target.targetid);
                            // Trim removes only leading and trailing spaces of ", id", so a blank
                            // target id leaves a trailing comma.
                            tgStationId += string.Format(", {0}", target.targetid).Trim();
                            tgStationLabel += string.Format(", {0}", target.targetlabel).Trim();
                            tgStationTag += string.Format(", {0}", target.targettag).Trim();
                        }
                    }
                }

                //failsafe to 60 chars for fields because of standard server field lengths
                if (tgStationLabel != null)
                {
                    // Truncation happens after the multi-target join, so a long list is cut off
                    // mid-entry at 60 characters.
                    if (tgStationLabel.Length > 60)
                    {
                        tgStationLabel = tgStationLabel.Substring(0, 60);
                    }
                }
                if (tgStationTag != null)
                {
                    if (tgStationTag.Length > 60)
                    {
                        tgStationTag = tgStationTag.Substring(0, 60);
                    }
                }
                if (tgSourceLabel != null)
                {
                    if (tgSourceLabel.Length > 60)
                    {
                        tgSourceLabel = tgSourceLabel.Substring(0, 60);
                    }
                }

                // Fix for queue count placeholder
                string streamQueueCountTxt = "";
                int streamQueueCountNumPlaceHolder = 0;
                // Captures up to three digits after %streamcount as a minimum queue count.
                // Example: "%streamcount2" prints the count only when it is 2 or more.
                Regex streamCountPlaceholder = new Regex(@"%streamcount(\d{0,3})", RegexOptions.IgnoreCase);

                if (streamCountPlaceholder.IsMatch(CustomMetaDataFormat))
                {
                    Match match = streamCountPlaceholder.Match(CustomMetaDataFormat);

                    int dummyConvert = 0;
                    // The empty group (no digits) fails TryParse, which leaves the threshold at 0.
                    if (Int32.TryParse(match.Groups[1].Value, out dummyConvert))
                    {
                        streamQueueCountNumPlaceHolder = System.Convert.ToInt32(match.Groups[1].Value);
                    }
                }
                // Below the threshold the text stays empty, so the placeholder and any surrounding
                // braces are stripped.
                if (StreamQueueCount >= streamQueueCountNumPlaceHolder)
                {
                    streamQueueCountTxt = StreamQueueCount.ToString();
                }

                //Create a dictionary of all the place holders, default values and output values
                // Strip out blank meta data when provided in parentheses: ex: {tgName: %tgname}
                var MetaDataPlaceholders = new Dictionary<string, string>
	            {
                    { "%tgtname", tgStationLabel?.Trim() },
                    { "%tgtid", tgStationId?.Trim() },
                    { "%tgttag", tgStationTag?.Trim() },
                    { "%srcname", tgSourceLabel?.Trim() },
                    { "%srcid", talkgroupinfo.sourceid?.Trim() },
                    { "%srctag", talkgroupinfo.sourcetag?.Trim() },
                    { "%freq", talkgroupinfo.frequency?.Trim() },
                    { "%receivervco", talkgroupinfo.receiverVCO.ToString()?.Trim() },
                    { "%receiver", talkgroupinfo.receiver?.Trim() },
                    { "%lcn", talkgroupinfo.lcn?.Trim() },
                    { "%siteid", talkgroupinfo.siteid?.Trim() },
                    { "%sitelabel", talkgroupinfo.sitelabel?.Trim() },
                    { "%sysid", talkgroupinfo.systemid?.Trim() },
                    { "%syslabel", talkgroupinfo.systemlabel?.Trim() },
                    { "%systype", talkgroupinfo.systemtype?.Trim() },
                    { "%voice", tgVoiceType?.Trim() },
                    { "%calltype", tgCallType?.Trim() },
                    { "%utime", tgStartUnixTime.ToString() },
                    { "%day", tgStartDate.ToLocalTime().ToString("dd") },
                    { "%month", tgStartDate.ToLocalTime().ToString("MM") },
                    { "%year", tgStartDate.ToLocalTime().ToString("yyyy") },
                    { "%12hoursingle", tgStartDate.ToLocalTime().ToString("hh").TrimStart(new char[] { '0' }) },
                    { "%12hour", tgStartDate.ToLocalTime().ToString("hh") },
                    { "%24hour", tgStartDate.ToLocalTime().ToString("HH") },
                    { "%minute", tgStartDate.ToLocalTime().ToString("mm") },
                    { "%second", tgStartDate.ToLocalTime().ToString("ss") },
                    { "%am-pm", tgStartDate.ToLocalTime().ToString("tt") },
                    { "%timezone", tgStartDate.ToLocalTime().ToString("zz") },
                    { @"%streamcount\d{0,3}", streamQueueCountTxt }
	            };

                // Now replace all the values in the output file format with the placeholders
                // If a value is missing, just remove the placeholder.
                foreach (var item in MetaDataPlaceholders)
                {
                    //simple placeholder search regex
                    Regex rgxTGMetaDataPlaceholder = new Regex(item.Key, RegexOptions.IgnoreCase);
                    //complex placeholder search regex for location with saved placeholder to substitute or array of text
                    // ex: {a%tgname` `}pre {%tgname_second}{`blah%tgname_third` `%tgname_fourth}post}
                    Regex rgxTGMetaDataPlaceholderSpecialization = new Regex(string.Format(@"\{{([^\{{\}}]*?){0}([^\}}\{{]*?)\}}", item.Key), RegexOptions.IgnoreCase);
                    //Get replace value from the dictionary
                    String strReplaceValue = "";
                    // Null values (missing talkgroup fields) are treated as empty and take the
                    // removal path.
                    if (item.Value != null)
                    {
                        // "$" is doubled so the regex replacement writes it as it is
                        strReplaceValue = item.Value.Replace("$", "$$");
                    }
                    //strip out the placeholder if no data
                    if (strReplaceValue.Length == 0)
                    {
                        //if the value was found like {test-%tgname-long} then strip out the {}'s as well.
                        if (rgxTGMetaDataPlaceholderSpecialization.IsMatch(CustomMetaDataFormat))
                        {
                            // Removes the whole {prefix%key suffix} group so literal text around a
                            // missing value disappears with it.
                            CustomMetaDataFormat = (rgxTGMetaDataPlaceholderSpecialization.Replace(CustomMetaDataFormat, ""));
                        }
                        //simple replace of only placeholders
                        else
                        {
                            // Replacing with the empty value deletes the bare placeholder.
                            CustomMetaDataFormat = (rgxTGMetaDataPlaceholder.Replace(CustomMetaDataFormat, strReplaceValue));
                        }
                    }
                    else //we found some data to populate the placeholders
                    {
                        //get all curly brackets with any prefix, any suffix, and the placeholder in the center
                        if (rgxTGMetaDataPlaceholderSpecialization.IsMatch(CustomMetaDataFormat))
                        {
                            // Keys act as regex patterns and are applied in dictionary order with
                            // no word boundary. Because "%tgtname" comes before shorter keys and
                            // "%receivervco" before "%receiver", the longer names are consumed
                            // first.
                            CustomMetaDataFormat = (rgxTGMetaDataPlaceholderSpecialization.Replace(CustomMetaDataFormat, @"${1}"+ strReplaceValue+ @"${2}"));
                        }
                        //simple replace of only placeholders
                        else
                        {
                            CustomMetaDataFormat = (rgxTGMetaDataPlaceholder.Replace(CustomMetaDataFormat, strReplaceValue));
                        }
                    }
                }
                //strip all invalid folder characters
                if (FilterFolderChar)
                {
                    // The extended filter also turns '/' and ':' into '_', so templates that must
                    // keep a path separator or a drive colon should not set this.
                    CustomMetaDataFormat = FileProcessing.FilterFolderPath(CustomMetaDataFormat, true);
                }
                return CustomMetaDataFormat;
            }
            else
            {
                return "";
            }
        }
    }
}
