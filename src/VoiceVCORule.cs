/*
 * Validates a recording device's VCO number for a WPF binding. A negative VCO fails, a VCO outside
 * Min to Max fails, and a model and VCO pair already used by another device in
 * Configure.VoiceRecordingDevices fails as a duplicate. The static Configure must be assigned
 * before validation runs.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Trunking_Recorder
{
    public class VoiceVCORule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;
        private static Configure _Configure;
        public static Configure Configure { get => _Configure; set => _Configure = value; }
        public VoiceVCORule()
        {

        }

        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Name { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {


            int vco = 0;
            BindingExpression be = (BindingExpression)value;
            RecordingDevice rd = (RecordingDevice)be.DataItem;
            // Zero counts as valid here, and only negative values take the else branch.
            if (!(rd.VCO < 0))
            {
                try
                {
                    vco = rd.VCO;
                }
                catch (Exception e)
                {
                    return new ValidationResult(false, "Illegal characters or " + e.Message);
                }

                // Min and Max bound the number itself, not a character count, so with Min 0 and
                // Max 7 a VCO of 8 fails.
                if ((vco < Min) || (vco > Max))
                {
                    return new ValidationResult(false, string.Format("Please enter a valid {0} name.", Name));
                }
                else
                {
                    int NameCount = 0;
                    // This pair check matches VoiceReceiverRule's, so changing either the model or
                    // the VCO can raise or clear the same duplicate.
                    foreach (RecordingDevice r in Configure.VoiceRecordingDevices)
                    {
                        if ((r.VoiceReceiverModel == rd.VoiceReceiverModel) && (r.VCO == rd.VCO)) { NameCount++; }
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
