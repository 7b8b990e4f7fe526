/*
 * Drives an MJPEG stream from DeviceUrl through the Device base pipeline. InnerConnect creates the
 * connection and wires its video channel into two places: the motion detector, which feeds the
 * bitmap source provider, and the snapshot handler. It then connects. Disconnect undoes the motion
 * chain and closes the connection. Recording hangs the same video channel onto the base recorder
 * between StartCaptureVideo and StopCaptureVideo. Disconnect, StartCaptureVideo and GetDeviceInfo
 * do nothing or return empty text while MJPEGClient is unset.
 */
using System;
using System.Text;
using Onvif_IP_Camera_Manager.LOG;
using Onvif_IP_Camera_Manager.Model.Data;
using Ozeki.Media;
using Ozeki.Media.IPCamera;
using Ozeki.Media.IPCamera.Data;
using Ozeki.Media.MediaHandlers;
using Ozeki.Media.MJPEGStreaming;

namespace Onvif_IP_Camera_Manager.Model.Engines
{
    /// <summary>
    /// Class that connects to a MJPEG Streamer endpoint
    /// </summary>
    public class MJPEGStreamerEngine : Device
    {
        /// <summary>
        /// Gets the video sender of the MJPEG stream
        /// </summary>
        public IVideoSender VideoSender
        {
            // Null until InnerConnect has created the MJPEG connection.
            get { return MJPEGClient != null ? MJPEGClient.VideoChannel : null; }
        }

        /// <summary>
        /// Disconnects the MJPEG stream
        /// </summary>
        public override void Disconnect()
        {
            if (MJPEGClient == null)
                return;

            Connector.Disconnect(MJPEGClient.VideoChannel, MotionDetector);
            Connector.Disconnect(MotionDetector, BitmapSourceProvider);
            MJPEGClient.Disconnect();
            // The state is set here directly, as it is in InnerConnect; nothing else in this class
            // changes it.
            CameraState = IPCameraState.NoDevice;
            Log.Write(string.Format("{0} - MJPEG Streamer disconnected", MJPEGClient.DeviceUrl));
        }

        /// <summary>
        /// Starts capturing the video from the MJPEG stream
        /// </summary>
        /// <param name="capturePath">Gets the path where the video has to be saved</param>
        public override void StartCaptureVideo(string capturePath)
        {
            if (MJPEGClient == null)
                return;

            // InitializeVideoCapture comes from the base class and returns the path the recording
            // is written to, which is only logged here.
            var path = InitializeVideoCapture(capturePath);
            Connector.Connect(MJPEGClient.VideoChannel, VideoRecorder.VideoRecorder);
            IsRecording = true;
            Log.Motion("Video capture has been started");
            Log.Write("The captured video will be saved at the location: " + path);
        }

        /// <summary>
        /// Stops capturing the video from the MJPEG stream
        /// </summary>
        public override void StopCaptureVideo()
        {
            if (VideoRecorder == null || !IsRecording)
                return;

            // The video channel is unhooked before Multiplex, so no further frames reach the
            // recorder while Multiplex runs.
            Connector.Disconnect(MJPEGClient.VideoChannel, VideoRecorder.VideoRecorder);
            VideoRecorder.Multiplex();
            IsRecording = false;
            Log.Motion("Video capture has been stopped");
        }

        protected override bool InnerConnect()
        {
            try
            {
                MJPEGClient = new MJPEGConnection();
                if (MJPEGClient == null)
                {
                    CameraError = "No camera";
                    CameraState = IPCameraState.NoDevice;
                    Log.Write("Cannot access MJPEG Streamer");
                    return false;
                }
                // The handlers are wired before Connect, so the first frames already reach the
                // motion detector, the bitmap source provider and the snapshot handler.
                Connector.Connect(MJPEGClient.VideoChannel, MotionDetector);
                Connector.Connect(MotionDetector, BitmapSourceProvider);
                Connector.Connect(MJPEGClient.VideoChannel, SnapshotHandler);
                var result = MJPEGClient.Connect(DeviceUrl);
                if (result)
                {
                    CameraError = string.Empty;
                    CameraState = IPCameraState.Connected;
                    Log.Write(string.Format("{0} - MJPEG Streamer connected", MJPEGClient.DeviceUrl));
                }
                else
                {
                    // A false result from Connect leaves the handlers wired and reports NoEndpoint
                    // as the error.
                    CameraError = "NoEndpoint";
                    CameraState = IPCameraState.NoDevice;
                }
                return result;
            }
            catch (Exception exception)
            {
                // Any exception is reported as a failed connect, with its message as the error text.
                CameraError = exception.Message;
                CameraState = IPCameraState.NoDevice;
                return false;
            }
        }

        protected override string GetDeviceInfo()
        {
            if(MJPEGClient == null)
                return string.Empty;

            var sb = new StringBuilder();
            // Each HTTP header of the stream becomes one "Key: Value" line, so a connection with
            // no headers yields an empty string.
            foreach (var keyValuePair in MJPEGClient.HTTPHeaders)
            {
                sb.AppendLine(string.Format("{0}: {1}", keyValuePair.Key, keyValuePair.Value));
            }

            return sb.ToString();
        }
    }
}
