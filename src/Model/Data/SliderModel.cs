/*
 * Holds a slider's range and current value, starting with a range of 0 to 1 and the value at 0.
 */
namespace Onvif_IP_Camera_Manager.Model.Data
{
    /// <summary>
    /// Class for slider
    /// </summary>
    public class SliderModel 
    {
        public float Min { get; set; }
        public float Max { get; set; }
        public float Value { get; set; }

        public SliderModel()
        {
            Min = 0;
            Max = 1;
            Value = 0;
        }
    }
}
