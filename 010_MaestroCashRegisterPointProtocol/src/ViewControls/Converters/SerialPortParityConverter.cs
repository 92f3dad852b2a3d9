/*
 * One-way WPF binding converter that turns a System.IO.Ports Parity value into its localized
 * display name. Convert looks up the translation key for the parity value and translates it under
 * the shared resource base key. ConvertBack throws NotSupportedException, so any binding that uses
 * this converter must be one-way.
 */
namespace Maestro.CashRegister.PointProtocol.ViewControls.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO.Ports;
    using System.Windows.Data;

    using Maestro.CashRegister.PointProtocol.ViewControls.Resources;

    public sealed class SerialPortParityConverter : IValueConverter
    {
        /// <summary>
        /// Covers all five Parity members; a value outside the table, such as an integer cast to
        /// Parity, falls through to an empty string.
        /// </summary>
        private static readonly Dictionary<Parity, string> localizationKeyMapper = new Dictionary<Parity, string>
                                                                                       {
                                                                                           { Parity.Even, "SerialPortEvenParity" },
                                                                                           { Parity.Odd, "SerialPortOddParity" },
                                                                                           { Parity.Mark, "SerialPortMarkParity" },
                                                                                           { Parity.None, "SerialPortNoneParity" },
                                                                                           { Parity.Space, "SerialPortSpaceParity" }
                                                                                       };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast yields null for null or non-Parity input, for example a boxed int 1, and
            // that also returns an empty string instead of throwing.
            var parity = value as Parity?;
            if (parity.HasValue && localizationKeyMapper.ContainsKey(parity.Value))
            {
                return Localization.Translate(Resource.TranslationsBaseKey, localizationKeyMapper[parity.Value]);
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
