/*
 * Connects the USB camera described by WebCameraInfo and wires its video channel into the handlers
 * inherited from Device. Frames flow through MotionDetector to BitmapSourceProvider for display,
 * and separately to SnapshotHandler; starting a capture adds a third branch to the recorder.
 * Disconnect removes the same connections and stops the camera, which keeps its object for later
 * reconnects.
 */
using System;
using Onvif_IP_Camera_Manager.LOG;
using Onvif_IP_Camera_Manager.Model.Data;
using Ozeki.Media.IPCamera;
using Ozeki.Media.Video;

namespace Onvif_IP_Camera_Manager.Model.Engines
{
    /// <summary>
    /// Class that connects to a USB camera
    /// </summary>
    public class WebCameraEngine : Device
    {
        /// <summary>
        /// Looked up once on the first successful InnerConnect and kept, so later connects reuse
        /// it.
        /// </summary>
        private WebCamera _webCamera;

        /// <summary>
        /// Disconnects the USB camera
        /// </summary>
        public override void Disconnect()
        {
            if (_webCamera == null)
                return;

            // Removes exactly the three links that InnerConnect made.
            Connector.Disconnect(_webCamera.VideoChannel, MotionDetector);
            Connector.Disconnect(MotionDetector, BitmapSourceProvider);
            Connector.Disconnect(_webCamera.VideoChannel, SnapshotHandler);
            _webCamera.Stop();
            CameraState = IPCameraState.NoDevice;
            // _webCamera can only have been obtained while WebCameraInfo was set.
            Log.Write(string.Format("{0} - USB camera disconnected", WebCameraInfo.Name));
        }

        /// <summary>
        /// Starts capturing the video from the USB camera
        /// </summary>
        /// <param name="capturePath">Gets the path where the video has to be saved</param>
        public override void StartCaptureVideo(string capturePath)
        {
            if (_webCamera == null)
                return;

            var path = InitializeVideoCapture(capturePath);
            // The recorder becomes another consumer of the same channel, so display, motion
            // detection and snapshots continue during a capture.
            Connector.Connect(_webCamera.VideoChannel, VideoRecorder.VideoRecorder);
            IsRecording = true;
            Log.Motion("Video capture has been started");
            Log.Write("The captured video will be saved at the location: " + path);
        }

        /// <summary>
        /// Stops capturing the video from the USB camera
        /// </summary>
        public override void StopCaptureVideo()
        {
            if (VideoRecorder == null || !IsRecording)
                return;

            // The input is detached before Multiplex, so no frames reach the recorder while it
            // finishes the file.
            Connector.Disconnect(_webCamera.VideoChannel, VideoRecorder.VideoRecorder);
            VideoRecorder.Multiplex();
            IsRecording = false;
            Log.Motion("Video capture has been stopped");
        }

        protected override bool InnerConnect()
        {
            // The lookup happens only when no camera is held yet and WebCameraInfo is set.
            if (_webCamera == null && WebCameraInfo != null)
                _webCamera = WebCamera.GetDevice(WebCameraInfo);
            if (_webCamera == null)
            {
                CameraError = "No camera";
                CameraState = IPCameraState.NoDevice;
                Log.Write("Cannot access USB camera");
                return false;
            }

            // The handlers are linked before Start, so they receive the first frames.
            Connector.Connect(_webCamera.VideoChannel, MotionDetector);
            Connector.Connect(MotionDetector, BitmapSourceProvider);
            Connector.Connect(_webCamera.VideoChannel, SnapshotHandler);
            _webCamera.Start();
            CameraError = string.Empty;
            CameraState = IPCameraState.Streaming;
            Log.Write(string.Format("{0} - USB camera connected", WebCameraInfo.Name));
            return true;
        }

        protected override string GetDeviceInfo()
        {
            return WebCameraInfo != null ? WebCameraInfo.Name + Environment.NewLine : string.Empty;
        }
    }
}
