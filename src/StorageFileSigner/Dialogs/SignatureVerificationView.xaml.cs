/*
 * A dialog window that, the first time its content is rendered, briefly forces itself topmost and
 * activates, then restores its earlier Topmost setting.
 */
using System;
using Ascon.Pilot.Theme.Controls;

namespace CryptoProvider.CryptoAPI.StorageFileSigner.Dialogs
{
    /// <summary>
    /// Interaction logic for SignatureVerificationView.xaml
    /// </summary>
    public partial class SignatureVerificationView : DialogWindow
    {
        public SignatureVerificationView()
        {
            InitializeComponent();
            ContentRendered += OnContentRendered;
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            // Unsubscribing makes the bring-to-front step run only once.
            ContentRendered -= OnContentRendered;
            var topmost = Topmost;
            Topmost = true;
            Activate();
            Topmost = topmost;
        }
    }
}
