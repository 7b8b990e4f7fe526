/*
 * Window code-behind that builds the MainViewModel and routes each control event to one of its
 * methods, usually passing the sender so the model can work from that control. Selection handlers
 * go through the Model property. The rest go through the dataContext field, which is captured once
 * at construction, and they do nothing if that field is null. Closing stops the video viewer,
 * disposes it and the model, and ends the process.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Onvif_IP_Camera_Manager.Model;

namespace Onvif_IP_Camera_Manager.View
{
    /// <summary>
    /// The MainWindow class
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The model
        /// </summary>
        public MainViewModel Model { get; private set; }
        private MainWindow dataContext;
        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow" /> class.
        /// </summary>
        public MainWindow()
        {
            // Turns off the Expect: 100-continue header for HTTP requests made through
            // ServicePointManager, before the model exists and can send any.
            ServicePointManager.Expect100Continue = false;

            // Created before InitializeComponent and given this window, so Model is already set
            // while the XAML loads.
            Model = new MainViewModel(this);
            InitializeComponent();
            Model.InitializeModel();
            // The as cast yields null unless DataContext is a MainWindow at this point, and later
            // handlers then return early.
            dataContext = DataContext as MainWindow;
        }

        #region Control events
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Model != null)
                Model.SelectedCameraChanged(sender, e);
        }
        
        private void StreamComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Model != null)
                Model.SelectedStreamChanged(sender, e);
        }

        // activates when ptz value changes
        private void UIElement_OnMovementButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dataContext == null)
                return;

            // Mouse down starts movement for the control in sender, and the mouse-up handler stops
            // it.
            dataContext.Model.StartMove(sender);
        }

        // activates when ptz value stops changing
        private void UIElement_OnMovementButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (dataContext == null)
                return;

            dataContext.Model.StopMove();
        }

        /// <summary>
        /// Tied to drag completion, so a speed change is reported once, when the thumb is released.
        /// </summary>
        private void OnPtzValueChanged(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs dragCompletedEventArgs)
        {
            if (dataContext == null)
                return;

            dataContext.Model.PtzSpeedChange(sender);
        }

        private void UserListComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dataContext == null)
                return;

            dataContext.Model.SelectedUserChanged(sender);
        }

        private void ToggleMotionButton_OnChecked(object sender, RoutedEventArgs e)
        {
            if (dataContext == null)
                return;

            dataContext.Model.MotionDetectionEnabledChanged(sender);
        }

        private void ToggleVoiceButton_OnChecked(object sender, RoutedEventArgs e)
        {
            if (dataContext == null)
                return;

            dataContext.Model.VoiceDetectionEnabledChanged(sender);
        }

        // pixel intensity slider function
        private void MotionPixelIntensityValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (dataContext == null)
                return;

            dataContext.Model.MotionPixelIntensityChanged(sender);
        }

        // pixel amount slider function
        private void MotionPixelAmountValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (dataContext == null)
                return;

            dataContext.Model.MotionPixelAmountChanged(sender);
        }
        
        // end current call if active, delete video viewer and exit the program
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (dataContext == null)
                return;

            // Stops the viewer before disposing it. If dataContext is null, none of this cleanup
            // runs.
            VideoViewer.Stop();
            VideoViewer.Dispose();
            dataContext.Model.Dispose();

            // Ends the whole process with code -1, including any other running threads.
            Environment.Exit(-1);
        }

        // when key is pressed, if key is enter then try to connect again
        private void AuthKeyUp(object sender, KeyEventArgs e)
        {
            // Only the Return key retries the connection.
            if (dataContext == null || e.Key != Key.Return)
                return;

            // Executes the command with a null parameter, without checking CanExecute.
            dataContext.Model.ConnectCommand.Execute(null);
        }
        #endregion
    }
}
