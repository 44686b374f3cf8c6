/*
 * The pairing window: a QR code of the resident portal URL, for a gate device or a resident's
 * phone to scan, with the URL as text beneath it and, when opened for one flat, that flat's label
 * above it.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;

namespace ApartmentSecurityPlugin.View
{
    public partial class ApartmentPairingDialog : Window
    {
        /// <summary>
        /// The tray menu and the Device Pairing button pass no flat label; the Residents tab's QR
        /// button passes the flat's DisplayLabel.
        /// </summary>
        public ApartmentPairingDialog(string portalBaseUrl, string flatLabel)
        {
            InitializeComponent();
            string url = portalBaseUrl ?? string.Empty;
            TxtPortalUrl.Text = url;
            if (!string.IsNullOrWhiteSpace(flatLabel))
            {
                TxtFlatLabel.Text = flatLabel;
                TxtFlatLabel.Visibility = Visibility.Visible;
            }
            ImgQrCode.Source = ToImage(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.Q, 10));
        }

        /// <summary>
        /// Decodes the PNG fully while the stream is open, so the image outlives it.
        /// </summary>
        private static BitmapImage ToImage(byte[] png)
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(png))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
