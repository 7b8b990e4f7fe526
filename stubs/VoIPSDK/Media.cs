// Stand-in for the camera SDK (see README.md): the media interfaces and the channels that carry
// frames (System.Drawing bitmaps) and sound (16-bit mono PCM at 8 kHz) between handlers.
using System;
using System.Drawing;

namespace Ozeki.Media
{
    public interface IVideoSender
    {
        event Action<Bitmap> VideoSent;
    }

    public interface IVideoReceiver
    {
        void ReceiveFrame(Bitmap frame);
    }

    public interface IAudioSender
    {
        event Action<byte[]> AudioSent;
    }

    public interface IAudioReceiver
    {
        void ReceiveAudio(byte[] pcm);
    }

    /// <summary>
    /// Sends each frame to every receiver connected to it.
    /// </summary>
    public class VideoChannel : IVideoSender
    {
        public event Action<Bitmap> VideoSent;

        public void Send(Bitmap frame)
        {
            var handler = VideoSent;
            if (handler != null)
                handler(frame);
        }
    }

    /// <summary>
    /// Sends each chunk of sound to every receiver connected to it.
    /// </summary>
    public class AudioChannel : IAudioSender
    {
        /// <summary>
        /// The format of every chunk: 8000 samples a second, 16 bits, mono.
        /// </summary>
        public const int SampleRate = 8000;

        public event Action<byte[]> AudioSent;

        public void Send(byte[] pcm)
        {
            var handler = AudioSent;
            if (handler != null)
                handler(pcm);
        }
    }
}

namespace Ozeki.VoIP
{
    public class VoIPEventArgs<T> : EventArgs
    {
        public T Item { get; private set; }

        public VoIPEventArgs(T item)
        {
            Item = item;
        }
    }
}
