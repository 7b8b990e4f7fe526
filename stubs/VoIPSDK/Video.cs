// Stand-in for the camera SDK (see README.md): USB webcams, the generated pictures and sound of the
// stand-in cameras, and the WPF viewer. No device is reached: the webcams that exist are the names
// in the environment variable VOIPSDK_WEBCAMS.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using Ozeki.Media.MediaHandlers.Video;

namespace Ozeki.Media.Video
{
    public class VideoDeviceInfo
    {
        public string Name { get; private set; }

        public VideoDeviceInfo(string name)
        {
            Name = name;
        }

        public override bool Equals(object obj)
        {
            var other = obj as VideoDeviceInfo;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    public class WebCamera
    {
        /// <summary>
        /// Names of the stand-in webcams, separated by ';'.
        /// </summary>
        public const string WebCamerasSetting = "VOIPSDK_WEBCAMS";

        private readonly TestPattern _pattern;

        public VideoChannel VideoChannel { get; private set; }

        private WebCamera()
        {
            VideoChannel = new VideoChannel();
            _pattern = new TestPattern(VideoChannel, null);
        }

        public static IList<VideoDeviceInfo> GetDevices()
        {
            return TestPattern.Setting(WebCamerasSetting).Select(name => new VideoDeviceInfo(name)).ToList();
        }

        /// <summary>
        /// The webcam of the given info, or null where there is none.
        /// </summary>
        public static WebCamera GetDevice(VideoDeviceInfo info)
        {
            return GetDevices().Contains(info) ? new WebCamera() : null;
        }

        public void Start()
        {
            _pattern.Start();
        }

        public void Stop()
        {
            _pattern.Stop();
        }
    }

    /// <summary>
    /// Makes the frames and sound of a stand-in camera. In every three seconds there is one second
    /// in which a bar moves and a tone sounds; the rest is still and silent. The PTZ speeds move and
    /// zoom the picture.
    /// </summary>
    internal class TestPattern
    {
        public const int FrameRate = 10;

        private readonly VideoChannel _video;
        private readonly AudioChannel _audio;
        private int _run;
        private int _tick;
        private float _offset;
        private float _tilt;
        private float _zoom = 1;

        public int Width = 320;
        public int Height = 240;
        public float PanSpeed;
        public float TiltSpeed;
        public float ZoomSpeed;

        public TestPattern(VideoChannel video, AudioChannel audio)
        {
            _video = video;
            _audio = audio;
        }

        /// <summary>
        /// The values of an environment variable, separated by ';'.
        /// </summary>
        public static string[] Setting(string name)
        {
            return (Environment.GetEnvironmentVariable(name) ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Start()
        {
            // Each start ends the thread of the one before.
            var run = Interlocked.Increment(ref _run);
            new Thread(() => Run(run)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Interlocked.Increment(ref _run);
        }

        private void Run(int run)
        {
            while (run == _run)
            {
                var active = _tick++ % (3 * FrameRate) < FrameRate;
                _video.Send(Draw(active));
                if (_audio != null)
                    _audio.Send(Sound(active));
                Thread.Sleep(1000 / FrameRate);
            }
        }

        private Bitmap Draw(bool moving)
        {
            _offset += (moving ? Width / 10f : 0) - PanSpeed * 8;
            _tilt += TiltSpeed * 8;
            _zoom = Math.Max(0.5f, Math.Min(3, _zoom + ZoomSpeed * 0.1f));
            var size = Height / 2f * _zoom;
            var frame = new Bitmap(Width, Height);
            using (var graphics = Graphics.FromImage(frame))
            {
                graphics.Clear(Color.DarkSlateGray);
                graphics.FillRectangle(Brushes.White, (_offset % Width + Width) % Width, (Height - size) / 2 + _tilt,
                    size / 2, size);
            }
            return frame;
        }

        private static byte[] Sound(bool loud)
        {
            var pcm = new byte[AudioChannel.SampleRate / FrameRate * 2];
            for (var i = 0; loud && i < pcm.Length / 2; i++)
            {
                var sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / AudioChannel.SampleRate));
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            return pcm;
        }
    }
}

namespace Ozeki.Media.Video.Controls
{
    /// <summary>
    /// Shows the latest frame of its image provider while started.
    /// </summary>
    public class VideoViewerWPF : System.Windows.Controls.Image, IDisposable
    {
        private BitmapSourceProvider _provider;
        private bool _running;

        public void SetImageProvider(BitmapSourceProvider provider)
        {
            var running = _running;
            Stop();
            _provider = provider;
            if (running)
                Start();
        }

        public void Start()
        {
            if (_provider == null)
                return;

            _provider.VideoSent -= ShowFrame;
            _provider.VideoSent += ShowFrame;
            _running = true;
        }

        public void Stop()
        {
            if (_provider != null)
                _provider.VideoSent -= ShowFrame;
            _running = false;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Runs on the sender's thread; the picture is made on the window's thread.
        /// </summary>
        private void ShowFrame(Bitmap frame)
        {
            var stream = new MemoryStream();
            frame.Save(stream, ImageFormat.Bmp);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                Source = image;
            }));
        }
    }
}
