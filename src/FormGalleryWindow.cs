/*
 * A dialog that lists form templates from a SQL Server table and creates the table on first use.
 * LoadList opens a fresh connection, ensures the table exists and fills the ListBox with Row
 * objects, whose ToString is the visible text. Load, SetDefault and DeleteSelected each act on the
 * selected Row, and each refuses the Id 0 placeholder that marks an empty table. Load passes the
 * stored text through CaldevanCrypt.Decrypt into SelectedJson and ends with DialogResult true,
 * which is how the caller receives the template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    // Sunucudaki CALDEVAN_form_sablonlari tablosundan form şablonlarını listele/yükle/sil.
    public class FormGalleryWindow : Window
    {
        private readonly string _conn;
        /// <summary>
        /// Only a successful Load sets this; it stays null when the window closes any other way.
        /// </summary>
        public string? SelectedJson { get; private set; }
        private readonly ListBox _list = new ListBox();

        public FormGalleryWindow(string conn)
        {
            _conn = conn;
            Title = "🗂 Şablon Galerisi (Merkezi Depo)";
            Width = 620; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(26, 29, 39));

            var g = new Grid { Margin = new Thickness(14) };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            g.Children.Add(new TextBlock { Text = "Sunucuda kayıtlı form şablonları", FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)), Margin = new Thickness(0,0,0,10) });

            _list.Background = new SolidColorBrush(Color.FromRgb(37, 40, 54));
            _list.Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            _list.BorderBrush = new SolidColorBrush(Color.FromRgb(42, 45, 62));
            _list.FontSize = 12;
            // Double-clicking a row does the same as the load button.
            _list.MouseDoubleClick += (_, _) => Load();
            Grid.SetRow(_list, 1);
            g.Children.Add(_list);

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(MakeButton("🔄 Yenile", (_, _) => LoadList()));
            row.Children.Add(MakeButton("🗑 Sil", (_, _) => DeleteSelected(), true));
            row.Children.Add(MakeButton("★ Varsayılan", (_, _) => SetDefault()));
            row.Children.Add(MakeButton("✔ Yükle", (_, _) => Load()));
            row.Children.Add(MakeButton("Kapat", (_, _) => Close()));
            ((Button)row.Children[^1]).Background = new SolidColorBrush(Color.FromRgb(58, 61, 78));
            Grid.SetRow(row, 2);
            g.Children.Add(row);

            Content = g;
            // The query runs during construction, so a connection error shows its message box
            // before the window appears.
            LoadList();
        }

        /// <summary>
        /// The table is created only when OBJECT_ID finds none, and an existing table is never
        /// altered. Versiyon defaults to 1, and both timestamps default to the server's current
        /// time.
        /// </summary>
        private void EnsureTable(SqlConnection conn)
        {
            using var cmd = new SqlCommand(
@"IF OBJECT_ID('dbo.CALDEVAN_form_sablonlari','U') IS NULL
CREATE TABLE dbo.CALDEVAN_form_sablonlari (
  id INT IDENTITY(1,1) PRIMARY KEY,
  ad NVARCHAR(200) NOT NULL,
  evrak NVARCHAR(50) NULL,
  versiyon INT NOT NULL CONSTRAINT DF_iybfs_ver DEFAULT 1,
  json NVARCHAR(MAX) NOT NULL,
  olusturma DATETIME NOT NULL CONSTRAINT DF_iybfs_ol DEFAULT GETDATE(),
  guncelleme DATETIME NOT NULL CONSTRAINT DF_iybfs_gu DEFAULT GETDATE()
);", conn);
            cmd.ExecuteNonQuery();
        }

        private void LoadList()
        {
            // The list is cleared before the try, so a failed query leaves it empty.
            _list.Items.Clear();
            try
            {
                using var conn = new SqlConnection(_conn);
                conn.Open();
                EnsureTable(conn);
                using var cmd = new SqlCommand(
                    "SELECT id, ad, evrak, versiyon, CONVERT(varchar(19), guncelleme, 120) AS gun, json FROM CALDEVAN_form_sablonlari ORDER BY ad, versiyon DESC", conn);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The ordinals passed to the reader follow the SELECT column order, so both
                    // must change together.
                    _list.Items.Add(new Row
                    {
                        Id = r.GetInt32(0),
                        Ad = r.IsDBNull(1) ? "" : r.GetString(1),
                        Evrak = r.IsDBNull(2) ? "" : r.GetString(2),
                        Versiyon = r.IsDBNull(3) ? 1 : r.GetInt32(3),
                        Guncelleme = r.IsDBNull(4) ? "" : r.GetString(4),
                        Enc = r.IsDBNull(5) ? "" : r.GetString(5)
                    });
                }
                // The placeholder keeps Id 0, which every action checks before using the
                // selection.
                if (_list.Items.Count == 0)
                    _list.Items.Add(new Row { Ad = "(kayıt yok)", Versiyon = 0 });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Galeri yükleme hatası: " + ex.Message);
            }
        }

        private void Load()
        {
            if (_list.SelectedItem is not Row r || r.Id == 0) { MessageBox.Show("Bir şablon seçin."); return; }
            try
            {
                // If decryption throws, DialogResult stays unset and the window stays open for
                // another choice.
                SelectedJson = CaldevanCrypt.Decrypt(r.Enc);
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { MessageBox.Show("Şablon çözülemedi: " + ex.Message); }
        }

        private void SetDefault()
        {
            if (_list.SelectedItem is not Row r || r.Id == 0) { MessageBox.Show("Bir şablon seçin."); return; }
            // Evrak is the first key passed to FormTemplateStore.SetDefault, so an empty or
            // "genel" type is refused before any connection is opened.
            if (string.IsNullOrWhiteSpace(r.Evrak) || r.Evrak == "genel")
            {
                MessageBox.Show("Şablonun evrak tipi 'genel'. Önce tasarımda bir Evrak Tipi seçip kaydedin (Sunucuya Kaydet).");
                return;
            }
            try
            {
                using var conn = new SqlConnection(_conn);
                conn.Open();
                // The default is set by name and version, not by the row's Id.
                FormTemplateStore.SetDefault(conn, r.Evrak, r.Ad, r.Versiyon);
                MessageBox.Show($"✅ '{r.Ad}' v{r.Versiyon} → '{r.Evrak}' evrakının VARSAYILAN şablonu yapıldı.\n\nArtık evrak-yazdir ucu bu evrak için bu şablonu kullanır.",
                    "Varsayılan Şablon", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Varsayılan atama hatası: " + ex.Message); }
        }

        private void DeleteSelected()
        {
            if (_list.SelectedItem is not Row r || r.Id == 0) { MessageBox.Show("Bir şablon seçin."); return; }
            // Any answer other than Yes cancels without touching the database.
            if (MessageBox.Show($"'{r.Ad}' v{r.Versiyon} silinsin mi?", "Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                using var conn = new SqlConnection(_conn);
                conn.Open();
                using var cmd = new SqlCommand("DELETE FROM CALDEVAN_form_sablonlari WHERE id=@id", conn);
                cmd.Parameters.AddWithValue("@id", r.Id);
                cmd.ExecuteNonQuery();
                // Reloading shows the remaining rows, or the placeholder once the last one is
                // gone.
                LoadList();
            }
            catch (Exception ex) { MessageBox.Show("Silme hatası: " + ex.Message); }
        }

        /// <summary>
        /// This helper is shared with other windows. The danger flag picks a red background instead
        /// of the accent colour, and the handler is wired to Click.
        /// </summary>
        internal static Button MakeButton(string txt, RoutedEventHandler h, bool danger = false)
        {
            var b = new Button { Content = txt, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(6,0,0,0), Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = Brushes.White, BorderThickness = new Thickness(0), FontSize = 12 };
            b.Background = new SolidColorBrush(danger ? Color.FromRgb(224, 62, 62) : Color.FromRgb(108, 99, 255));
            b.Click += h;
            return b;
        }

        /// <summary>
        /// One list entry per table row. Enc holds the stored column text exactly as read and is
        /// decoded only when Load runs.
        /// </summary>
        private sealed class Row
        {
            public int Id;
            public string Ad = "";
            public string Evrak = "";
            public int Versiyon;
            public string Guncelleme = "";
            public string Enc = "";
            public override string ToString() => $"📄 {Ad}   v{Versiyon}   ·  {Evrak}   ·  {Guncelleme}";
        }
    }
}
