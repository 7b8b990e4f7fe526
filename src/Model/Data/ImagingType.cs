/*
 * Enumerates imaging settings, from Null at 0 through FrameRate at 8.
 */
namespace Onvif_IP_Camera_Manager.Model.Data
{
    public enum ImagingType
    {
        Null,
        Brightness,
        Contrast,
        Saturation,
        BackLight,
        Sharpness,
        WhiteBalanceCb,
        WhiteBalanceCr,
        FrameRate
    }
}
