/*
 * Shows a startup error window bound to a StartupErrorData and records the user's certificate
 * decision in it. Continue sets AcceptCertificate to true and Close sets it to false. When
 * ClosedEvent runs, it turns a still-null choice into false, so a window dismissed without either
 * button reads as declined.
 */
using System;
using System.Windows;

namespace IxleTo
{
    /// <summary>
    /// Interaction logic for StartupErrorMessage.xaml
    /// </summary>
    public partial class StartupErrorMessage : Window
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public StartupErrorMessage()
        {
            // This constructor sets no DataContext, so one must be assigned before the handlers,
            // which cast DataContext, run.
            InitializeComponent();
        }

        public StartupErrorMessage(StartupErrorData data)
        {
            InitializeComponent();
            DataContext = data;
        }

        #endregion

        #region UI Event Handlers

        private void ContinueButton(object sender, RoutedEventArgs e)
        {
            ((StartupErrorData)DataContext).AcceptCertificate = true;
            Close();
        }

        private void CloseButton(object sender, RoutedEventArgs e)
        {
            ((StartupErrorData)DataContext).AcceptCertificate = false;
            Close();
        }

        private void ClosedEvent(object sender, EventArgs e)
        {
            ((StartupErrorData)DataContext).AcceptCertificate = ((StartupErrorData)DataContext).AcceptCertificate ?? false;
        }

        #endregion
    }
}
