/*
 * Enumerates Pan, Tilt and Zoom, implicitly numbered 0, 1 and 2.
 */
namespace Onvif_IP_Camera_Manager.Model.Data
{
    public enum CameraSpeed
    {
        Pan,
        Tilt,
        Zoom
    }
}
