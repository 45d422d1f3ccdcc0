/*
 * Inverts a boolean for one-way WPF bindings, for example to enable a control while a flag is
 * false.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Trunking_Recorder
{
    [ValueConversion(typeof(Boolean), typeof(Boolean))]
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any target type other than bool throws; a null or non-boolean value makes the
            // unboxing cast throw.
            if (targetType != typeof(Boolean))        
                throw new InvalidOperationException("The target must be a boolean");
            
            return !(Boolean)value;                   
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
