/*
 * One-way WPF binding converter that turns a System.IO.Ports StopBits value into its localized
 * display label. Convert maps the value to a translation key and translates it under the shared
 * resource base key. ConvertBack throws NotSupportedException, so bindings that use this converter
 * must not write values back.
 */
namespace Maestro.CashRegister.PointProtocol.ViewControls.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO.Ports;
    using System.Windows.Data;

    using Maestro.CashRegister.PointProtocol.ViewControls.Resources;

    public sealed class SerialPortStopBitsConverter : IValueConverter
    {
        /// <summary>
        /// Maps each of the four StopBits members, including None, to a key; a value cast from an
        /// unlisted integer gets an empty string.
        /// </summary>
        private static readonly Dictionary<StopBits, string> localizationKeyMapper = new Dictionary<StopBits, string>
                                                                                         {
                                                                                             { StopBits.None, "SerialPortNoneStopBit" },
                                                                                             { StopBits.One, "SerialPortOneStopBit" },
                                                                                             { StopBits.OnePointFive, "SerialPortOnePointFiveStopBit" },
                                                                                             { StopBits.Two, "SerialPortTwoStopBit" }
                                                                                         };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a value of any other type, such as the string "One", becomes a null
            // nullable, and Convert then returns an empty string.
            var stopBit = value as StopBits?;
            if (stopBit.HasValue && localizationKeyMapper.ContainsKey(stopBit.Value))
            {
                return Localization.Translate(Resource.TranslationsBaseKey, localizationKeyMapper[stopBit.Value]);
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
