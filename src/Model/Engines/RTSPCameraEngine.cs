/*
 * Controls an ONVIF camera that IPCameraFactory builds from a URL, user name and password. Its
 * video feeds the base class's motion detector, bitmap source provider and snapshot handler, and
 * its audio feeds recording and voice detection. InnerConnect only starts the camera; the real
 * state arrives later through CameraStateChanged, which copies it into CameraState and tears the
 * pipeline down when the camera reports NoDevice. Encode and stream attributes are cached as they
 * are announced and back the info methods. Voice detection chains VadFilter, a WaveStreamRecorder
 * and a one-shot timer: a detection records audio for Duration seconds, then the file path is
 * reported and detection resumes.
 */
using System;
using System.Text;
using System.Timers;
using Onvif_IP_Camera_Manager.LOG;
using Onvif_IP_Camera_Manager.Model.Data;
using Ozeki.Media;
using Ozeki.Media.IPCamera;
using Ozeki.Media.IPCamera.Data;
using Ozeki.Media.MediaHandlers;
using Ozeki.VoIP;
using Timer = System.Timers.Timer;

namespace Onvif_IP_Camera_Manager.Model.Engines
{
    /// <summary>
    /// Class that connects to a RTSP Camera which supports ONVIF Specification
    /// </summary>
    class RTSPCameraEngine : Device
    {
        /// <summary>
        /// Last encode types announced by the camera; this is null until the first EncodeTypesReady
        /// event, and both stream info methods return empty text until then.
        /// </summary>
        private EncodeEventArgs _encodeInfo;
        /// <summary>
        /// Last stream attributes announced by the camera; GetDeviceInfo returns empty text until
        /// StreamAttributesReady has fired.
        /// </summary>
        private StreamAttributeEventArgs _streamInfo; 

        /// <summary>
        /// Gets the video sender of the RTSP camera
        /// </summary>
        public override IVideoSender VideoSender
        {
            // Null when there is no camera or the camera has no video channel.
            get { return OnvifCamera != null && OnvifCamera.VideoChannel != null ? OnvifCamera.VideoChannel : null; }
        }

        /// <summary>
        /// Gets the Audio sender of the RTSP Camera
        /// </summary>
        public override IAudioSender AudioSender
        {
            get { return OnvifCamera != null && OnvifCamera.AudioChannel != null ? OnvifCamera.AudioChannel : null; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal RTSPCameraEngine()
        {
            // This constructor leaves OnvifCamera unset, so InnerConnect reports "No camera"
            // unless OnvifCamera is assigned another way.
            Type = DeviceType.RtspCamera;
        }

        /// <summary>
        /// Creates a onvif camera
        /// </summary>
        /// <param name="deviceUrl">Gets the device url of the RTSP url eg: 192.168.1.2</param>
        /// <param name="userName">Gets the user name</param>
        /// <param name="password">Gets the password to access the camera</param>
        internal RTSPCameraEngine(string deviceUrl, string userName, string password)
            : this()
        {
            DeviceUrl = deviceUrl;
            UserName = userName;
            Password = password;
            // A camera already present is kept; otherwise the factory builds one from the given
            // URL and credentials.
            if (OnvifCamera == null)
                OnvifCamera = IPCameraFactory.GetCamera(DeviceUrl, UserName, Password);
            // These events are attached once per instance, here, while the state and error events
            // are attached on each connect.
            OnvifCamera.EncodeTypesReady += OnvifCamera_EncodeTypesReady;
            OnvifCamera.StreamAttributesReady += OnvifCamera_StreamAttributesReady;
        }

        void OnvifCamera_EncodeTypesReady(object sender, EncodeEventArgs e)
        {
            _encodeInfo = e;
        }

        void OnvifCamera_StreamAttributesReady(object sender, StreamAttributeEventArgs e)
        {
            _streamInfo = e;
        }

        #region Public Methods
        /// <summary>
        /// Disconnects the RTSP camera
        /// </summary>
        public override void Disconnect()
        {
            DisconnectRTSPCam();
        }

        /// <summary>
        /// Starts capturing the video from the RTSP camera
        /// </summary>
        /// <param name="capturePath">Gets the path where the video has to be saved</param>
        public override void StartCaptureVideo(string capturePath)
        {
            if (OnvifCamera == null)
                return;

            var path = InitializeVideoCapture(capturePath);
            // Audio and video are each wired only if their channel exists, so a camera without
            // audio records video alone.
            if (OnvifCamera.AudioChannel != null)
                Connector.Connect(OnvifCamera.AudioChannel, VideoRecorder.AudioRecorder);

            if (OnvifCamera.VideoChannel != null)
                Connector.Connect(OnvifCamera.VideoChannel, VideoRecorder.VideoRecorder);

            IsRecording = true;
            Log.Motion("Video capture has been started");
            Log.Write("The captured video will be saved at the location: " + path);
        }

        /// <summary>
        /// Stops capturing the video from the RTSP camera
        /// </summary>
        public override void StopCaptureVideo()
        {
            // Unhooking happens before Multiplex, so no more samples reach the recorders while it
            // runs; the same channel checks as in StartCaptureVideo apply.
            if (VideoRecorder == null || !IsRecording)
                return;

            if (OnvifCamera.AudioChannel != null)
                Connector.Disconnect(OnvifCamera.AudioChannel, VideoRecorder.AudioRecorder);

            if (OnvifCamera.VideoChannel != null)
                Connector.Disconnect(OnvifCamera.VideoChannel, VideoRecorder.VideoRecorder);

            VideoRecorder.Multiplex();
            IsRecording = false;
            Log.Motion("Video capture has been stopped");
        }

        /// <summary>
        /// Starts voice detection when the camera receives sound
        /// </summary>
        /// <param name="path">Gets the path where the sound has to be saved</param>
        public override void StartVoiceDetection(string path)
        {
            // Nothing happens unless a camera with an audio channel and a VadFilter both exist; in
            // that case path is kept as the folder for recorded sound files.
            if (OnvifCamera == null || VadFilter == null || OnvifCamera.AudioChannel == null)
                return;

            VadFilter.Enabled = true;
            Log.Motion("Sound detection has been started");
            Connector.Connect(OnvifCamera.AudioChannel, VadFilter);
            // MotionDirectoryPath is read later by VadFilterVoiceDetected; an empty value sends
            // recordings to the application base directory.
            MotionDirectoryPath = path;
        }

        /// <summary>
        /// Stops voice detection when the camera receives sound
        /// </summary>
        public override void StopVoiceDetection()
        {
            // The filter is disabled before the camera checks, so detection stops even when there
            // is no camera or audio channel to unhook.
            VadFilter.Enabled = false;
            if (OnvifCamera == null || OnvifCamera.AudioChannel == null)
                return;
            Connector.Disconnect(OnvifCamera.AudioChannel, VadFilter);
            Log.Motion("Sound detection has been stopped");
        }


        #endregion
        #region Protected Methods

        /// <summary>
        /// Connect camera
        /// </summary>
        protected override bool InnerConnect()
        {
            // Returning true only means the camera was started; connection success or failure is
            // reported afterwards through CameraStateChanged and CameraErrorOccurred.
            if (OnvifCamera == null)
            {
                CameraError = "No camera";
                CameraState = IPCameraState.NoDevice;
                Log.Write("Cannot access onvif camera");
                return false;
            }
            else
            {
                CameraError = string.Empty;
                // State and error handlers are removed first so that a reconnect attaches them once.
                OnvifCamera.CameraStateChanged -= OnvifCamera_CameraStateChanged;
                OnvifCamera.CameraErrorOccurred -= OnvifCamera_CameraErrorOccurred;
                OnvifCamera.CameraStateChanged += OnvifCamera_CameraStateChanged;
                OnvifCamera.CameraErrorOccurred += OnvifCamera_CameraErrorOccurred;
                // The pipeline is wired before Start, so the first frames reach the motion
                // detector, the bitmap source provider and the snapshot handler.
                Connector.Connect(OnvifCamera.VideoChannel, MotionDetector);
                Connector.Connect(MotionDetector, BitmapSourceProvider);
                Connector.Connect(OnvifCamera.VideoChannel, SnapshotHandler);
                OnvifCamera.Start();
                Log.Write(string.Format("{0} - RTSP camera is connecting.", OnvifCamera.DomainHost));
                return true;
            }
        }

        /// <summary>
        /// Gets the device info
        /// </summary>
        protected override string GetDeviceInfo()
        {
            // Empty text is returned until the camera is past NoDevice and stream attributes have
            // arrived; after that the output is three lines plus a blank line.
            if (OnvifCamera == null || OnvifCamera.State == IPCameraState.NoDevice || _streamInfo == null)
                return string.Empty;

            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Stream name: {0}", _streamInfo.StreamName));
            sb.AppendLine(string.Format("Framerate: {0}", _streamInfo.FrameRate));
            sb.AppendLine(string.Format("Video resolution: {0}", _streamInfo.VideoResolution));
            sb.AppendLine();

            return sb.ToString();
        }

        protected override string GetAudioStreamInfo()
        {
            // Same guard as GetDeviceInfo, but keyed on the cached encode types.
            if (OnvifCamera == null || OnvifCamera.State == IPCameraState.NoDevice || _encodeInfo == null)
                return string.Empty;

            var sb = new StringBuilder();
            sb.AppendLine("- Audio Encoding");
            sb.AppendLine(string.Format("\t Encoding: {0}", _encodeInfo.AudioEncodeType));
            sb.AppendLine(string.Format("\t Payload Type: {0}", _encodeInfo.AudioPayloadType));

            return sb.ToString();
        }

        protected override string GetVideoStreamInfo()
        {
            if (OnvifCamera == null || OnvifCamera.State == IPCameraState.NoDevice || _encodeInfo == null)
                return string.Empty;

            var sb = new StringBuilder();
            sb.AppendLine("- Video Encoding");
            sb.AppendLine(string.Format("\t Encoding: {0}", _encodeInfo.VideoEncodeType));
            sb.AppendLine(string.Format("\t Payload Type: {0}", _encodeInfo.VideoPayloadType));
            sb.AppendLine();

            return sb.ToString();
        }

        #endregion
        #region Event Handlers
        /// <summary>
        /// Detects the sound and starts recording the sound view
        /// </summary>
        protected override void VadFilterVoiceDetected(object sender, EventArgs e)
        {
            // IsSoundDetected blocks a second recording while one is running, and the filter also
            // stays disabled until ElapsedVoice turns it back on.
            if (IsSoundDetected || OnvifCamera == null)
                return;

            VadFilter.Enabled = false;
            // File names come from local time parts, unpadded, each followed by its unit letter,
            // so a minute of 5 gives "5m-".
            var dateTime =
                DateTime.Now.Year + "y-" +
                DateTime.Now.Month + "m-" +
                DateTime.Now.Day + "d-" +
                DateTime.Now.Hour + "h-" +
                DateTime.Now.Minute + "m-" +
                DateTime.Now.Second + "s";
            // With no folder set, the file goes to the application base directory; otherwise it
            // goes into MotionDirectoryPath joined with a backslash.
            var path = string.IsNullOrEmpty(MotionDirectoryPath)
                ? AppDomain.CurrentDomain.BaseDirectory + dateTime + ".wav"
                : MotionDirectoryPath + @"\" + dateTime + ".wav";
            SoundFilePath = path;
            WaveStreamRecorder = new WaveStreamRecorder(path);
            Connector.Connect(OnvifCamera.AudioChannel, WaveStreamRecorder);
            SoundTimer = new Timer();
            SoundTimer.Elapsed += ElapsedVoice;
            // Duration is in seconds; for Duration 10 the interval is 10000 ms, and AutoReset
            // false makes the timer fire once.
            SoundTimer.Interval = Duration * 1000;
            SoundTimer.AutoReset = false;
            SoundTimer.Start();
            WaveStreamRecorder.Start();
            IsSoundDetected = true;
            Log.Motion("Sound detected");
            Log.Write("The detected audio will be saved at the location: " + path);
        }

        private void OnvifCamera_CameraStateChanged(object sender, CameraStateEventArgs e)
        {
            // IsOnvifActive is true only in the Connected state; any other state clears it.
            CameraState = e.State;
            if (e.State == IPCameraState.Connected)
                IsOnvifActive = true;
            else
                IsOnvifActive = false;

            // On NoDevice both handlers are detached and the pipeline is unwired; the next
            // InnerConnect reattaches them.
            if (e.State == IPCameraState.NoDevice)
            {
                OnvifCamera.CameraStateChanged -= OnvifCamera_CameraStateChanged;
                OnvifCamera.CameraErrorOccurred -= OnvifCamera_CameraErrorOccurred;
                DisconnectRTSPCam();
            }
        }

        private void OnvifCamera_CameraErrorOccurred(object sender, CameraErrorEventArgs e)
        {
            // Only the latest error is kept, as text; InnerConnect clears it on each attempt.
            CameraError = e.Error.ToString();
        }

        /// <summary>
        /// Unhooks the motion and snapshot chain before closing the camera; recorder and voice
        /// detection connections are left to their own stop methods.
        /// </summary>
        private void DisconnectRTSPCam()
        {
            if (OnvifCamera == null)
                return;
            Connector.Disconnect(OnvifCamera.VideoChannel, MotionDetector);
            Connector.Disconnect(MotionDetector, BitmapSourceProvider);
            Connector.Disconnect(OnvifCamera.VideoChannel, SnapshotHandler);
            OnvifCamera.Disconnect();
            Log.Write(string.Format("{0} - RTSP camera disconnected", OnvifCamera.DomainHost));
        }

        /// <summary>
        /// Raised by the System.Timers timer on a thread-pool thread, not on the UI thread.
        /// </summary>
        private void ElapsedVoice(object sender, EventArgs eventArgs)
        {
            // The timer is unsubscribed and disposed, so each detection gets a fresh one.
            if (SoundTimer != null)
            {
                SoundTimer.Stop();
                SoundTimer.Elapsed -= ElapsedVoice;
                SoundTimer.Dispose();
            }
            Connector.Disconnect(OnvifCamera.AudioChannel, WaveStreamRecorder);

            WaveStreamRecorder.Stop();
            WaveStreamRecorder.Dispose();
            // Detection is switched back on only after the file is stopped and disposed, and then
            // the saved path is reported through OnGetFilePath.
            VadFilter.Enabled = true;
            IsSoundDetected = false;
            Log.Motion("Sound recording has stopped");
            OnGetFilePath(new VoIPEventArgs<string>(SoundFilePath));
        }
        #endregion
    }
}
