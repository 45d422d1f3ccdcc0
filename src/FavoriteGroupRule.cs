/*
 * Validates a favorite group's label for a WPF binding, using a Configure instance shared through
 * a static property that must be assigned before any validation runs. A null label fails, as does
 * a label outside Min to Max characters. A label already used by another group in
 * Configure.FavGroups, ignoring case, fails as a duplicate.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Trunking_Recorder
{
    public class FavoriteGroupRule : ValidationRule
    {
        private int _min;
        private int _max;
        private string _name;
        /// <summary>
        /// Static, so every FavoriteGroupRule reads the same Configure, whichever binding created
        /// the rule.
        /// </summary>
        private static Configure _Configure;
        public static Configure Configure { get => _Configure; set => _Configure = value; }
        public FavoriteGroupRule()
        {

        }

        public int Min { get => _min; set => _min = value; }
        public int Max { get => _max; set => _max = value; }
        public string Name { get => _name; set => _name = value; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int charCount = 0;
            BindingExpression be = (BindingExpression)value;
            // The cast expects the validation step to pass the BindingExpression, and the label is
            // read from its bound group, not from the value argument.
            Favorites.Group fg = (Favorites.Group)be.DataItem;
            if (fg.Label != null)
            {
                try
                {
                    charCount = fg.Label.Length;
                }
                catch (Exception e)
                {
                    return new ValidationResult(false, "Illegal characters or " + e.Message);
                }

                // With Min 1 and Max 20, a 25-character label stops here with the "valid name"
                // message.
                if ((charCount < Min) || (charCount > Max))
                {
                    return new ValidationResult(false, string.Format("Please enter a valid {0} name.", Name));
                }
                else
                {
                    int NameCount = 0;
                    foreach (Favorites.Group r in Configure.FavGroups)
                    {
                        // Lowercasing both sides makes "Fire" and "fire" collide. The edited group
                        // matches itself, so only a count above one fails. A new row has no label yet.
                        if (r.Label != null && r.Label.ToLower() == fg.Label.ToLower()) { NameCount++; }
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
                // A null label gets the same message as an out-of-range one, so both look alike to
                // the user.
                return new ValidationResult(false, string.Format("Please enter a valid {0} name.", Name));
            }
        }
    }
}
