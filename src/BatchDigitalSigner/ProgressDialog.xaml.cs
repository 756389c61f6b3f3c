/*
 * Dialog that shows batch-signing progress and cancels the caller's token source when it closes.
 */
using Ascon.Pilot.SDK;
using Ascon.Pilot.Theme.Controls;
using System.ComponentModel;
using System.Threading;

namespace CryptoProvider.CryptoAPI.BatchDigitalSigner
{
    public partial class ProgressDialog : DialogWindow
    {
        private readonly CancellationTokenSource _cancelToken;

        public ProgressDialog(CancellationTokenSource cancelToken)
        {
            _cancelToken = cancelToken;
            InitializeComponent();

            // Closing fires however the window closes, including through the model's close
            // command, so each close requests cancellation and stops the signing loop.
            Closing += DialogWindow_Closing;
        }

        private void DialogWindow_Closing(object sender, CancelEventArgs e)
        {
            _cancelToken.Cancel();
        }
    }
}
