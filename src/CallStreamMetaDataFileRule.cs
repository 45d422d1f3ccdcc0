/*
 * Validates a call stream's metadata file path for a WPF binding. It reads the CallStreamSetting
 * behind the binding and accepts a null path outright. Otherwise it checks the length against Min
 * and Max, rejects a path that another entry in Settings.CallStreamsSettings already uses
 * (ignoring case), and for rooted paths requires the containing folder to exist. Each check
 * returns at its first failure, so the user sees one message at a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Controls;
using System.Windows.Data;
using static Trunking_Recorder.Settings;



namespace Trunking_Recorder
{
    public class CallStreamMetaDataFileRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;
        public CallStreamMetaDataFileRule()
        {

        }

        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Name { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            
            int charCount = 0;
            // The value is cast to a BindingExpression rather than read as typed text. This only
            // works at a validation step that hands over the binding expression, and the path is
            // then read from the bound item.
            BindingExpression be = (BindingExpression)value;
            CallStreamSetting cs = (CallStreamSetting)be.DataItem;
            // Unlike the other rules here, a null path counts as valid.
            if (cs.MetaDataFile!=null)
            {
                try
                {
                    charCount = cs.MetaDataFile.Length;
                }
                catch (Exception e)
                {
                    return new ValidationResult(false, "Illegal characters or " + e.Message);
                }

                // With Min 1 and Max 260, an empty path fails here and a 12-character path goes on
                // to the duplicate check.
                if ((charCount < Min) || (charCount > Max))
                {
                    return new ValidationResult(false, string.Format("Please enter a valid {0} description.", Name));
                }
                else
                {
                    int NameCount = 0;
                    foreach (CallStreamSetting c in Settings.CallStreamsSettings)
                    {
                        if (c.MetaDataFile !=null && cs.MetaDataFile!=null)
                        {
                            if (c.MetaDataFile.ToLower() == cs.MetaDataFile.ToLower() && cs.MetaDataFile.Length > 0) { NameCount++; }
                        }
                    }
                    // The item being validated normally sits in the same collection and matches
                    // itself, so one match is expected and only a second marks a duplicate.
                    if (NameCount > 1)
                    {
                        return new ValidationResult(false, string.Format("Duplicate {0} description.", Name));
                    }
                    // Relative paths skip the folder check. An empty path is not rooted. The Path
                    // calls throw on characters that are illegal in a path.
                    try
                    {
                        if (Path.IsPathRooted(cs.MetaDataFile))
                        {
                            if (cs.MetaDataFile.Length>0)
                            {
                                if (!Directory.Exists(Path.GetDirectoryName(cs.MetaDataFile))) 
                                {
                                    return new ValidationResult(false, string.Format("{0} folder must exist", Name));
                                }

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        return new ValidationResult(false, "Illegal characters or " + e.Message);
                    }
                    return new ValidationResult(true, null);
                }

            }
            else
            {
                return new ValidationResult(true, null);
            }
        }
    }
}
