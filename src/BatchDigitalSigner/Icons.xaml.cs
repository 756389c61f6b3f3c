/*
 * Loads a XAML resource dictionary into one shared static instance and exposes its SignBatchDocs
 * image.
 */
using System.Windows;
using System.Windows.Media;

namespace CryptoProvider.CryptoAPI.BatchDigitalSigner
{
    public partial class Icons : ResourceDictionary
    {
        private static readonly Icons _instance = new Icons();

        public Icons()
        {
            InitializeComponent();
        }

        public static Icons Instance
        {
            get { return _instance; }
        }

        public ImageSource SignBatchDocs
        {
            // The resource key is the property's own name, so the XAML entry must use that exact
            // key.
            get { return (ImageSource)this[nameof(SignBatchDocs)]; }
        }
    }
}
