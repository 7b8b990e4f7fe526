/*
 * Keeps one shared registry of camera devices and feeds it from discovery. DiscoverDevices
 * rebuilds DeviceList from the active and saved lists, raises a change notice, then starts a
 * background task. That task enumerates USB web cameras and asks IPCameraFactory to search the
 * network, and each network hit returns through the DeviceDiscovered handler. Both paths end in
 * AddDevice, which skips duplicates before adding. List changes happen under the one _sync lock,
 * and PropertyChanged is raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Onvif_IP_Camera_Manager.Model.Data;
using Ozeki.Media.IPCamera;
using Ozeki.Media.IPCamera.Discovery;
using Ozeki.Media.MediaHandlers.Audio;
using Ozeki.Media.MediaHandlers.Video;
using Ozeki.Media.Video;
using Onvif_IP_Camera_Manager.Model.Engines;

namespace Onvif_IP_Camera_Manager.Model
{
    public class ConnectionModel : INotifyPropertyChanged, IDisposable
    {
        #region Variables

        public Device CurrentDevice { get; set; }
        public ObservableList<Device> DeviceList { get; private set; }
        public ObservableList<Device> SavedDevices { get; private set; }
        public ObservableList<Device> ActiveDevices { get; private set; }
        /// <summary>
        /// Guards the lists, since discovery callbacks and the background task add devices off the
        /// caller's thread.
        /// </summary>
        object _sync;

        #endregion Variables

        #region Events
 
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Events

        public static ConnectionModel Instance { get { return instance; } }

        private ConnectionModel()
        {
            _sync = new object();
            DeviceList = new ObservableList<Device>();
            SavedDevices = new ObservableList<Device>();
            ActiveDevices = new ObservableList<Device>();
            // Subscribes to a static event, so the handler stays attached until Dispose removes
            // it.
            IPCameraFactory.DeviceDiscovered += IPCameraFactory_DeviceDiscovered;
        }
        internal void DiscoverDevices()
        {
            lock (_sync)
            {
                DeviceList.Clear();
                try
                {
                    // Active devices go in before saved ones, so the rebuilt list shows them in
                    // that order.
                    foreach (Device device in ActiveDevices)
                        DeviceList.Add(device);

                    foreach (Device device in SavedDevices)
                        DeviceList.Add(device);
                }
                catch { }//list changed during iteration
            }
            OnPropertyChanged("DeviceList");
            // Discovery runs on a worker task, and its results reach DeviceList later through
            // AddDevice, each with its own change notice.
            Task.Factory.StartNew(Discover);
        }

        internal void AddDevice(Device device, bool fromDiscovery = false)
        {
            lock (_sync)
            {
                // Returns without adding when a matching device is already listed. The match test
                // depends on the new device's type, and for RTSP or ONVIF devices it runs only for
                // discovery calls against listed entries that have an OnvifCamera.
                foreach (Device listedDevice in DeviceList)
                {
                    if (device.Type == DeviceType.WebCamera)
                    {
                        if (listedDevice.WebCameraInfo != null && listedDevice.WebCameraInfo.Equals(device.WebCameraInfo))
                            return;
                    }
                    else if (device.Type == DeviceType.RtspCamera || device.Type == DeviceType.OnvifCamera)
                    {
                        if (listedDevice.OnvifCamera != null)
                        {
                            if (fromDiscovery)
                            {
                                // A discovered camera whose host equals a listed camera's
                                // DomainHost counts as a duplicate.
                                if (listedDevice.OnvifCamera.DomainHost.Equals(device.DiscoveredCameraInfo.Host))
                                    return;
                                else if (listedDevice.OnvifCamera.Equals(device.OnvifCamera))
                                    return;
                            }
                        }
                    }
                    else if (device.Type == DeviceType.MJPEGStreamer)
                    {
                        if (listedDevice.MJPEGClient != null && listedDevice.MJPEGClient.Equals(device.MJPEGClient))
                            return;
                    }
                }
                // A listed RTSP engine whose discovered URI text equals the new DeviceUrl is
                // disconnected, disposed and removed. When none matches, found stays a fresh
                // Device that was never added, so Remove has nothing to take out.
                Device found = new Device();
                foreach (Device d in DeviceList)
                {
                    if (d.DiscoveredCameraInfo != null && d is RTSPCameraEngine && d.DiscoveredCameraInfo.Uri.ToString() == device.DeviceUrl)
                    {
                        found = d;
                        found.Disconnect();
                        found.Dispose();
                    }
                }
                DeviceList.Remove(found);
                DeviceList.Add(device);
            }
            OnPropertyChanged("DeviceList");
        }

        internal void AddActiveDevice(Device device)
        {
            lock (_sync)
            {
                // Keeps each device in ActiveDevices at most once and raises no notice for
                // repeats.
                if (ActiveDevices.Contains(device))
                    return;

                ActiveDevices.Add(device);
            }
            OnPropertyChanged("ActiveDevices");
        }

        internal void RemoveActiveDevice(Device device)
        {
            lock (_sync)
            {
                if (!ActiveDevices.Contains(device))
                    return;

                ActiveDevices.Remove(device);
            }
            OnPropertyChanged("ActiveDevices");
        }

        internal void AddSavedDevice(Device device)
        {
            lock (_sync)
            {
                if (SavedDevices.Contains(device))
                    return;

                SavedDevices.Add(device);
            }
            OnPropertyChanged("SavedDevices");
        }

        internal void RemoveSavedDevice(Device device)
        {
            // Unlike the other methods, the notice is raised whether or not the device was in the
            // list.
            lock (_sync)
                SavedDevices.Remove(device);
            OnPropertyChanged("SavedDevices");
        }

        private void Discover()
        {
            // USB cameras are added synchronously first, and network cameras arrive afterwards
            // through the DeviceDiscovered event.
            DiscoverUSBDevices();
            IPCameraFactory.DiscoverDevices();
        }

        private void DiscoverUSBDevices()
        {
            var devices = WebCamera.GetDevices();
            foreach (VideoDeviceInfo device in devices)
            {
                var engine = new WebCameraEngine()
                {
                    Type = DeviceType.WebCamera,
                    WebCameraInfo = device
                };
                AddDevice(engine);
            }
        }

        void IPCameraFactory_DeviceDiscovered(object sender, DiscoveryEventArgs e)
        {
            // Every network hit is typed as an ONVIF camera and passed with fromDiscovery set,
            // which enables the host comparison in AddDevice.
            var engine = new RTSPCameraEngine()
            {
                Type = DeviceType.OnvifCamera,
                DiscoveredCameraInfo = e.Device
            };
            AddDevice(engine, true);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            // Only devices currently in DeviceList are disconnected, and they are neither removed
            // nor disposed here.
            IPCameraFactory.DeviceDiscovered -= IPCameraFactory_DeviceDiscovered;
            lock (_sync)
            {
                foreach (Device device in DeviceList)
                {
                    device.Disconnect();
                }
            }
        }

        #region Singleton
        /// <summary>
        /// Created during type initialization, which is also when the discovery subscription
        /// starts.
        /// </summary>
        private static ConnectionModel instance = new ConnectionModel();
        #endregion Singleton
    }
}
