/*
 * Code-behind for a themed dialog window whose whole content is declared in the paired XAML.
 */
namespace CryptoProvider.CryptoAPI.BatchDigitalSigner {

    /// <summary>
    /// ExceptionDialog
    /// </summary>
    public partial class ExceptionDialog : Ascon.Pilot.Theme.Controls.DialogWindow {

        /// <summary>
        /// ExceptionDialog
        /// </summary>
        public ExceptionDialog() {
            // Loads the XAML layout; named elements stay null until this call runs.
            this.InitializeComponent();
        }
    }
}
