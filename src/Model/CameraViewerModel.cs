using Ozeki.Media.IPCamera;
using Ozeki.Media.MediaHandlers.Video;
using Ozeki.Media.Video;
using Ozeki.Media.Video.Controls;
using Onvif_IP_Camera_Manager.Model.Data;
using Onvif_IP_Camera_Manager.Model.Helpers;
using Onvif_IP_Camera_Manager.View;
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;

namespace Onvif_IP_Camera_Manager.Model
{
    /// <summary>
    ///     Camera Viewer model. It's role is to store the state of the current
    ///     camera and perform the actions on the given IP Camera.
    /// </summary>
    public class CameraViewerModel : INotifyPropertyChanged
    {
        #region public members

        /// <summary>
        ///     Active devices.
        /// </summary>
        public ConnectionModel ConnectionModel { get; private set; }

        /// <summary>
        ///     Selected file path.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        ///     Selected registered device.
        /// </summary>
        public int DefaultDeviceIndex
        {
            get
            {
                return _defaultDeviceIndex;
            }
            set
            {
                _defaultDeviceIndex = value;
                // The change is raised on every set, even when the value is the same.
                OnPropertyChanged("DefaultDeviceIndex");
            }
        }

        /// <summary>
        ///     Current device.
        /// </summary>
        public Device CurrentDevice
        {
            get
            {
                return _device;
            }
            set
            {
                // Stop the viewer of the previous device.
                StopViewer();

                // The previous device's viewer is stopped before the field changes, because
                // StopViewer acts on whatever device is held at that moment. When no device was
                // held before, StopViewer returns without doing anything.
                _device = value;

                OnPropertyChanged("CurrentDevice");

                // Start the viewer for the current device.
                StartViewer();
            }
        }

        /// <summary>
        ///     Command for the FilePath picker button.
        /// </summary>
        public ICommand BtnFilePathCommand { get; private set; }

        /// <summary>
        ///     Command for the snapshot button.
        /// </summary>
        public ICommand BtnSnapshotCommand { get; private set; }

        /// <summary>
        ///     Command for the video capture button.
        /// </summary>
        public ICommand BtnStartVideoCommand { get; private set; }

        /// <summary>
        ///     Command for the video stop button.
        /// </summary>
        public ICommand BtnStopVideoCommand { get; private set; }

        #endregion public members

        #region private members

        /// <summary>
        ///     For locking.
        /// </summary>
        private object _sync;

        /// <summary>
        ///     Current selected device index.
        /// </summary>
        private int _defaultDeviceIndex;

        /// <summary>
        ///     Initial image provider of the viewer.
        /// </summary>
        private BitmapSourceProvider _bitmapSourceProvider;

        /// <summary>
        ///     Active Device.
        /// </summary>
        private Device _device;

        /// <summary>
        ///     The owner view.
        /// </summary>
        private CameraViewerControl _owner;

        #endregion private members

        #region events

        /// <summary>
        ///     Notifies the UI of the changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion events

        #region public functions

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="owner"></param>
        public CameraViewerModel(CameraViewerControl owner)
        {
            // The lock object is created first, so it exists before any selection handler can lock
            // on it.
            _sync = new object();
            // The owner's Viewer is only used later, through InitializeModel and the handlers,
            // because it may not exist while the control is still being built.
            _owner = owner;

            // Get the connection model.
            ConnectionModel = ConnectionModel.Instance;

            // Create the initial image provider.
            _bitmapSourceProvider = new BitmapSourceProvider();

            // Initialize the commands.
            InitializeCommands();
        }

        /// <summary>
        ///     Must be called externaly after the control has been initialized. (Not in the constructor!)
        /// </summary>
        public void InitializeModel()
        {
            // Set the viewer's image provider.
            _owner.Viewer.SetImageProvider(_bitmapSourceProvider);
        }

        #endregion public functions

        #region private functions

        /// <summary>
        ///     Called when the selection has been changed.
        /// </summary>
        internal void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Threadsafe.
            lock (_sync)
            {
                // A sender that is not a ComboBox gives null here, and that is handled the same as
                // having no selection.
                System.Windows.Controls.ComboBox combobox = sender as System.Windows.Controls.ComboBox;
                // SelectedIndex is -1 when nothing is selected. CurrentDevice keeps its old value
                // in that case, so StopViewer stops the device that was shown last.
                if (combobox == null || combobox.SelectedIndex < 0) // -> if there's no selection.
                {
                    // Stop the viewer.
                    StopViewer();
                    return;
                }

                // Get the device.
                CurrentDevice = ConnectionModel.ActiveDevices[combobox.SelectedIndex];

                // Start the device.
                if (CurrentDevice != null)
                {
                    // Change the source and restart the media streaming.
                    if (CurrentDevice.CameraState == IPCameraState.Streaming)
                    {
                        // The CurrentDevice setter above has already set this device's provider
                        // and started the viewer. This call does the same again.
                        StartViewer();
                    }
                    else
                    {
                        // Invoke the GUI so it's safe.
                        InvokeGUI(() => _owner.Viewer.SetImageProvider(CurrentDevice.BitmapSourceProvider));

                        // Stop the viewer.
                        StopViewer();
                    }

                    // This raises the change again after the streaming-dependent step. The setter
                    // already raised it once, before that step.
                    OnPropertyChanged("CurrentDevice");
                }
            }
        }

        /// <summary>
        ///     Initializes the commands.
        /// </summary>
        private void InitializeCommands()
        {
            BtnFilePathCommand = new RelayCommand(() =>
            {
                // Create the filepath picker.
                FolderBrowserDialog folderPicker = new FolderBrowserDialog();

                // Set the folder to C.
                folderPicker.SelectedPath = @"C:\";

                // Show the folder picker.
                DialogResult result = folderPicker.ShowDialog();

                // If the result is OK (Not cancelled)
                if (result == DialogResult.OK)
                {
                    // Change the file path.
                    FilePath = folderPicker.SelectedPath;

                    // FilePath is an auto-property that raises nothing, so the change is announced
                    // here for the binding.
                    OnPropertyChanged("FilePath");
                }
            });

            BtnSnapshotCommand = new RelayCommand(() =>
            {
                // Each camera command does nothing until a device has been selected.
                if (CurrentDevice == null)
                {
                    return;
                }

                // Take snapshot.
                CurrentDevice.TakeSnapshot(FilePath);
            });

            BtnStartVideoCommand = new RelayCommand(() =>
            {
                if (CurrentDevice == null)
                {
                    return;
                }

                // Start recording video.
                CurrentDevice.StartCaptureVideo(FilePath);
            });

            BtnStopVideoCommand = new RelayCommand(() =>
            {
                if (CurrentDevice == null)
                {
                    return;
                }

                // Stop recording video.
                CurrentDevice.StopCaptureVideo();
            });
        }

        /// <summary>
        ///     Starts the viewer.
        /// </summary>
        private void StartViewer()
        {
            // Without a viewer or a device this returns without effect, for example before the
            // control has created its viewer.
            if (_owner.Viewer == null || CurrentDevice == null)
            {
                return;
            }

            // Change it's bitmap source provider to the current device's source provider.
            _owner.Viewer.SetImageProvider(CurrentDevice.BitmapSourceProvider);

            // Start the viewer.
            _owner.Viewer.Start();
        }

        /// <summary>
        ///     Stops the viewer.
        /// </summary>
        private void StopViewer()
        {
            // The viewer is only stopped, not disposed, because the next device starts it again.
            // If no device is held, nothing is stopped.
            if (_owner.Viewer == null || CurrentDevice == null)
            {
                return;
            }

            _owner.Viewer.Stop();
        }

        /// <summary>
        ///     Invokes the GUI. It's the WPF equivalent of calling a function on the main (GUI) thread.
        /// </summary>
        /// <param name="action">Logic/function to execute.</param>
        private void InvokeGUI(Action action)
        {
            // Dispatcher.CurrentDispatcher is the dispatcher of the calling thread. BeginInvoke
            // only queues the action and returns at once. In the selection handler this means
            // StopViewer runs first and the provider is set afterwards, once the lock has been
            // released.
            Dispatcher.CurrentDispatcher.BeginInvoke(action);
        }

        /// <summary>
        ///     Notifies the UI of the changes.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion private functions
    }
}
