namespace Onvif_IP_Camera_Manager.Model.Data
{
    /// <summary>
    /// The enum class for different device types
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// Values step by 5; None is 0, the default value.
        /// </summary>
        None = 0,
        WebCamera = 5,
        RtspCamera = 10,
        OnvifCamera = 15,
        MJPEGStreamer = 20
    }
}
