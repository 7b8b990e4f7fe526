/*
 * Carries a camera's new IPCameraState to state-change handlers, fixed when the object is
 * constructed.
 */
using System;
using Ozeki.Media.IPCamera;

namespace Onvif_IP_Camera_Manager.Model.Data
{
    public class CameraStateChangeEventArgs : EventArgs
    {
        public IPCameraState State { get; private set; }
        public CameraStateChangeEventArgs(IPCameraState state)
        {
            State = state;
        }
    }
}
