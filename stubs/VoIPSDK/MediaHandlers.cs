// Stand-in for the camera SDK (see README.md): the media handlers. The connector, the motion
// detector, the voice filter, the snapshot handler and the WAV recorder do their real work; the
// video recorder writes motion JPEG and WAV in place of an encoded video file.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Ozeki.Media.MediaHandlers
{
    /// <summary>
    /// Joins senders to receivers.
    /// </summary>
    public class MediaConnector
    {
        public void Connect(IVideoSender sender, IVideoReceiver receiver)
        {
            // Removed first, so that connecting a pair twice does not deliver each frame twice.
            sender.VideoSent -= receiver.ReceiveFrame;
            sender.VideoSent += receiver.ReceiveFrame;
        }

        public void Disconnect(IVideoSender sender, IVideoReceiver receiver)
        {
            sender.VideoSent -= receiver.ReceiveFrame;
        }

        public void Connect(IAudioSender sender, IAudioReceiver receiver)
        {
            sender.AudioSent -= receiver.ReceiveAudio;
            sender.AudioSent += receiver.ReceiveAudio;
        }

        public void Disconnect(IAudioSender sender, IAudioReceiver receiver)
        {
            sender.AudioSent -= receiver.ReceiveAudio;
        }
    }

    /// <summary>
    /// Keeps a copy of the last frame it received.
    /// </summary>
    public class SnapshotHandler : IVideoReceiver
    {
        private readonly object _sync = new object();
        private Bitmap _lastFrame;

        public void ReceiveFrame(Bitmap frame)
        {
            var copy = new Bitmap(frame);
            lock (_sync)
            {
                if (_lastFrame != null)
                    _lastFrame.Dispose();
                _lastFrame = copy;
            }
        }

        /// <summary>
        /// Returns a copy of the last frame, or null before the first one.
        /// </summary>
        public Bitmap TakeSnapshot()
        {
            lock (_sync)
                return _lastFrame == null ? null : new Bitmap(_lastFrame);
        }
    }

    /// <summary>
    /// Writes the sound it receives between Start and Stop to a WAV file.
    /// </summary>
    public class WaveStreamRecorder : IAudioReceiver, IDisposable
    {
        private readonly object _sync = new object();
        private readonly string _path;
        private WaveFileWriter _writer;
        private bool _recording;

        public WaveStreamRecorder(string path)
        {
            _path = path;
        }

        public void Start()
        {
            lock (_sync)
                _recording = true;
        }

        public void ReceiveAudio(byte[] pcm)
        {
            lock (_sync)
            {
                if (!_recording)
                    return;
                // The file is made with the first sound, so a recorder that hears none leaves none.
                if (_writer == null)
                    _writer = new WaveFileWriter(_path, new WaveFormat(AudioChannel.SampleRate, 16, 1));
                _writer.Write(pcm, 0, pcm.Length);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _recording = false;
                if (_writer != null)
                    _writer.Dispose();
                _writer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// Stand-in for the video recorder: the frames go to its path as motion JPEG, the sound to a
    /// WAV file beside it; Multiplex closes both.
    /// </summary>
    public class MultiplexRecorder
    {
        public WaveStreamRecorder AudioRecorder { get; private set; }
        public JpegStreamWriter VideoRecorder { get; private set; }

        public MultiplexRecorder(string path)
        {
            VideoRecorder = new JpegStreamWriter(path);
            AudioRecorder = new WaveStreamRecorder(Path.ChangeExtension(path, ".wav"));
            AudioRecorder.Start();
        }

        public void Multiplex()
        {
            VideoRecorder.Close();
            AudioRecorder.Stop();
        }
    }

    /// <summary>
    /// Appends each frame it receives to a file as a JPEG picture.
    /// </summary>
    public class JpegStreamWriter : IVideoReceiver
    {
        private readonly object _sync = new object();
        private FileStream _file;

        public JpegStreamWriter(string path)
        {
            _file = File.Create(path);
        }

        public void ReceiveFrame(Bitmap frame)
        {
            lock (_sync)
                if (_file != null)
                    frame.Save(_file, ImageFormat.Jpeg);
        }

        public void Close()
        {
            lock (_sync)
            {
                if (_file != null)
                    _file.Dispose();
                _file = null;
            }
        }
    }
}

namespace Ozeki.Media.MediaHandlers.Video
{
    /// <summary>
    /// Passes frames on to the viewer.
    /// </summary>
    public class BitmapSourceProvider : VideoChannel, IVideoReceiver
    {
        public void ReceiveFrame(Bitmap frame)
        {
            Send(frame);
        }
    }

    /// <summary>
    /// Passes frames on and, while started, compares each frame with the one before it: motion is
    /// when enough pixels (amount sensitivity) changed by enough (intensity sensitivity). Both
    /// sensitivities run from 0 to 10.
    /// </summary>
    public class MotionDetector : VideoChannel, IVideoReceiver
    {
        private byte[] _previous;
        private bool _started;
        private bool _inMotion;

        public int PixelIntensitySensitivity { get; set; }
        public int PixelAmountSensitivity { get; set; }

        /// <summary>
        /// Raised when motion starts, not on every frame while it goes on.
        /// </summary>
        public event EventHandler MotionDetected;

        public MotionDetector()
        {
            PixelIntensitySensitivity = 5;
            PixelAmountSensitivity = 5;
        }

        public void Start()
        {
            _started = true;
        }

        public void Stop()
        {
            _started = false;
            _previous = null;
            _inMotion = false;
        }

        public void ReceiveFrame(Bitmap frame)
        {
            if (_started)
                Detect(frame);
            Send(frame);
        }

        private void Detect(Bitmap frame)
        {
            var data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            var pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            frame.UnlockBits(data);
            var previous = _previous;
            _previous = pixels;
            if (previous == null || previous.Length != pixels.Length)
                return;

            // A pixel has changed when its three colour differences add up to more than the limit.
            var intensityLimit = (10 - PixelIntensitySensitivity) * 30;
            var changed = 0;
            for (var i = 0; i < pixels.Length; i += 4)
            {
                if (Math.Abs(pixels[i] - previous[i]) + Math.Abs(pixels[i + 1] - previous[i + 1]) +
                    Math.Abs(pixels[i + 2] - previous[i + 2]) > intensityLimit)
                    changed++;
            }
            // At sensitivity s more than (10 - s) percent of the pixels must change.
            var motion = changed * 100 > pixels.Length / 4 * (10 - PixelAmountSensitivity);
            var handler = MotionDetected;
            if (motion && !_inMotion && handler != null)
                handler(this, EventArgs.Empty);
            _inMotion = motion;
        }
    }
}

namespace Ozeki.Media.MediaHandlers.Audio
{
    /// <summary>
    /// While enabled, raises VoiceDetected for each chunk whose level passes the threshold.
    /// </summary>
    public class VADFilter : IAudioReceiver
    {
        /// <summary>
        /// Root mean square of the 16-bit samples.
        /// </summary>
        private const double Threshold = 1000;

        public bool Enabled { get; set; }

        public event EventHandler VoiceDetected;

        public void ReceiveAudio(byte[] pcm)
        {
            if (!Enabled || pcm.Length < 2)
                return;

            double sum = 0;
            for (var i = 0; i + 1 < pcm.Length; i += 2)
            {
                double sample = BitConverter.ToInt16(pcm, i);
                sum += sample * sample;
            }
            var handler = VoiceDetected;
            if (Math.Sqrt(sum / (pcm.Length / 2)) > Threshold && handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
