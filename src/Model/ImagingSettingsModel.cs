using System.ComponentModel;
using System.Windows.Controls;
using Onvif_IP_Camera_Manager.Model.Data;

namespace Onvif_IP_Camera_Manager.Model
{
    /// <summary>
    /// Model of one imaging setting slider of the current camera.
    /// </summary>
    public class ImagingSettingsModel : INotifyPropertyChanged
    {
        private SliderModel _sliderModel;

        public ImagingType ImagingType { get; private set; }

        /// <summary>
        /// Range and value from the camera; the slider binds them.
        /// </summary>
        public SliderModel SliderModel
        {
            get { return _sliderModel; }
            set
            {
                _sliderModel = value;
                var handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs("SliderModel"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ImagingSettingsModel(ImagingType imagingType)
        {
            ImagingType = imagingType;
            SliderModel = new SliderModel();
        }

        /// <summary>
        /// Sets the current camera's setting to the slider's value.
        /// </summary>
        public void ChangeCameraSetting(object sender)
        {
            var slider = sender as Slider;
            var device = ConnectionModel.Instance.CurrentDevice;
            if (slider == null || device == null || device.OnvifCamera == null)
                return;

            SliderModel.Value = (float)slider.Value;
            device.OnvifCamera.SetImagingValue(ImagingType.ToString(), SliderModel.Value);
        }
    }
}
