/*
 * Code-behind that creates a CameraViewerModel for this control, loads the XAML, makes the model
 * the DataContext, then lets the model initialize. It forwards selection changes to the model.
 */
using System.Windows.Controls;
using Onvif_IP_Camera_Manager.Model;

namespace Onvif_IP_Camera_Manager.View
{
    /// <summary>
    /// Interaction logic for CameraViewerControl.xaml
    /// </summary>
    public partial class CameraViewerControl : UserControl
    {
        private readonly CameraViewerModel _model;

        public CameraViewerControl()
        {
            _model = new CameraViewerModel(this);
            InitializeComponent();
            DataContext = _model;
            _model.InitializeModel();
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _model.Selector_OnSelectionChanged(sender, e);
        }
    }
}
