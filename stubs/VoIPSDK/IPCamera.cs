// Stand-in for the camera SDK (see README.md): network cameras and their discovery. No device is
// reached: the cameras that exist are the addresses in the environment variable VOIPSDK_CAMERAS,
// and each one sends the generated pictures and sound of a TestPattern.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ozeki.Media.IPCamera.Data;
using Ozeki.Media.IPCamera.Discovery;
using Ozeki.Media.Video;

namespace Ozeki.Media.IPCamera
{
    public enum IPCameraState
    {
        NoDevice,
        Connecting,
        Connected,
        Streaming
    }

    public enum IPCameraError
    {
        NoEndpoint
    }

    public class CameraStateEventArgs : EventArgs
    {
        public IPCameraState State { get; private set; }

        public CameraStateEventArgs(IPCameraState state)
        {
            State = state;
        }
    }

    public class CameraErrorEventArgs : EventArgs
    {
        public IPCameraError Error { get; private set; }

        public CameraErrorEventArgs(IPCameraError error)
        {
            Error = error;
        }
    }

    public static class IPCameraFactory
    {
        /// <summary>
        /// Addresses of the stand-in cameras, separated by ';', for example
        /// http://127.0.0.1:8080/onvif/device_service.
        /// </summary>
        public const string CamerasSetting = "VOIPSDK_CAMERAS";

        public static event EventHandler<DiscoveryEventArgs> DeviceDiscovered;

        /// <summary>
        /// The password is ignored in this stub, whereas the SDK's camera client uses the given
        /// credentials to log in to the device.
        /// </summary>
        public static IPCameraClient GetCamera(string url, string userName, string password)
        {
            return new IPCameraClient(url, userName);
        }

        /// <summary>
        /// Raises DeviceDiscovered for each camera of the setting.
        /// </summary>
        public static void DiscoverDevices()
        {
            foreach (var address in TestPattern.Setting(CamerasSetting))
            {
                Uri uri;
                var handler = DeviceDiscovered;
                if (Uri.TryCreate(address, UriKind.Absolute, out uri) && handler != null)
                    handler(null, new DiscoveryEventArgs(new DiscoveredDeviceInfo(uri)));
            }
        }

        internal static string HostOf(string url)
        {
            Uri uri;
            return Uri.TryCreate(url.Contains("://") ? url : "rtsp://" + url, UriKind.Absolute, out uri) ? uri.Host : url;
        }
    }

    /// <summary>
    /// A stand-in camera: once started it goes Connecting, Connected, Streaming and sends frames
    /// and sound until Disconnect; where no camera of the setting has its host it reports
    /// NoEndpoint and NoDevice.
    /// </summary>
    public class IPCameraClient
    {
        private readonly TestPattern _pattern;
        private readonly Dictionary<string, ImagingSetting> _imaging = new Dictionary<string, ImagingSetting>();

        public VideoChannel VideoChannel { get; private set; }
        public AudioChannel AudioChannel { get; private set; }
        public IPCameraState State { get; private set; }
        public string DomainHost { get; private set; }
        public IList<string> Streams { get; private set; }
        public string CurrentStream { get; private set; }
        public IList<string> UserNames { get; private set; }

        public event EventHandler<CameraStateEventArgs> CameraStateChanged;
        public event EventHandler<CameraErrorEventArgs> CameraErrorOccurred;
        public event EventHandler<EncodeEventArgs> EncodeTypesReady;
        public event EventHandler<StreamAttributeEventArgs> StreamAttributesReady;

        internal IPCameraClient(string url, string userName)
        {
            DomainHost = IPCameraFactory.HostOf(url);
            VideoChannel = new VideoChannel();
            AudioChannel = new AudioChannel();
            _pattern = new TestPattern(VideoChannel, AudioChannel);
            Streams = new[] { "MainStream", "SubStream" };
            CurrentStream = Streams[0];
            // The camera knows the account that opened it.
            UserNames = string.IsNullOrEmpty(userName) ? new string[0] : new[] { userName };
        }

        /// <summary>
        /// Connects in the background.
        /// </summary>
        public void Start()
        {
            if (State != IPCameraState.NoDevice)
                return;

            SetState(IPCameraState.Connecting);
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (!TestPattern.Setting(IPCameraFactory.CamerasSetting).Any(a => IPCameraFactory.HostOf(a) == DomainHost))
                {
                    Raise(CameraErrorOccurred, new CameraErrorEventArgs(IPCameraError.NoEndpoint));
                    SetState(IPCameraState.NoDevice);
                    return;
                }
                SetState(IPCameraState.Connected);
                Raise(EncodeTypesReady, new EncodeEventArgs("MJPEG", 26, "PCM", 11));
                RaiseStreamAttributes();
                _pattern.Start();
                SetState(IPCameraState.Streaming);
            });
        }

        public void Disconnect()
        {
            if (State == IPCameraState.NoDevice)
                return;

            _pattern.Stop();
            SetState(IPCameraState.NoDevice);
        }

        public void ChangeStream(string name)
        {
            if (!Streams.Contains(name))
                return;

            CurrentStream = name;
            _pattern.Width = name == Streams[0] ? 320 : 160;
            _pattern.Height = _pattern.Width * 3 / 4;
            RaiseStreamAttributes();
        }

        /// <summary>
        /// Moves at the given speeds, each from -1 to 1, until StopMove.
        /// </summary>
        public void ContinuousMove(float pan, float tilt, float zoom)
        {
            _pattern.PanSpeed = pan;
            _pattern.TiltSpeed = tilt;
            _pattern.ZoomSpeed = zoom;
        }

        public void StopMove()
        {
            ContinuousMove(0, 0, 0);
        }

        public ImagingSetting GetImagingSetting(string name)
        {
            lock (_imaging)
            {
                ImagingSetting setting;
                if (!_imaging.TryGetValue(name, out setting))
                    _imaging[name] = setting = new ImagingSetting();
                return setting;
            }
        }

        public void SetImagingValue(string name, float value)
        {
            var setting = GetImagingSetting(name);
            setting.Value = Math.Max(setting.Min, Math.Min(setting.Max, value));
        }

        private void RaiseStreamAttributes()
        {
            Raise(StreamAttributesReady, new StreamAttributeEventArgs(CurrentStream, TestPattern.FrameRate,
                _pattern.Width + "x" + _pattern.Height));
        }

        private void SetState(IPCameraState state)
        {
            State = state;
            Raise(CameraStateChanged, new CameraStateEventArgs(state));
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
                handler(this, args);
        }
    }
}

namespace Ozeki.Media.IPCamera.Data
{
    public class EncodeEventArgs : EventArgs
    {
        public string VideoEncodeType { get; private set; }
        public int VideoPayloadType { get; private set; }
        public string AudioEncodeType { get; private set; }
        public int AudioPayloadType { get; private set; }

        public EncodeEventArgs(string videoEncodeType, int videoPayloadType, string audioEncodeType, int audioPayloadType)
        {
            VideoEncodeType = videoEncodeType;
            VideoPayloadType = videoPayloadType;
            AudioEncodeType = audioEncodeType;
            AudioPayloadType = audioPayloadType;
        }
    }

    public class StreamAttributeEventArgs : EventArgs
    {
        public string StreamName { get; private set; }
        public int FrameRate { get; private set; }
        public string VideoResolution { get; private set; }

        public StreamAttributeEventArgs(string streamName, int frameRate, string videoResolution)
        {
            StreamName = streamName;
            FrameRate = frameRate;
            VideoResolution = videoResolution;
        }
    }

    /// <summary>
    /// The range and value of one imaging setting.
    /// </summary>
    public class ImagingSetting
    {
        public float Min { get; set; }
        public float Max { get; set; }
        public float Value { get; set; }

        public ImagingSetting()
        {
            Max = 100;
            Value = 50;
        }
    }
}

namespace Ozeki.Media.IPCamera.Discovery
{
    public class DiscoveredDeviceInfo
    {
        public Uri Uri { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }

        public DiscoveredDeviceInfo(Uri uri)
        {
            Uri = uri;
            Host = uri.Host;
            Port = uri.Port;
        }
    }

    public class DiscoveryEventArgs : EventArgs
    {
        public DiscoveredDeviceInfo Device { get; private set; }

        public DiscoveryEventArgs(DiscoveredDeviceInfo device)
        {
            Device = device;
        }
    }
}
