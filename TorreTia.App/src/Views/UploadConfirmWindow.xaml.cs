/*
 * Shows a preview of image bytes before an upload and names the host that the configured upload
 * service will send to. The caller reads Confirmed and DontAskAgain once the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class UploadConfirmWindow : Window
{
    /// <summary>
    /// Stays false unless Upload is clicked, so closing the window any other way counts as a
    /// cancel.
    /// </summary>
    public bool Confirmed { get; private set; }
    public bool DontAskAgain => DontAskAgainBox.IsChecked == true;

    public UploadConfirmWindow(byte[] imageBytes)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "UploadConfirm");

        // Freeze a bitmap from the raw bytes so the preview doesn't pin the stream
        var bitmap = new BitmapImage();
        using (var ms = new MemoryStream(imageBytes))
        {
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, which lets the using block dispose
            // the stream right afterward.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        PreviewImage.Source = bitmap;

        // Any setting other than "0x0" or "torretia", null included, falls through to catbox.
        var service = TorreTia.App.Services.AppSettings.Instance.ImageUploadService switch
        {
            "0x0" => "0x0.st, a free public file host",
            "torretia" => "TorreTia's own hosted endpoint",
            _ => "catbox.moe, a free public file host",
        };
        ServiceExplanationText.Text =
            $"This uploads to {service} - the resulting link works for anyone, " +
            "not just people in this channel. Nothing is uploaded unless you click Upload.";
    }

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
