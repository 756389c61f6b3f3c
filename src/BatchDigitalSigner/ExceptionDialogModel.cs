using Ascon.Pilot.SDK;
using Window = System.Windows.Window;

namespace CryptoProvider.CryptoAPI.BatchDigitalSigner
{
    /// <summary>
    /// Asks the user what to do with a document whose signing failed.
    /// </summary>
    public class ExceptionDialogModel
    {
        private readonly IDataObject _dataObject;
        private readonly string _message;
        private readonly Window _ownerWindow;

        public ExceptionDialogModel(IDataObject dataObject, string message, Window ownerWindow)
        {
            _dataObject = dataObject;
            _message = message;
            _ownerWindow = ownerWindow;
        }

        /// <summary>
        /// Null after Cancel or when the window is closed without a choice.
        /// </summary>
        public ExceptionDialogResult? CloseResult { get; private set; }

        public void Show()
        {
            var dialog = new ExceptionDialog { Owner = _ownerWindow };
            dialog.elementTitle.Text = _dataObject.DisplayName;
            dialog.errorMessage.Text = _message;
            dialog.btnTryAgain.Click += (s, e) => Close(dialog, ExceptionDialogResult.TryAgain);
            dialog.btnSkip.Click += (s, e) => Close(dialog, ExceptionDialogResult.Skip);
            dialog.btnCancel.Click += (s, e) => Close(dialog, null);
            dialog.ShowDialog();
        }

        private void Close(Window dialog, ExceptionDialogResult? result)
        {
            CloseResult = result;
            dialog.Close();
        }
    }
}
