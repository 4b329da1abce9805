/*
 * Shows an already built FixedDocument in a DocumentViewer, whose own toolbar handles printing and
 * PDF output.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace alvatix
{
    // Formu doğrudan yazıcıya/PDF'e basmak için önizleme (üstteki DocumentViewer araç çubuğu).
    public class FormLivePreviewWindow : Window
    {
        public FormLivePreviewWindow(FixedDocument doc)
        {
            Title = "▶ Canlı Önizleme (Yazdır / PDF için üstteki araç çubuğu)";
            Width = 1040; Height = 820;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(42, 45, 62));

            // The document is shown as given; this window neither paginates nor refreshes it.
            var viewer = new DocumentViewer { Document = doc };
            Content = viewer;
        }
    }
}
