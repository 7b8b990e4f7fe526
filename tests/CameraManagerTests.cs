/*
 * Exercises the process-wide ConnectionModel, Device and the camera engines against local
 * endpoints. A static constructor fills the environment variables named by
 * IPCameraFactory.CamerasSetting and WebCamera.WebCamerasSetting, and discovery is then expected
 * to list exactly one webcam and one ONVIF camera. Each engine test connects, checks state and
 * DeviceInfo, captures into a fresh temp folder and disconnects. Engines that connect
 * asynchronously are checked through WaitFor polling. ServeMjpeg supplies a real multipart HTTP
 * stream over a raw socket. Because the model is shared, tests run one at a time and must leave
 * DeviceList holding those two entries.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NAudio.Wave;
using Onvif_IP_Camera_Manager.LOG;
using Onvif_IP_Camera_Manager.Model;
using Onvif_IP_Camera_Manager.Model.Data;
using Onvif_IP_Camera_Manager.Model.Engines;
using Ozeki.Media.IPCamera;
using Ozeki.Media.Video;
using Xunit;

// ConnectionModel is one instance for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Onvif_IP_Camera_Manager.Tests
{
    /// <summary>
    /// Tests of ConnectionModel, Device and the engines, on the stand-in camera SDK.
    /// </summary>
    public class CameraManagerTests
    {
        private const string CameraAddress = "http://127.0.0.1:8080/onvif/device_service";
        private const string WebcamName = "Test Webcam";

        /// <summary>
        /// Runs before the first test instance is made, so the settings are in place before any
        /// discovery starts.
        /// </summary>
        static CameraManagerTests()
        {
            Environment.SetEnvironmentVariable(IPCameraFactory.CamerasSetting, CameraAddress);
            Environment.SetEnvironmentVariable(WebCamera.WebCamerasSetting, WebcamName);
        }

        #region Discovery and the device list

        [Fact]
        public void DiscoveryListsTheWebcamsAndCamerasOfTheSettings()
        {
            var model = Discover();

            Assert.Equal(WebcamName, model.DeviceList.OfType<WebCameraEngine>().Single().WebCameraInfo.Name);
            var found = model.DeviceList.Single(d => d.Type == DeviceType.OnvifCamera);
            Assert.Equal(new Uri(CameraAddress), found.DiscoveredCameraInfo.Uri);
            // 8080 is the port written in CameraAddress.
            Assert.Equal(8080, found.DiscoveredCameraInfo.Port);
        }

        [Fact]
        public void AddDeviceKeepsOneEntryForEachCamera()
        {
            // The model is shared, so discovery may already have run in an earlier test; Discover
            // only waits until two entries exist.
            var model = Discover();

            // A webcam already listed is not added twice.
            model.AddDevice(new WebCameraEngine { Type = DeviceType.WebCamera, WebCameraInfo = new VideoDeviceInfo(WebcamName) });
            Assert.Single(model.DeviceList.OfType<WebCameraEngine>());

            // A camera opened at a found camera's address takes the found entry's place...
            var found = model.DeviceList.Single(d => d.Type == DeviceType.OnvifCamera);
            // Built from the found entry's own Uri so the two addresses match exactly.
            var camera = new RTSPCameraEngine(found.DiscoveredCameraInfo.Uri.ToString(), "admin", "secret");
            model.AddDevice(camera);
            Assert.DoesNotContain(found, model.DeviceList);
            Assert.Contains(camera, model.DeviceList);

            // ...and is not listed again when discovery finds its host once more.
            IPCameraFactory.DiscoverDevices();
            // Two means the webcam plus the opened camera; a re-added found entry for the same
            // host would make three.
            Assert.Equal(2, model.DeviceList.Count);
        }

        #endregion

        #region Engines

        [Fact]
        public void RtspCameraStreamsWithItsInfoOrEndsInItsError()
        {
            var camera = new RTSPCameraEngine("rtsp://127.0.0.1:554/stream", "admin", "secret");
            Assert.True(camera.Connect());
            // Connect returns before streaming starts, so the state is polled rather than asserted
            // at once.
            Assert.True(WaitFor(() => camera.CameraState == IPCameraState.Streaming));
            Assert.Contains("Stream name: MainStream", camera.DeviceInfo);
            Assert.Contains("Encoding: MJPEG", camera.DeviceInfo);
            camera.StartCaptureVideo(NewFolder());
            camera.StopCaptureVideo();
            Assert.False(camera.IsRecording);
            camera.Disconnect();
            Assert.Equal(IPCameraState.NoDevice, camera.CameraState);

            // A found camera has no camera object until it is opened with a user and password.
            var found = new RTSPCameraEngine();
            // The parameterless constructor gives a discovered-only engine, and Connect fails with
            // the "No camera" error.
            Assert.False(found.Connect());
            Assert.Equal("No camera", found.CameraError);

            var wrong = new RTSPCameraEngine("rtsp://no-such-camera/stream", "admin", "secret");
            wrong.Connect();
            // The error text is only checked together with the NoDevice state, since both are set
            // after Connect returns.
            Assert.True(WaitFor(() => wrong.CameraState == IPCameraState.NoDevice && wrong.CameraError == "NoEndpoint"));
        }

        [Fact]
        public void MjpegStreamShowsItsHeadersAndGivesSnapshots()
        {
            var streamer = new MJPEGStreamerEngine { Type = DeviceType.MJPEGStreamer, DeviceUrl = "http://127.0.0.1:" + ServeMjpeg() + "/video" };
            Assert.True(streamer.Connect());
            // Unlike the RTSP engine, the MJPEG engine is expected to report Connected as soon as
            // Connect returns.
            Assert.Equal(IPCameraState.Connected, streamer.CameraState);
            Assert.Contains("Server: TestStreamer", streamer.DeviceInfo);

            var folder = NewFolder();
            // The first TakeSnapshot calls may run before any frame has arrived and write nothing,
            // so the snapshot is retried until a .jpg appears.
            Assert.True(WaitFor(() =>
            {
                streamer.TakeSnapshot(folder);
                return Directory.GetFiles(folder, "*.jpg").Any();
            }));
            using (var snapshot = Image.FromFile(Directory.GetFiles(folder, "*.jpg").First()))
                Assert.Equal(64, snapshot.Width);
            streamer.Disconnect();

            // Binding to port 0 and stopping at once yields a port that was just free and now has
            // no listener, so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var none = new MJPEGStreamerEngine { Type = DeviceType.MJPEGStreamer, DeviceUrl = "http://127.0.0.1:" + closedPort + "/video" };
            none.Connect();
            Assert.Equal(IPCameraState.NoDevice, none.CameraState);
            Assert.Equal("NoEndpoint", none.CameraError);
        }

        [Fact]
        public void WebcamRecordsVideoToAFile()
        {
            var webcam = new WebCameraEngine { Type = DeviceType.WebCamera, WebCameraInfo = new VideoDeviceInfo(WebcamName) };
            Assert.True(webcam.Connect());
            Assert.Equal(WebcamName, webcam.DeviceInfo.Trim());

            var folder = NewFolder();
            webcam.StartCaptureVideo(folder);
            // Gives the recorder half a second of frames so the file is not empty.
            Thread.Sleep(500);
            webcam.StopCaptureVideo();
            Assert.False(webcam.IsRecording);
            webcam.Disconnect();
            // Single also checks that exactly one file was written to the new folder.
            Assert.True(new FileInfo(Directory.GetFiles(folder).Single()).Length > 0);
        }

        [Fact]
        public void SoundDetectionRecordsAClipOfDurationSeconds()
        {
            // Duration is in seconds; the clip is later expected to last 0.7 to 1.3 seconds.
            var camera = new RTSPCameraEngine(CameraAddress, "admin", "secret") { Duration = 1 };
            string clip = null;
            // GetFilePath passes the finished clip's path in e.Item, which ends the wait below.
            camera.GetFilePath += (sender, e) => clip = e.Item;
            camera.Connect();
            Assert.True(WaitFor(() => camera.CameraState == IPCameraState.Streaming));

            camera.StartVoiceDetection(null);
            // Ten seconds allows for detection plus the one-second clip.
            Assert.True(WaitFor(() => clip != null, 10000));
            camera.StopVoiceDetection();
            camera.Disconnect();
            using (var reader = new WaveFileReader(clip))
                Assert.InRange(reader.TotalTime.TotalSeconds, 0.7, 1.3);
        }

        [Fact]
        public void MotionOnADeviceIsLogged()
        {
            // The Guid makes the URL unique, so only this run's line matches in the shared log
            // file.
            var device = new Device { DeviceUrl = "motion-" + Guid.NewGuid() };
            device.MotionDetector.Start();
            device.MotionDetector.ReceiveFrame(new Bitmap(32, 24));
            var changed = new Bitmap(32, 24);
            using (var graphics = Graphics.FromImage(changed))
                graphics.Clear(Color.White);
            // A fresh bitmap followed by one cleared to white differs in every pixel, which the
            // detector should treat as motion.
            device.MotionDetector.ReceiveFrame(changed);

            // Motion is expected to be logged with the "[MOTION/SOUND]" tag followed by the device
            // URL.
            Assert.Contains(File.ReadAllLines(Log.LogFilePath), line => line.Contains("[MOTION/SOUND] " + device.DeviceUrl));
        }

        #endregion

        #region Helpers

        private static ConnectionModel Discover()
        {
            var model = ConnectionModel.Instance;
            model.DiscoverDevices();
            // Two is the webcam plus the camera from the settings; a timeout fails the calling
            // test here.
            Assert.True(WaitFor(() => model.DeviceList.Count == 2));
            return model;
        }

        /// <summary>
        /// Checks the condition before each 50 ms sleep and returns true as soon as it holds. With
        /// the default 5000, the last check is at waited 5050, about 102 checks in all. The count
        /// is of sleeps, not clock time, so slow conditions stretch the wait.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            for (var waited = 0; !condition(); waited += 50)
            {
                if (waited > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        private static string NewFolder()
        {
            // A Guid name keeps each test's files apart from other tests and earlier runs.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// Serves one client a multipart/x-mixed-replace stream of 64x48 JPEG pictures on this
        /// machine, and returns the port.
        /// </summary>
        private static int ServeMjpeg()
        {
            // Port 0 lets the system choose a free port, which is returned at the end.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The picture is encoded once and reused for every part; its Length goes into each
            // part's header.
            var jpeg = new MemoryStream();
            using (var picture = new Bitmap(64, 48))
                picture.Save(jpeg, ImageFormat.Jpeg);
            // A background thread does not keep the test process alive if no client ever connects.
            new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    // Skips the request line and headers up to the blank line; a closed stream
                    // also ends the loop.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    try
                    {
                        Send(stream, "HTTP/1.0 200 OK\r\nServer: TestStreamer\r\nContent-Type: multipart/x-mixed-replace; boundary=frame\r\n\r\n");
                        // 100 parts at 50 ms each stream for about five seconds, then the
                        // connection closes.
                        for (var i = 0; i < 100; i++)
                        {
                            // Each part is the boundary line, its headers, the JPEG bytes and a
                            // closing CRLF.
                            Send(stream, "--frame\r\nContent-Type: image/jpeg\r\nContent-Length: " + jpeg.Length + "\r\n\r\n");
                            jpeg.WriteTo(stream);
                            Send(stream, "\r\n");
                            Thread.Sleep(50);
                        }
                    }
                    catch (IOException)
                    {
                        // The client went away.
                    }
                }
                // Stopping after the one client closes the port, so later connections are refused.
                listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Send(Stream stream, string text)
        {
            // Header text is plain ASCII, so each character becomes one byte.
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        #endregion
    }
}
