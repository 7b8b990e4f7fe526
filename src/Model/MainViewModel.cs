/*
 * Connects the main window's controls to the shared ConnectionModel: the window calls the internal
 * handlers, which act on CurrentDevice and its ONVIF client. InitializeModel must run after the
 * controls exist. It binds one ImagingSettingsModel to each imaging slider, sets the starting PTZ
 * speeds and starts discovery. Selecting a list entry makes that device current, connects it and
 * reloads its streams, users and imaging ranges. ConnectCommand builds an engine from the typed
 * address and selects it. State changes can arrive on other threads and reach the info box through
 * the window's dispatcher.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Onvif_IP_Camera_Manager.Model.Data;
using Onvif_IP_Camera_Manager.Model.Engines;
using Onvif_IP_Camera_Manager.Model.Helpers;
using Onvif_IP_Camera_Manager.View;
using Ozeki.Media.IPCamera;

namespace Onvif_IP_Camera_Manager.Model
{
    /// <summary>
    /// Model of the main window: the device list, the current device and the settings of its
    /// camera.
    /// </summary>
    public class MainViewModel : IDisposable
    {
        #region Variables

        /// <summary>
        /// Pan, tilt and zoom of each movement button, in the order of their panel; the fifth is
        /// HomeButton.
        /// </summary>
        private static readonly float[][] Moves =
        {
            new float[] { -1, 1, 0 }, new float[] { 0, 1, 0 }, new float[] { 1, 1, 0 },
            new float[] { -1, 0, 0 }, new float[] { 0, 0, 0 }, new float[] { 1, 0, 0 },
            new float[] { -1, -1, 0 }, new float[] { 0, -1, 0 }, new float[] { 1, -1, 0 },
            new float[] { 0, 0, 1 }, new float[] { 0, 0, -1 }
        };

        /// <summary>
        /// Named controls are read and written through this reference rather than through bindings.
        /// </summary>
        private readonly MainWindow _window;
        /// <summary>
        /// Indexed by CameraSpeed, each from 0 to 1.
        /// </summary>
        private readonly float[] _speeds = new float[3];
        /// <summary>
        /// SelectedCameraChanged iterates this array, so InitializeModel must have filled it before
        /// an ONVIF camera is selected.
        /// </summary>
        private ImagingSettingsModel[] _imagingModels;

        /// <summary>
        /// This is the singleton Instance, the same object that ImagingSettingsModel reads the
        /// current device from.
        /// </summary>
        public ConnectionModel ConnectionModel { get; private set; }
        public ICommand ConnectCommand { get; private set; }

        private IPCameraClient CurrentCamera
        {
            // Null when nothing is selected or the device has no ONVIF client, as with
            // WebCameraEngine; each camera action then does nothing.
            get { return ConnectionModel.CurrentDevice != null ? ConnectionModel.CurrentDevice.OnvifCamera : null; }
        }

        #endregion Variables

        public MainViewModel(MainWindow window)
        {
            _window = window;
            ConnectionModel = ConnectionModel.Instance;
            ConnectCommand = new RelayCommand(Connect);
        }

        /// <summary>
        /// Called once the window's controls exist.
        /// </summary>
        public void InitializeModel()
        {
            // In the order of ImagingType, after Null.
            var controls = new[]
            {
                _window.BrightnessSlider, _window.ContrastSlider, _window.SaturationSlider, _window.BackLightSlider,
                _window.SharpnessSlider, _window.WhiteBalanceCbSlider, _window.WhiteBalanceCrSlider, _window.FrameRateSlider
            };
            _imagingModels = new ImagingSettingsModel[controls.Length];
            for (var i = 0; i < controls.Length; i++)
            {
                // Slider 0 gets ImagingType value 1 and slider 7, FrameRateSlider, gets value 8;
                // the enum name is later passed to the camera as the setting name.
                _imagingModels[i] = new ImagingSettingsModel((ImagingType)(i + 1));
                controls[i].DataContext = _imagingModels[i];
            }
            // The PTZ speeds start at half.
            foreach (var slider in new[] { _window.PanSlider, _window.TiltSlider, _window.ZoomSlider })
            {
                // For example, a Maximum of 10 gives a Value of 5, and so a speed of 0.5.
                slider.Value = slider.Maximum / 2;
                // Called directly, so _speeds holds the starting values before any slider event
                // arrives.
                PtzSpeedChange(slider);
            }
            // Discovery starts last, once the models it may feed are ready.
            ConnectionModel.DiscoverDevices();
        }

        #region Control events

        internal void SelectedCameraChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = ((ListBox)sender).SelectedIndex;
            // SelectedIndex is -1 when the selection is cleared; that case and indexes past the
            // list are ignored.
            if (index < 0 || index >= ConnectionModel.DeviceList.Count)
                return;

            var device = ConnectionModel.DeviceList[index];
            // The previous device is unhooked, so that only the current device updates the info
            // box.
            if (ConnectionModel.CurrentDevice != null)
                ConnectionModel.CurrentDevice.CameraStateChanged -= CurrentDevice_CameraStateChanged;
            ConnectionModel.CurrentDevice = device;
            device.CameraStateChanged += CurrentDevice_CameraStateChanged;
            // The result is not checked; a failure shows through CameraState and CameraError in
            // ShowDeviceState.
            device.Connect();
            ConnectionModel.AddActiveDevice(device);
            _window.VideoViewer.SetImageProvider(device.BitmapSourceProvider);
            _window.VideoViewer.Start();
            ShowDeviceState(device);

            var camera = device.OnvifCamera;
            // A device without an ONVIF client gets empty stream and user lists.
            _window.StreamComboBox.ItemsSource = camera != null ? camera.Streams : null;
            _window.UserListComboBox.ItemsSource = camera != null ? camera.UserNames : null;
            if (camera == null)
                return;

            _window.StreamComboBox.SelectedItem = camera.CurrentStream;
            foreach (var model in _imagingModels)
            {
                var setting = camera.GetImagingSetting(model.ImagingType.ToString());
                // A new SliderModel raises PropertyChanged, so the bound slider takes the camera's
                // range and value.
                model.SliderModel = new SliderModel { Min = setting.Min, Max = setting.Max, Value = setting.Value };
            }
        }

        internal void SelectedStreamChanged(object sender, SelectionChangedEventArgs e)
        {
            var stream = ((ComboBox)sender).SelectedItem as string;
            if (stream != null && CurrentCamera != null)
                CurrentCamera.ChangeStream(stream);
        }

        /// <summary>
        /// Moves the camera the way of the pressed button until StopMove.
        /// </summary>
        internal void StartMove(object sender)
        {
            var button = (Button)sender;
            var panel = button.Parent as Panel;
            if (panel == null || CurrentCamera == null)
                return;

            // The button's position in its panel picks the row. For example, position 2 gives {1,
            // 1, 0}; with pan and tilt speeds of 0.5 this calls ContinuousMove(0.5, 0.5, 0).
            // Position 4 gives all zeros.
            var move = Moves[panel.Children.IndexOf(button)];
            CurrentCamera.ContinuousMove(move[0] * _speeds[(int)CameraSpeed.Pan],
                move[1] * _speeds[(int)CameraSpeed.Tilt], move[2] * _speeds[(int)CameraSpeed.Zoom]);
        }

        internal void StopMove()
        {
            if (CurrentCamera != null)
                CurrentCamera.StopMove();
        }

        internal void PtzSpeedChange(object sender)
        {
            var slider = (Slider)sender;
            // Any slider other than PanSlider or TiltSlider is taken as the zoom slider.
            var speed = slider == _window.PanSlider ? CameraSpeed.Pan
                : slider == _window.TiltSlider ? CameraSpeed.Tilt : CameraSpeed.Zoom;
            // Stores the speed as a fraction of the slider's maximum; a value of 3 on a slider up
            // to 10 gives 0.3.
            _speeds[(int)speed] = (float)(slider.Value / slider.Maximum);
        }

        internal void SelectedUserChanged(object sender)
        {
            var user = ((ComboBox)sender).SelectedItem as string;
            if (user != null)
                _window.UserNameTextBox.Text = user;
        }

        internal void MotionDetectionEnabledChanged(object sender)
        {
            var device = ConnectionModel.CurrentDevice;
            if (device == null)
                return;

            // An indeterminate check box, where IsChecked is null, counts as unchecked.
            if (((CheckBox)sender).IsChecked == true)
                device.MotionDetector.Start();
            else
                device.MotionDetector.Stop();
        }

        internal void MotionPixelIntensityChanged(object sender)
        {
            if (ConnectionModel.CurrentDevice != null)
                ConnectionModel.CurrentDevice.MotionDetector.PixelIntensitySensitivity = (int)((Slider)sender).Value;
        }

        internal void MotionPixelAmountChanged(object sender)
        {
            if (ConnectionModel.CurrentDevice != null)
                ConnectionModel.CurrentDevice.MotionDetector.PixelAmountSensitivity = (int)((Slider)sender).Value;
        }

        internal void VoiceDetectionEnabledChanged(object sender)
        {
            var device = ConnectionModel.CurrentDevice;
            if (device == null)
                return;

            // With no folder the clips are saved beside the program.
            if (((CheckBox)sender).IsChecked == true)
                device.StartVoiceDetection(null);
            else
                device.StopVoiceDetection();
        }

        #endregion Control events

        public void Dispose()
        {
            ConnectionModel.Dispose();
        }

        /// <summary>
        /// Adds the camera of the typed address, or the selected camera with the typed user and
        /// password, then selects and so connects it.
        /// </summary>
        private void Connect()
        {
            var address = _window.AddressTextBox.Text.Trim();
            var userName = _window.UserNameTextBox.Text;
            var password = _window.PasswordBox.Password;
            Device device;
            // An http or https address becomes an MJPEG engine, and the typed user and password
            // are not passed to it.
            if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                device = new MJPEGStreamerEngine { Type = DeviceType.MJPEGStreamer, DeviceUrl = address };
            }
            else if (address.Length > 0)
            {
                // Any other non-blank text is treated as an RTSP address and uses the typed
                // credentials.
                device = new RTSPCameraEngine(address, userName, password);
            }
            else
            {
                var selected = ConnectionModel.CurrentDevice;
                if (selected == null)
                    return;
                // A found camera is replaced in the list by the new engine of its address.
                var url = selected.DiscoveredCameraInfo != null ? selected.DiscoveredCameraInfo.Uri.ToString() : selected.DeviceUrl;
                if (string.IsNullOrEmpty(url))
                    return;
                device = new RTSPCameraEngine(url, userName, password);
            }
            ConnectionModel.AddDevice(device);
            ConnectionModel.AddSavedDevice(device);
            // IndexOf returns -1 when the device is not in the list, and that clears the
            // selection.
            _window.DevicesList.SelectedIndex = ConnectionModel.DeviceList.IndexOf(device);
        }

        private void ShowDeviceState(Device device)
        {
            // {3} is the newline, so the box reads the state, the error and then the DeviceInfo
            // text, each on its own line.
            _window.DeviceInfoTextBox.Text = string.Format("State: {0}{3}Error: {1}{3}{2}", device.CameraState,
                device.CameraError, device.DeviceInfo, Environment.NewLine);
        }

        /// <summary>
        /// Raised on the camera's thread.
        /// </summary>
        private void CurrentDevice_CameraStateChanged(object sender, CameraStateChangeEventArgs e)
        {
            var device = (Device)sender;
            // BeginInvoke queues the update without waiting; the device is captured so that the
            // update shows the device that raised the event.
            _window.Dispatcher.BeginInvoke(new Action(() => ShowDeviceState(device)));
        }
    }
}
