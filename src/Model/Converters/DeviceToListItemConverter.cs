/*
 * Turns a bound ObservableList of Device into a list of display strings, one per recognised device
 * type, each prefixed with a tag naming its kind. As a one-way IValueConverter, ConvertBack hands
 * the value back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using Onvif_IP_Camera_Manager.Model.Data;

namespace Onvif_IP_Camera_Manager.Model.Converters
{
    /// <summary>
    /// Class converts the list of Device to list of matching URL strings
    /// </summary>
    internal class DeviceToListItemConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other input, including null or a plain list, yields null rather than an empty
            // list.
            var sourceList = value as ObservableList<Device>;
            if (sourceList == null)
                return null;

            var resultList = new List<string>();

            // If reading a device throws, for example a web camera whose WebCameraInfo is null,
            // the strings gathered before it are returned and later devices are skipped.
            try
            {
                foreach (var device in sourceList)
                {
                    switch (device.Type)
                    {
                        case DeviceType.OnvifCamera:
                            // Host and port are shown only when the discovery data has a non-empty
                            // host and a port above 1; Host cam1 with Port 8080 gives "[ONVIF] -
                            // cam1:8080", while port 0 or 1 falls back to DeviceUrl.
                            if (device.DiscoveredCameraInfo != null && !string.IsNullOrEmpty(device.DiscoveredCameraInfo.Host) &&
                                device.DiscoveredCameraInfo.Port > 1)
                                resultList.Add(string.Format("[ONVIF] - {0}:{1}", device.DiscoveredCameraInfo.Host,
                                    device.DiscoveredCameraInfo.Port));
                            else
                                resultList.Add(string.Format("[ONVIF] - {0}", device.DeviceUrl));
                            break;
                        case DeviceType.RtspCamera:
                            resultList.Add(string.Format("[RTSP] - {0}", device.DeviceUrl));
                            break;
                        case DeviceType.WebCamera:
                            resultList.Add(string.Format("[USB] - {0}", device.WebCameraInfo.Name));
                            break;
                        case DeviceType.MJPEGStreamer:
                            resultList.Add(string.Format("[MJPEG] - {0}", device.DeviceUrl));
                            break;
                    }
                }
            }
            catch (Exception)
            {
                return resultList;
            }
            return resultList;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
