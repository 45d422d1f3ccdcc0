/*
 * Validates a recording device's voice receiver model for a WPF binding. The model must be
 * non-null and within Min to Max characters. The pair of model and VCO must also be unique across
 * Configure.VoiceRecordingDevices, whose Configure instance is shared through a static property
 * that must be assigned before validation.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;



namespace Trunking_Recorder
{
    public class VoiceReceiverRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;
        private static Configure _Configure;
        public static Configure Configure { get => _Configure; set => _Configure = value; }
        public VoiceReceiverRule() 
        {
            
        }

        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Name { get => _name; set => _name = value; }
        

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int charCount = 0;
            BindingExpression be = (BindingExpression)value;
            // The bound item, not the value argument, supplies the model, and the cast requires a
            // step that passes the BindingExpression.
            RecordingDevice rd = (RecordingDevice)be.DataItem;
            if (rd.VoiceReceiverModel != null)
            {
                try
                {
                    charCount = rd.VoiceReceiverModel.Length;
                }
                catch (Exception e)
                {
                    return new ValidationResult(false, "Illegal characters or " + e.Message);
                }

                if ((charCount < Min) || (charCount > Max))
                {
                    return new ValidationResult(false, string.Format("Please enter a valid {0} name.", Name));
                }
                else
                {
                    int NameCount = 0;
                    foreach( RecordingDevice r in Configure.VoiceRecordingDevices)
                    {
                        // Two devices may share a model if their VCO values differ, so model A
                        // with VCO 1 and model A with VCO 2 count once each. The edited device
                        // matches itself, so only a count above one fails.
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
