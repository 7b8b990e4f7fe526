/*
 * Holds one camera's connection settings and a set of media handlers that the constructor creates
 * once: a connector, a motion detector, a voice filter, a bitmap provider for display and a
 * snapshot handler. Subclasses do the real work by overriding InnerConnect, Disconnect, the
 * capture and voice-detection methods and the info methods, which here do nothing, return false or
 * return an empty string. Connect only forwards to InnerConnect, so a plain Device never connects.
 * Assigning CameraState raises CameraStateChanged on the assigning thread. Snapshots and
 * recordings get file names stamped to the millisecond, in the given folder or the program's
 * folder.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Timers;
using Onvif_IP_Camera_Manager.LOG;
using Ozeki.Media;
using Ozeki.Media.IPCamera;
using Ozeki.Media.IPCamera.Discovery;
using Ozeki.Media.MediaHandlers;
using Ozeki.Media.MediaHandlers.Audio;
using Ozeki.Media.MediaHandlers.Video;
using Ozeki.Media.MJPEGStreaming;
using Ozeki.Media.Video;
using Ozeki.VoIP;

namespace Onvif_IP_Camera_Manager.Model.Data
{
    /// <summary>
    /// A camera of any type with its media handlers; the engines derive from it and do the
    /// connecting.
    /// </summary>
    public class Device : IDisposable
    {
        #region Variables

        /// <summary>
        /// Backing field, so that every assignment through CameraState can raise the event.
        /// </summary>
        private IPCameraState _cameraState;

        public DeviceType Type { get; set; }
        public string DeviceUrl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public VideoDeviceInfo WebCameraInfo { get; set; }
        public DiscoveredDeviceInfo DiscoveredCameraInfo { get; set; }
        public IPCameraClient OnvifCamera { get; set; }
        public MJPEGConnection MJPEGClient { get; set; }
        public string CameraError { get; set; }
        public bool IsOnvifActive { get; set; }

        public IPCameraState CameraState
        {
            get { return _cameraState; }
            // Raises the event on every assignment, even when the value is unchanged, and on
            // whatever thread assigns it; MainViewModel moves the update onto the window's
            // dispatcher for this reason.
            set
            {
                _cameraState = value;
                // Copying the delegate first means an unsubscribe between the null check and the
                // call cannot leave a null handler to invoke.
                var handler = CameraStateChanged;
                if (handler != null)
                    handler(this, new CameraStateChangeEventArgs(value));
            }
        }

        public MediaConnector Connector { get; private set; }
        public MotionDetector MotionDetector { get; private set; }
        public VADFilter VadFilter { get; private set; }
        public BitmapSourceProvider BitmapSourceProvider { get; private set; }
        public SnapshotHandler SnapshotHandler { get; private set; }
        /// <summary>
        /// Null until InitializeVideoCapture runs; each call replaces it with a new recorder for a
        /// new file.
        /// </summary>
        public MultiplexRecorder VideoRecorder { get; private set; }
        public bool IsRecording { get; set; }

        public string MotionDirectoryPath { get; set; }
        public bool IsSoundDetected { get; set; }
        public string SoundFilePath { get; set; }
        public WaveStreamRecorder WaveStreamRecorder { get; set; }
        /// <summary>
        /// Neither this timer nor WaveStreamRecorder is created here; Dispose disposes them only
        /// when a subclass has set them.
        /// </summary>
        public Timer SoundTimer { get; set; }
        /// <summary>
        /// Length of a sound clip in seconds.
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Null here; an engine that sends video overrides it, as AudioSender does for sound.
        /// </summary>
        public virtual IVideoSender VideoSender
        {
            get { return null; }
        }

        public virtual IAudioSender AudioSender
        {
            get { return null; }
        }

        /// <summary>
        /// The device info, then the video and the audio stream info.
        /// </summary>
        public string DeviceInfo
        {
            // With the base methods this is an empty string; WebCameraEngine adds its camera's
            // name and a newline.
            get { return GetDeviceInfo() + GetVideoStreamInfo() + GetAudioStreamInfo(); }
        }

        #endregion Variables

        #region Events

        public event EventHandler<CameraStateChangeEventArgs> CameraStateChanged;
        /// <summary>
        /// Raised with the path of each finished sound clip.
        /// </summary>
        public event EventHandler<VoIPEventArgs<string>> GetFilePath;

        #endregion Events

        public Device()
        {
            // Clips default to 10 seconds.
            Duration = 10;
            Connector = new MediaConnector();
            MotionDetector = new MotionDetector();
            VadFilter = new VADFilter();
            BitmapSourceProvider = new BitmapSourceProvider();
            SnapshotHandler = new SnapshotHandler();
            MotionDetector.MotionDetected += MotionDetector_MotionDetected;
            // VadFilterVoiceDetected is virtual, so this one subscription delivers voice events to
            // a subclass override.
            VadFilter.VoiceDetected += VadFilterVoiceDetected;
        }

        #region Public Methods

        public bool Connect()
        {
            return InnerConnect();
        }

        public virtual void Disconnect()
        {
        }

        public void Dispose()
        {
            // Stops detection and releases the sound objects; the camera link and the connector's
            // wiring are left to Disconnect.
            MotionDetector.Stop();
            VadFilter.Enabled = false;
            if (SoundTimer != null)
                SoundTimer.Dispose();
            if (WaveStreamRecorder != null)
                WaveStreamRecorder.Dispose();
        }

        /// <summary>
        /// Saves the last frame as a JPEG in path, or beside the program when path is empty.
        /// </summary>
        public void TakeSnapshot(string path)
        {
            var snapshot = SnapshotHandler.TakeSnapshot();
            // When the handler gives no image, nothing is saved or logged.
            if (snapshot == null)
                return;

            // Two snapshots within the same millisecond get the same name.
            var file = TimeStampedPath(path, ".jpg");
            // The image is disposed after it is written.
            using (snapshot)
                snapshot.Save(file, ImageFormat.Jpeg);
            Log.Write("The snapshot has been saved at the location: " + file);
        }

        public virtual void StartCaptureVideo(string capturePath)
        {
        }

        public virtual void StopCaptureVideo()
        {
        }

        public virtual void StartVoiceDetection(string path)
        {
        }

        public virtual void StopVoiceDetection()
        {
        }

        #endregion
        #region Protected Methods

        /// <summary>
        /// Creates VideoRecorder for a new file in path, or beside the program, and returns the
        /// file's path.
        /// </summary>
        protected string InitializeVideoCapture(string path)
        {
            var file = TimeStampedPath(path, ".mjpeg");
            VideoRecorder = new MultiplexRecorder(file);
            return file;
        }

        /// <summary>
        /// The base has no way to connect, so Connect on a plain Device returns false.
        /// </summary>
        protected virtual bool InnerConnect()
        {
            return false;
        }

        protected virtual string GetDeviceInfo()
        {
            return string.Empty;
        }

        protected virtual string GetVideoStreamInfo()
        {
            return string.Empty;
        }

        protected virtual string GetAudioStreamInfo()
        {
            return string.Empty;
        }

        protected virtual void VadFilterVoiceDetected(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Lets subclasses raise GetFilePath, which they cannot invoke directly.
        /// </summary>
        protected void OnGetFilePath(VoIPEventArgs<string> e)
        {
            var handler = GetFilePath;
            if (handler != null)
                handler(this, e);
        }

        #endregion
        #region Event Handlers

        private void MotionDetector_MotionDetected(object sender, EventArgs e)
        {
            // A device with no DeviceUrl logs a line beginning with " - ".
            Log.Motion(string.Format("{0} - Motion detected", DeviceUrl));
        }

        #endregion

        private static string TimeStampedPath(string directory, string extension)
        {
            if (string.IsNullOrEmpty(directory))
                directory = AppDomain.CurrentDomain.BaseDirectory;
            // The name has the form year-month-day_hour-minute-second-millisecond plus the
            // extension, such as ".jpg"; a null or empty directory falls back to the program's
            // folder.
            return Path.Combine(directory, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + extension);
        }
    }
}
