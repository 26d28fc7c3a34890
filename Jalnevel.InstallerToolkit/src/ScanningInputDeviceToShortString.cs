/*
 * Converts a Configuration.ScanningInputDevice value into a short localized label for binding; the
 * Scanner case uses the short Bluetooth text key. Every value gets the generic Select label until
 * Configuration reports a device as set. Conversion back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class ScanningInputDeviceToShortString : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast unboxes, so a bound value that is null or not this enum throws instead of
            // falling back to Select.
            Configuration.ScanningInputDevice device = (Configuration.ScanningInputDevice)value;
            if (Configuration.Instance.IsScanningInputDeviceSet())
            {
                switch (device)
                {
                    case Configuration.ScanningInputDevice.Camera:
                        return Localization.JalnevelLocalization.GetLocalizedString("CameraButtonText");
                    case Configuration.ScanningInputDevice.Scanner:
                        return Localization.JalnevelLocalization.GetLocalizedString("BluetoothShort");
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
            throw new NotSupportedException();
        }
    }
}
