/*
 * Maps a Configuration.ScanningInputDevice value to a localized label for binding, using the full
 * Bluetooth scanner text for Scanner. The Select label is returned for unknown values, and
 * whenever Configuration says no device has been chosen yet, even if value holds a device.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class ScanningInputDeviceToString : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast means a null or non-enum value throws rather than producing the
            // Select label.
            Configuration.ScanningInputDevice device = (Configuration.ScanningInputDevice)value;
            if (Configuration.Instance.IsScanningInputDeviceSet())
            {
                switch (device)
                {
                    case Configuration.ScanningInputDevice.Camera:
                        return Localization.JalnevelLocalization.GetLocalizedString("CameraButtonText");
                    case Configuration.ScanningInputDevice.Scanner:
                        return Localization.JalnevelLocalization.GetLocalizedString("BluetoothScannerButtonText");
                    case Configuration.ScanningInputDevice.SoftKeyboard:
                        return Localization.JalnevelLocalization.GetLocalizedString("SoftKeyboardButtonText");
                    default:
                        return Localization.JalnevelLocalization.GetLocalizedString("Select");
                }
            }
            return Localization.JalnevelLocalization.GetLocalizedString("Select");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: a two-way binding using this converter raises NotSupportedException on
            // write-back.
            throw new NotSupportedException();
        }
    }
}
