/*
 * Code-behind that hands each finished slider drag to the ImagingSettingsModel held in
 * DataContext, so the model reacts when the thumb is released.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Onvif_IP_Camera_Manager.Model;

namespace Onvif_IP_Camera_Manager.View
{
    /// <summary>
    /// Interaction logic for ImagingSettingsControl.xaml
    /// </summary>
    public partial class ImagingSettingsControl : UserControl
    {
        public event EventHandler DragCompleted;

        public ImagingSettingsControl()
        {
            InitializeComponent();

        }

        // when the slider thumb is dropped
        private void ImageSettingSlide_OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The direct cast requires DataContext to be an ImagingSettingsModel whenever a drag
            // ends.
            var viewModel = (ImagingSettingsModel)DataContext;

            // Passes the slider itself, leaving the model to work from the control that raised the
            // event.
            viewModel.ChangeCameraSetting(sender);
        }
    }
}
