/*
 * Holds small property-only data classes and a set of WPF ValidationRule subclasses that check
 * settings rows for call streams and call uploads. Each rule that reads a BindingExpression casts
 * its DataItem to a settings object and checks a property already written to that object, not the
 * proposed input, so these rules only work at a validation step after the source is updated. Range
 * rules compare one integer against inclusive Min and Max bounds. Text rules check a string's
 * length against the same kind of bounds, and several also scan a static settings list for
 * case-insensitive duplicates. Each rule returns ValidResult or a failed result whose message is
 * built from Min, Max or Description.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Trunking_Recorder
{
    /// <summary>
    /// Property bag describing one audio source: a device number, product name, product GUID and
    /// channel count. It has no logic of its own.
    /// </summary>
    public class AudioSources
    {
        public int devicenumber { get; set; }
        public string ProductName { get; set; }
        public Guid ProductGUID { get; set; }
        public int Channels { get; set; }
    }
    /// <summary>
    /// Pairs an integer rate with its display text, with no checks on either.
    /// </summary>
    public class ConfigureRate
    {
        public int Rate { get; set; }
        public string Text { get; set; }
    }
    /// <summary>
    /// Like ConfigureRate but carries a string value, pairing it with display text.
    /// </summary>
    public class ConfigureValue
    {
        public string Value { get; set; }
        public string Text { get; set; }
    }
    /// <summary>
    /// Settings record for one recording device; Priority, VCO and the two flags are stored exactly
    /// as assigned, with no validation in this class.
    /// </summary>
    public class RecordingDevice
    {
        public int Priority { get; set; }
        public int VCO { get; set; }
        public string SoundCardName { get; set; }
        public string VoiceReceiverModel { get; set; }
        public bool Enabled { get; set; }
        public bool Metadata { get; set; }
    }
    /// <summary>
    /// Checks a call stream's LockoutMin against the inclusive bounds Min and Max.
    /// </summary>
    public class LockoutMin : ValidationRule
    {
        /// <summary>
        /// Both bounds are inclusive: with Min 0 and Max 10, both 0 and 10 pass and 11 fails.
        /// </summary>
        public int Min { get; set; }
        public int Max { get; set; }

        public LockoutMin()
        { }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int lockoutValue = 0;

            // WPF passes a BindingExpression here only when the rule runs at ValidationStep
            // UpdatedValue or CommittedValue; at the default step it passes the raw input, and
            // this cast throws InvalidCastException.
            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            // The binding's item must be a CallStreamSetting, or this cast throws.
            Settings.CallStreamSetting stream = (Settings.CallStreamSetting)be.DataItem;

            // The value comes from the source object after it was updated, so the check sees the
            // converted integer, not the typed text.
            lockoutValue = stream.LockoutMin;

            if ((lockoutValue < Min) || (lockoutValue > Max))
            {
                // The message is formatted from the bounds; Min 1 and Max 30 give "Please enter a
                // valid range: 1-30."
                return new ValidationResult(false, string.Format("Please enter a valid range: {0}-{1}.", Min, Max));
            }
            return ValidationResult.ValidResult;
        }
    }
    /// <summary>
    /// Same inclusive range check as LockoutMin, but it reads LockoutMin from a CallUploadSetting,
    /// so it must sit on bindings whose item is an upload setting.
    /// </summary>
    public class CallUploadLockoutMin : ValidationRule
    {
        public int Min { get; set; }
        public int Max { get; set; }

        public CallUploadLockoutMin()
        { }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int lockoutValue = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallUploadSetting upload = (Settings.CallUploadSetting)be.DataItem;

            lockoutValue = upload.LockoutMin;

            if ((lockoutValue < Min) || (lockoutValue > Max))
            {
                return new ValidationResult(false, string.Format("Please enter a valid range: {0}-{1}.", Min, Max));
            }
            return ValidationResult.ValidResult;
        }
    }
    /// <summary>
    /// Inclusive range check of a call stream's CallDelayMin, with the same BindingExpression cast
    /// and validation-step requirement as LockoutMin.
    /// </summary>
    public class CallDelayMinRule : ValidationRule
    {

        public int Min { get; set; }
        public int Max { get; set; }

        public CallDelayMinRule()
        { }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallStreamSetting stream = (Settings.CallStreamSetting)be.DataItem;

            result = stream.CallDelayMin;

            if ((result < Min) || (result > Max))
            {
                return new ValidationResult(false, string.Format("Please enter a valid range: {0}-{1}.", Min, Max));
            }
            return ValidationResult.ValidResult;
        }
    }

    /// <summary>
    /// Upload-side counterpart of CallDelayMinRule; it reads CallDelayMin from a CallUploadSetting.
    /// </summary>
    public class CallUploadDelayMinRule : ValidationRule
    {

        public int Min { get; set; }
        public int Max { get; set; }

        public CallUploadDelayMinRule()
        { }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallUploadSetting upload = (Settings.CallUploadSetting)be.DataItem;

            result = upload.CallDelayMin;

            if ((result < Min) || (result > Max))
            {
                return new ValidationResult(false, string.Format("Please enter a valid range: {0}-{1}.", Min, Max));
            }
            return ValidationResult.ValidResult;
        }
    }
    /// <summary>
    /// Group-level rule: WPF passes the BindingGroup itself as the value. Any non-null group
    /// passes; only a null group produces the failure message.
    /// </summary>
    public class BindingGroupDuplicatesRule : ValidationRule
    {
        public BindingGroupDuplicatesRule()
        { }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {

            System.Windows.Data.BindingGroup group = (System.Windows.Data.BindingGroup)value;

            if (group != null)
            {
                Configure c = group.Items[0] as Configure;

                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, $"Please enter a valid {"Test"} name.");
        }
    }

    /// <summary>
    /// Checks a call stream's Description in three steps: it must be non-null, its length must fall
    /// within Min..Max inclusive, and it must be unique, ignoring case, across
    /// Settings.CallStreamsSettings.
    /// </summary>
    public class CallStreamDescriptionRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;

        public CallStreamDescriptionRule()
        { }
        /// <summary>
        /// Min and Max both default to 0, so until they are set, only an empty description passes
        /// the length check.
        /// </summary>
        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        /// <summary>
        /// This Description is the label inserted into error messages, not the stream's own
        /// description that is validated.
        /// </summary>
        public string Description { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallStreamSetting stream = (Settings.CallStreamSetting)be.DataItem;

            // A null description skips every other check and fails with the "name" message at the
            // end. An empty string is not null and goes on to the length check.
            if (stream.Description != null)
            {
                try
                {
                    result = stream.Description.Length;
                }
                catch (Exception ex)
                {
                    return new ValidationResult(false, "Illegal characters or " + ex.Message);
                }

                // With Min 1 and Max 20, a 25-character description fails here, before the
                // duplicate scan runs.
                if ((result < Min) || (result > Max))
                {
                    return new ValidationResult(false, $"Please enter a valid {Description} description.");
                }

                // The scan counts every entry whose description equals this one after ToLower. The
                // edited stream counts itself when it sits in the list, so one match is expected;
                // with entries "Fire" and "FIRE", editing either one gives 2 and fails.
                int matched = 0;

                foreach (Settings.CallStreamSetting csettings in Settings.CallStreamsSettings)
                {
                    if ((csettings.Description != null) && (stream.Description != null))
                    {
                        if (csettings.Description.ToLower() == stream.Description.ToLower())
                        {
                            matched++;
                        }
                    }
                }

                if (matched > 1)
                {
                    return new ValidationResult(false, $"Duplicate {Description} description.");
                }

                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, $"Please enter a valid {Description} name.");
        }
    }

    /// <summary>
    /// Same three description checks as CallStreamDescriptionRule, applied to a CallUploadSetting
    /// and scanned against Settings.CallUploadsSettings. Stream and upload descriptions are
    /// therefore checked separately and may repeat each other.
    /// </summary>
    public class CallUploadDescriptionRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;

        public CallUploadDescriptionRule()
        { }
        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Description { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallUploadSetting upload = (Settings.CallUploadSetting)be.DataItem;

            if (upload.Description != null)
            {
                try
                {
                    result = upload.Description.Length;
                }
                catch (Exception ex)
                {
                    return new ValidationResult(false, "Illegal characters or " + ex.Message);
                }

                if ((result < Min) || (result > Max))
                {
                    return new ValidationResult(false, $"Please enter a valid {Description} description.");
                }

                // As with streams, the edited upload matches itself when it is in the list, so
                // only a count above one is reported as a duplicate.
                int matched = 0;

                foreach (Settings.CallUploadSetting csettings in Settings.CallUploadsSettings)
                {
                    if ((csettings.Description != null) && (upload.Description != null))
                    {
                        if (csettings.Description.ToLower() == upload.Description.ToLower())
                        {
                            matched++;
                        }
                    }
                }

                if (matched > 1)
                {
                    return new ValidationResult(false, $"Duplicate {Description} description.");
                }

                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, $"Please enter a valid {Description} name.");
        }
    }

    /// <summary>
    /// Checks only SiteID's length, with no duplicate scan. A null DataItem returns the "select"
    /// message here instead of being dereferenced.
    /// </summary>
    public class CallUploadSiteRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;

        public CallUploadSiteRule()
        { }
        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Description { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallUploadSetting upload = (Settings.CallUploadSetting)be.DataItem;

            if (upload != null)
            {
                if (upload.SiteID != null)
                {
                    try
                    {
                        result = upload.SiteID.Length;
                    }
                    catch (Exception ex)
                    {
                        return new ValidationResult(false, "Illegal characters or " + ex.Message);
                    }

                    // With Min 1 and Max 8, an empty SiteID fails here, while a null SiteID fails
                    // in the else branch below with the "select" message.
                    if ((result < Min) || (result > Max))
                    {
                        return new ValidationResult(false, $"Please enter a valid {Description} description.");
                    }

                    return new ValidationResult(true, null);
                }
                else
                {
                    return new ValidationResult(false, $"Please select a valid {Description} name.");
                }
            }
            else
            {
                return new ValidationResult(false, $"Please select a valid {Description} name.");
            }
        }
    }

    /// <summary>
    /// Checks AuthKey for null and for inclusive length only; unlike AuthID, two uploads may share
    /// the same AuthKey.
    /// </summary>
    public class CallUploadAuthKeyRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;

        public CallUploadAuthKeyRule()
        { }
        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Description { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallUploadSetting upload = (Settings.CallUploadSetting)be.DataItem;

            if (upload.AuthKey != null)
            {
                try
                {
                    result = upload.AuthKey.Length;
                }
                catch (Exception ex)
                {
                    return new ValidationResult(false, "Illegal characters or " + ex.Message);
                }

                if ((result < Min) || (result > Max))
                {
                    return new ValidationResult(false, $"Please enter a valid {Description} AuthKey.");
                }

                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, $"Please enter a valid {Description} name.");
        }
    }

    /// <summary>
    /// When the upload's Type is 1, the URL is not examined and the rule passes. For any other
    /// Type, ServerURL must be non-null and within the length bounds, and if non-empty it must
    /// start with "http".
    /// </summary>
    public class CallUploadServerURLRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;

        public CallUploadServerURLRule()
        { }
        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Description { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallUploadSetting upload = (Settings.CallUploadSetting)be.DataItem;

            // The Type gate comes before the null check, so a null ServerURL passes when Type is 1
            // and fails for any other Type.
            if (upload.Type != 1)
            {
                if (upload.ServerURL != null)
                {
                    try
                    {
                        result = upload.ServerURL.Length;
                    }
                    catch (Exception ex)
                    {
                        return new ValidationResult(false, "Illegal characters or " + ex.Message);
                    }

                    if ((result < Min) || (result > Max))
                    {
                        return new ValidationResult(false, $"Please enter a valid {Description} Server URL.");
                    }

                    if ((upload.ServerURL.Length > 0) && (upload.ServerURL.StartsWith("http") == false))
                    {
                        return new ValidationResult(false, $"Please enter a valid Server URL.");
                    }

                    return new ValidationResult(true, null);
                }

                return new ValidationResult(false, $"Please enter a valid {Description} name.");
            }

            return new ValidationResult(true, null);
        }
    }

    /// <summary>
    /// Checks AuthID for null, for inclusive length, and for case-insensitive uniqueness across
    /// Settings.CallUploadsSettings, so no two uploads may share an AuthID.
    /// </summary>
    public class CallUploadAuthIDRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;

        public CallUploadAuthIDRule()
        { }
        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Description { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallUploadSetting upload = (Settings.CallUploadSetting)be.DataItem;

            if (upload.AuthID != null)
            {
                try
                {
                    result = upload.AuthID.Length;
                }
                catch (Exception ex)
                {
                    return new ValidationResult(false, "Illegal characters or " + ex.Message);
                }

                if ((result < Min) || (result > Max))
                {
                    return new ValidationResult(false, $"Please enter a valid {Description} AuthID.");
                }

                // The edited upload matches its own AuthID when it sits in the list; with IDs
                // "abc" and "ABC" on two uploads, matched reaches 2 and the rule fails.
                int matched = 0;

                foreach (Settings.CallUploadSetting csettings in Settings.CallUploadsSettings)
                {
                    if ((csettings.AuthID != null) && (upload.AuthID != null))
                    {
                        if (csettings.AuthID.ToLower() == upload.AuthID.ToLower())
                        {
                            matched++;
                        }
                    }
                }

                if (matched > 1)
                {
                    return new ValidationResult(false, $"Duplicate {Description} AuthID.");
                }

                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, $"Please enter a valid {Description} name.");
        }
    }

    /// <summary>
    /// Checks a call stream's OutputDeviceName: it must be non-null and within Min..Max, and no two
    /// call streams may name the same output device, ignoring case.
    /// </summary>
    public class CallStreamAudioOutputRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;

        public CallStreamAudioOutputRule()
        { }
        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Description { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            int result = 0;

            System.Windows.Data.BindingExpression be = (System.Windows.Data.BindingExpression)value;

            Settings.CallStreamSetting stream = (Settings.CallStreamSetting)be.DataItem;

            // A null device name fails with the "name" message at the end, so a stream with no
            // output device selected never passes this rule.
            if (stream.OutputDeviceName != null)
            {
                try
                {
                    result = stream.OutputDeviceName.Length;
                }
                catch (Exception ex)
                {
                    return new ValidationResult(false, "Illegal characters or " + ex.Message);
                }

                if ((result < Min) || (result > Max))
                {
                    return new ValidationResult(false, $"Please enter a valid {Description} description.");
                }

                int matched = 0;

                // Only other entries with a non-null name can match, so streams that have no
                // device set never count as duplicates of this one.
                foreach (Settings.CallStreamSetting csettings in Settings.CallStreamsSettings)
                {
                    if ((csettings.OutputDeviceName != null) && (stream.OutputDeviceName != null))
                    {
                        if (csettings.OutputDeviceName.ToLower() == stream.OutputDeviceName.ToLower())
                        {
                            matched++;
                        }
                    }
                }

                // Two streams both set to the same device name, in any letter case, give matched 2
                // and fail with the "Duplicate" message.
                if (matched > 1)
                {
                    return new ValidationResult(false, $"Duplicate {Description} description.");
                }

                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, $"Please enter a valid {Description} name.");
        }
    }
}
