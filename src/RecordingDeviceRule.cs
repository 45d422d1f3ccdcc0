/*
 * Validates a recording device's sound card name for a WPF binding. It reads the RecordingDevice
 * behind the binding and the device list of a Configure instance shared through a static property
 * that must be set first. Null and out-of-range names fail with the same message, and a name
 * matching another device in Configure.VoiceRecordingDevices fails as a duplicate.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;


namespace Trunking_Recorder
{
    public class RecordingDeviceRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;
        private static Configure _Configure;
        public static Configure Configure { get => _Configure; set => _Configure = value; }
        public RecordingDeviceRule()
        {

        }

        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Name { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int charCount = 0;
            BindingExpression be = (BindingExpression)value;
            RecordingDevice rd = (RecordingDevice)be.DataItem;
            if (rd.SoundCardName != null)
            {
                try
                {
                    charCount = rd.SoundCardName.Length;
                }
                catch (Exception e)
                {
                    return new ValidationResult(false, "Illegal characters or " + e.Message);
                }

                // With Min 1 and Max 32, an empty name is caught here.
                if ((charCount < Min) || (charCount > Max))
                {
                    return new ValidationResult(false, string.Format("Please enter a valid {0} name.", Name));
                }
                else
                {
                    int NameCount = 0;
                    foreach (RecordingDevice r in Configure.VoiceRecordingDevices)
                    {
                        // The comparison is exact and case-sensitive, unlike the favorite group
                        // check, so "Line In" and "line in" both pass. Because the edited device
                        // matches itself, only a count above one fails.
                        if (r.SoundCardName == rd.SoundCardName) { NameCount++; }
                    }
                    if (NameCount > 1)
                    {
                        return new ValidationResult(false, string.Format("Duplicate {0} name.", Name));
                    }
                    return new ValidationResult(true, null);
                }

            }
            else
            {
                return new ValidationResult(false, string.Format("Please enter a valid {0} name.", Name));
            }
        }
    }
}
