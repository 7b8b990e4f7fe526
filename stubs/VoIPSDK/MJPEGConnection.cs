// Stand-in for the camera SDK (see README.md): the MJPEG client. It does the real work: an HTTP GET
// of a multipart/x-mixed-replace stream whose JPEG parts become frames on VideoChannel.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;

namespace Ozeki.Media.MJPEGStreaming
{
    public class MJPEGConnection
    {
        private WebResponse _response;

        public VideoChannel VideoChannel { get; private set; }
        public string DeviceUrl { get; private set; }
        public IDictionary<string, string> HTTPHeaders { get; private set; }

        public MJPEGConnection()
        {
            VideoChannel = new VideoChannel();
            HTTPHeaders = new Dictionary<string, string>();
        }

        /// <summary>
        /// True when the address answers with a multipart/x-mixed-replace stream; its frames are
        /// then read on a background thread until Disconnect.
        /// </summary>
        public bool Connect(string url)
        {
            DeviceUrl = url;
            try
            {
                var request = WebRequest.Create(url);
                request.Timeout = 5000;
                var response = request.GetResponse();
                foreach (var key in response.Headers.AllKeys)
                    HTTPHeaders[key] = response.Headers[key];
                if (response.ContentType == null ||
                    !response.ContentType.StartsWith("multipart/x-mixed-replace", StringComparison.OrdinalIgnoreCase))
                {
                    response.Close();
                    return false;
                }
                _response = response;
                var stream = new BufferedStream(response.GetResponseStream());
                new Thread(() => ReadFrames(stream)) { IsBackground = true }.Start();
                return true;
            }
            catch (Exception)
            {
                // No such address, no answer, or a refused connection.
                return false;
            }
        }

        public void Disconnect()
        {
            var response = _response;
            _response = null;
            if (response != null)
                response.Close();
        }

        /// <summary>
        /// Each picture runs from a JPEG start marker (FF D8) to an end marker (FF D9); the part
        /// headers between pictures are passed over.
        /// </summary>
        private void ReadFrames(Stream stream)
        {
            var jpeg = new MemoryStream();
            var previous = -1;
            int current;
            try
            {
                while ((current = stream.ReadByte()) != -1)
                {
                    if (previous == 0xFF && current == 0xD8)
                    {
                        jpeg.SetLength(0);
                        jpeg.WriteByte(0xFF);
                    }
                    jpeg.WriteByte((byte)current);
                    if (previous == 0xFF && current == 0xD9)
                        SendFrame(jpeg.ToArray());
                    previous = current;
                }
            }
            catch (Exception)
            {
                // The stream was closed, by Disconnect or by the server.
            }
        }

        private void SendFrame(byte[] jpeg)
        {
            Bitmap frame;
            try
            {
                using (var image = Image.FromStream(new MemoryStream(jpeg)))
                    frame = new Bitmap(image);
            }
            catch (ArgumentException)
            {
                // Not a whole picture.
                return;
            }
            VideoChannel.Send(frame);
        }
    }
}
