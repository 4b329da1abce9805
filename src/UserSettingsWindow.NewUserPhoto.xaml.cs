/*
 * Puts the user editor into a blank new-user state and manages the profile photo. The photo is
 * kept as a data-URI string in _currentResimBase64 and shown through ImgProfilResmi by
 * ApplyProfilResmiPreview. Picking a file builds that string and previews it, while removing the
 * photo or starting a new user empties it. The preview helper treats empty input as no image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class UserSettingsWindow : Window
    {
        // Handlers
        private void BtnNewUser_Click(object sender, RoutedEventArgs e)
        {
            // A null id means no existing user stays selected while the form is filled in.
            _selectedUserId = null;
            TargetTamAd.Text = "Yeni Kullanıcı";
            TargetEposta.Text = "";
            TargetSifre.Text = "";
            TargetTelefon.Text = "";
            ChkDurum.IsChecked = true;
            TxtSelectedUserName.Text = "Yeni Kullanıcı Oluşturuluyor...";
            PnlDetails.IsEnabled = true; // Always enabled for new

            // Yeni alanları sıfırla
            TargetEpostaSifre.Text = "";
            TargetProgramId.Text = "";
            TargetPersonelKodu.Text = "";
            TargetTema.Text = "";

            // Departman seçimini sıfırla
            CmbDepartman.SelectedIndex = -1;

            _currentResimBase64 = "";
            ApplyProfilResmiPreview("");

            // Clear permissions: every tracked box, also those in collapsed groups, and the
            // restricted flag (its handler shows every root again).
            ChkKisitli.IsChecked = false;
            // Every tracked box is cleared, not only the visible ones, so no permission carries
            // over from the user shown before.
            foreach (var chk in _menuCheckBoxes)
            {
                chk.IsChecked = false;
            }

            // Load parameter settings for a new user
            LoadParameterSettingsAsync(-1);

            MainTabControl.SelectedIndex = 0; // Switch to the first tab
        }

        private void ApplyProfilResmiPreview(string base64OrDataUri)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(base64OrDataUri))
                {
                    ImgProfilResmi.Source = null;
                    return;
                }

                var raw = base64OrDataUri;
                var commaIndex = raw.IndexOf(',');
                // The prefix is cut only for data URIs that contain a comma. For example,
                // "data:image/png;base64,iVBOR" becomes "iVBOR", while bare base64 passes through
                // unchanged.
                if (raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && commaIndex >= 0)
                    raw = raw.Substring(commaIndex + 1);

                var bytes = Convert.FromBase64String(raw);
                using var ms = new MemoryStream(bytes);
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the bitmap stays usable after
                // the using statement disposes the stream.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                ImgProfilResmi.Source = bitmap;
            }
            catch (Exception)
            {
                // Bad base64 or undecodable image bytes clear the preview instead of throwing.
                ImgProfilResmi.Source = null;
            }
        }

        private void BtnResimSec_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "Resim Dosyaları|*.jpg;*.jpeg;*.png;*.bmp;*.gif",
                    Title = "Profil Fotoğrafı Seç"
                };
                if (dialog.ShowDialog() != true)
                    return;

                var bytes = File.ReadAllBytes(dialog.FileName);
                // The limit is 3 * 1024 * 1024 = 3,145,728 bytes, checked after the whole file has
                // been read.
                if (bytes.Length > 3 * 1024 * 1024)
                {
                    MessageBox.Show("Seçilen resim çok büyük (3MB üzeri). Lütfen daha küçük bir resim seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var ext = Path.GetExtension(dialog.FileName).TrimStart('.').ToLowerInvariant();
                // The extension becomes the MIME subtype, so photo.PNG gives data:image/png and
                // .jpg is mapped to image/jpeg.
                if (ext == "jpg")
                    ext = "jpeg";

                var base64 = Convert.ToBase64String(bytes);
                _currentResimBase64 = $"data:image/{ext};base64,{base64}";
                ApplyProfilResmiPreview(_currentResimBase64);
            }
            catch (Exception ex)
            {
                // This also reports file read failures, and the previous photo string is left as
                // it was.
                MessageBox.Show($"Resim yüklenirken hata: {ex.Message}");
            }
        }

        private void BtnResimKaldir_Click(object sender, RoutedEventArgs e)
        {
            // The stored string and the preview are cleared together so they stay in step.
            _currentResimBase64 = "";
            ApplyProfilResmiPreview("");
        }
    }
}
