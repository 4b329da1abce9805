/*
 * Turns catalog fields, database objects and the columns of a typed SELECT into canvas elements,
 * and handles saving, loading, previewing and printing form templates, along with page setup and
 * zoom. Catalog and SQL items carry their data in a Tag array or a drag object. The double-click
 * and drop handlers read that data and either call AddElement or extend the TableColumns of a
 * table element. Templates go through a FormSchema copied from the window's page, background,
 * watermark and element fields, and LoadSchema writes those fields back and rebuilds the canvas.
 * Page size and zoom changes go through UpdatePageSize and SetZoom, which redraw the grid, the
 * background and the status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;

namespace alvatix
{
    public partial class FormDesignerWindow : Window
    {
        /// <summary>
        /// The Tag is either {"__satir__", field, label} for a row field or {table, field, sqlType}
        /// for any other field. A row field becomes a table column. Any other field is bound to the
        /// selected unbound simple element or, failing that, is added as a new element.
        /// </summary>
        private void ColItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Group headers have no string[] tag, so they return here without marking the event
            // handled.
            if (sender is not TreeViewItem item || item.Tag is not string[] info) return;
            e.Handled = true;
            if (info.Length >= 3 && info[0] == "__satir__")
            {
                // The selected element is used if it is a table. Otherwise the first table in
                // _elements is used, so with several tables and none selected the column always
                // goes to the earliest one.
                var tbl = _selectedEl?.FieldType == "table" ? _selectedEl : _elements.FirstOrDefault(x => x.FieldType == "table");
                if (tbl == null) { MessageBox.Show("Önce tuvale bir '⊞ Veri Tablosu / Detay Bandı' ekleyin (satır alanları oraya kolon olur)."); return; }
                PushUndo();
                var spec = info[2] + "=" + info[1];                    // etiket=Alan
                var cur = (tbl.TableColumns ?? "").Trim();
                // With TableColumns "A=x", adding field y with label B gives "A=x,B=y". Null or
                // whitespace-only TableColumns give just "B=y".
                tbl.TableColumns = string.IsNullOrEmpty(cur) ? spec : cur + "," + spec;
                RenderElement(tbl);
                return;
            }

            // Seçili bölünmemiş etikete veri alanı çift tıklayınca BAĞLA
            if (_selectedEl != null && _selectedEl.Binding == null
                && _selectedEl.FieldType is "text" or "number" or "date" or "textarea" or "select")
            {
                // Only an element that has no Binding yet and is of one of the five simple types
                // gets bound. The properties panel is rebuilt so that it shows the new binding at
                // once.
                PushUndo();
                _selectedEl.Binding    = info[1];
                _selectedEl.BindTable  = info[0];
                RenderElement(_selectedEl);
                BuildPropertiesPanel(_selectedEl);
                return;
            }

            // Yoksa AYNI veriyle YENİ bağlı etiket oluştur (formdan silindiyse de ekler).
            var ft = SqlTypeToFieldType(info[2]);
            // Follows the same argument pattern as the column drop below: field name twice, then
            // the table, placed at x 40 below the existing content with size 180×52.
            AddElement(ft, 40, NextY(), info[1], info[1], info[0], 180, 52);
        }

        private void CmbEvrakTipi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still initialising, and this guard skips
            // those calls.
            if (!IsLoaded) return;
            var tag = (CmbEvrakTipi.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // With no selected item or no Tag, an empty code is passed and the catalog decides
            // what that means.
            if (tag == null) tag = "";
            PopulateHazirAlanlar(tag);
        }

        // Canlı katalog: evrak değişince — hazır form temeli üretir.
        private void PopulateHazirAlanlar(string evrak)
        {
            // A null catalog leaves the tree exactly as it was.
            var katalog = EvrakVeriSaglayici.Katalog(evrak);
            if (katalog == null) return;
            // Both parts are sequences of (name, label) pairs: header fields first, then row
            // fields.
            var (basliklar, satirlar) = katalog.Value;
            var gray = new SolidColorBrush(Color.FromRgb(0x88, 0x92, 0xA4));
            var cyan = new SolidColorBrush(Color.FromRgb(0x00, 0xD2, 0xFF));
            TreeViewItem Grup(string baslik)
            {
                var g = new TreeViewItem
                {
                    Header     = new TextBlock { Text = baslik, FontWeight = FontWeights.SemiBold, Foreground = cyan },
                    IsExpanded = true
                };
                // The header TextBlock sets its own cyan, so this gray applies only to content
                // that inherits the item's foreground.
                g.Foreground = gray;
                return g;
            }
            TreeViewItem Alan(string ad, string etiket, bool satir)
            {
                var it = new TreeViewItem
                {
                    Header                = new TextBlock { Text = etiket + "   ·  " + ad, Foreground = gray, FontSize = 11 },
                    Tag                   = satir ? (object)new[] { "__satir__", ad, etiket } : new[] { "Fatura", ad, "nvarchar" },
                    Cursor                = Cursors.Hand
                };
                it.MouseDoubleClick += ColItem_DoubleClick;
                if (!satir) it.MouseMove += ColItem_MouseMove;   // sadece başlık alanı sürüklenir; satır alanı tabloya çift tıkla
                return it;
            }

            // Clears whatever the tree showed before, database objects included, before the two
            // catalog groups are added.
            DbTree.Items.Clear();
            var gBas = Grup("🧾 Başlık Alanları  (metne çift tıkla/sürükle)");
            foreach (var (ad, etiket) in basliklar) gBas.Items.Add(Alan(ad, etiket, false));
            var gSat = Grup("🧾 Satır Alanları  (tabloya çift tıkla)");
            foreach (var (ad, etiket) in satirlar) gSat.Items.Add(Alan(ad, etiket, true));

            DbTree.Items.Add(gBas);
            DbTree.Items.Add(gSat);

            // Canlı katalog varsayılan sekme olsun.
            TabDB_Click(TabDB, new RoutedEventArgs());
        }

        // ── DB Tree drag ──────────────────────────────────────────
        private void TblItem_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while the left button is down, so plain hovering over an item
            // does nothing.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // Only items tagged with a DbObj start a table drag, and the drag object carries just
            // the object's name.
            if (sender is TreeViewItem item && item.Tag is DbObj obj)
            DragDrop.DoDragDrop(item, new DBTableDrag { Table = obj.Name }, DragDropEffects.Copy);
        }

        private void TblItem_DoubleClick(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// Receives drops already positioned on the canvas. A column becomes a single field at the
        /// snapped point, and a table or view becomes a 700×120 table element.
        /// </summary>
        private void DesignCanvas_Drop_DB(DragEventArgs e, Point pos)
        {
            if (e.Data.GetData(typeof(DBColDrag)) is DBColDrag col)
            {
                string fieldType = SqlTypeToFieldType(col.ColType);
                AddElement(fieldType, Snap(pos.X), Snap(pos.Y), col.Column, col.Column, col.Table);
            }
            // Bırakılan tablo/view: detay bandı olur; veri kaynağı tablo adı, kolonlar ilk satırdan (*).
            else if (e.Data.GetData(typeof(DBTableDrag)) is DBTableDrag tbl)
            {
                AddElement("table", Snap(pos.X), Snap(pos.Y), tbl.Table, null, tbl.Table, 700, 120);
                // These settings go to whatever _selectedEl is after AddElement returns, and that
                // element is then redrawn.
                if (_selectedEl != null) { _selectedEl.DataSource = tbl.Table; _selectedEl.TableColumns = "*"; RenderElement(_selectedEl); }
            }
        }

        // ── SQL Query Builder ─────────────────────────────────────
        private async void BtnRunSQL_Click(object sender, RoutedEventArgs e)
        {
            // The alias is put directly in front of each column name with no separator, so alias
            // "f." and column "Tutar" give "f.Tutar".
            string sql   = TxtSQL.Text.Trim();
            string alias = TxtSQLAlias.Text.Trim();
            // Results from the previous run are removed first, including any error text.
            SQLResultPanel.Children.Clear();

            // Only the leading keyword is checked here. The text is then only described by the
            // server, never run.
            if (!sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            { ShowSQLResult("❌ Sadece SELECT sorguları çalıştırılabilir.", true); return; }

            // Any failure while opening, describing or reading, including a syntax error in the
            // typed query, is shown as red text in the result panel.
            try
            {
                await using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                await using var cmd    = new SqlCommand("sys.sp_describe_first_result_set", conn)
                    { CommandType = System.Data.CommandType.StoredProcedure };
                // The query text goes to the procedure as a parameter value and is never
                // concatenated into a command.
                cmd.Parameters.AddWithValue("@tsql", sql);
                // A timeout of 10 seconds limits how long the describe call may take.
                cmd.CommandTimeout     = 10;
                // Only column names are read from the server's description of the first result
                // set, and no query rows are fetched, so any result size is cheap.
                await using var reader = await cmd.ExecuteReaderAsync();

                // The procedure returns one row per column. A null name becomes an empty string,
                // so that column's field name is just the alias.
                var cols = new List<string>();
                while (await reader.ReadAsync()) cols.Add(reader["name"] as string ?? "");

                ShowSQLResult($"✅ {cols.Count} kolon bulundu:", false);
                foreach (var col in cols)
                {
                    string fieldName = alias + col;
                    // Every SQL column is typed as nvarchar, so a drop turns it into whatever
                    // SqlTypeToFieldType gives for that type.
                    var colBorder = new Border
                    {
                        Background      = new SolidColorBrush(Color.FromRgb(37,40,54)),
                        BorderBrush     = new SolidColorBrush(Color.FromRgb(42,45,62)),
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6,3,6,3), Margin = new Thickness(0,0,0,3),
                        Cursor  = Cursors.Hand,
                        Tag     = new DBColDrag { Table = "SQL", Column = fieldName, ColType = "nvarchar" }
                    };
                    colBorder.Child = new TextBlock {
                        Text = "📊 " + fieldName,
                        Foreground = new SolidColorBrush(Color.FromRgb(0,210,255)), FontSize = 11
                    };

                    // Çift tık → direkt tuvale ekle
                    colBorder.MouseLeftButtonUp += (_, me) =>
                    {
                        // A click count of two or more on release adds a text element below the
                        // content. It passes the bare column and the alias-prefixed name, with
                        // "SQL" as the source. Each iteration captures its own col and fieldName.
                        if (me.ClickCount >= 2) AddElement("text", 40, NextY(), col, fieldName, "SQL");
                    };

                    // Sürükle → tuvale bırak
                    colBorder.MouseMove += (_, me) =>
                    {
                        // Builds a fresh DBColDrag for each drag with the same values as the
                        // border's Tag.
                        if (me.LeftButton == MouseButtonState.Pressed)
                            DragDrop.DoDragDrop(colBorder,
                                new DBColDrag { Table = "SQL", Column = fieldName, ColType = "nvarchar" },
                                DragDropEffects.Copy);
                    };

                    SQLResultPanel.Children.Add(colBorder);
                }
            }
            catch (Exception ex) { ShowSQLResult("❌ " + ex.Message, true); }
        }

        /// <summary>
        /// Appends a line below earlier output: red when isError is true, green otherwise.
        /// </summary>
        private void ShowSQLResult(string msg, bool isError)
        {
            SQLResultPanel.Children.Add(new TextBlock {
                Text = msg,
                Foreground = isError
                    ? new SolidColorBrush(Color.FromRgb(255,71,87))
                    : new SolidColorBrush(Color.FromRgb(46,213,115)),
                FontSize = 11, Margin = new Thickness(0,0,0,4)
            });
        }

        // ── Kaydet ────────────────────────────────────────────────
        private void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed before the emptiness check, so a name made only of spaces is
            // refused.
            var name = TxtTemplateName.Text.Trim();
            if (string.IsNullOrEmpty(name)) { MessageBox.Show("Şablon adı boş olamaz."); return; }

            // When nothing is selected, or the selected item has no Tag, the document type saved
            // is "genel".
            var evrak = (CmbEvrakTipi.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "genel";

            // Elements and Parameters are copied into new lists at save time. CreatedAt is local
            // time in round-trip "o" format.
            var schema = new FormSchema
            {
                Name            = name,
                Evrak = evrak,
                CreatedAt       = DateTime.Now.ToString("o"),
                Version         = _version,
                PageWidth       = _pageWidth,
                PageHeight      = _pageHeight,
                BackgroundImage = _bgImageBase64,
                BackgroundOpacity = _bgOpacity,
                Elements        = _elements.ToList(),
                Parameters      = _parameters.ToList(),
                HeaderQuery       = _headerQuery,
                Watermark         = _watermark,
                WatermarkOpacity  = _watermarkOpacity,
                CopyLabels        = _copyLabels,
                PageMargin        = _pageMargin,
                QueryLocked       = _queryLocked
            };

            // The indented JSON is encrypted as a whole, so the file on disk holds only
            // CaldevanCrypt output.
            string json     = CaldevanCrypt.Encrypt(JsonSerializer.Serialize(
                schema, new JsonSerializerOptions { WriteIndented = true }));
            string baseDir  = GetFormsFolder();
            // Every character other than a letter, digit, '_' or '-' becomes '_', so "Fatura 2/A"
            // is saved as Fatura_2_A.caldevan. Names that differ only in such characters overwrite the
            // same file without asking.
            string safeName = System.Text.RegularExpressions.Regex.Replace(name, @"[^\w\-]", "_");
            string path     = Path.Combine(baseDir, safeName + ".caldevan");
            // An existing file with the same cleaned name is replaced.
            File.WriteAllText(path, json);
            MessageBox.Show($"✅ Şablon kaydedildi:\n{path}",
                "Kayıt Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The dialog opens in the forms folder and lists only .caldevan files.
        /// </summary>
        private void BtnYukle_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog {
                InitialDirectory = GetFormsFolder(),
                Filter = "PriteZo Form Şablonu (*.caldevan)|*.caldevan",
                Title = "Şablon Yükle"
            };
            if (dlg.ShowDialog() == true)
            {
                try {
                    // Files are decrypted before parsing. Gallery JSON below is parsed as plain
                    // text, without CaldevanCrypt.
                    var schema = JsonSerializer.Deserialize<FormSchema>(CaldevanCrypt.Decrypt(File.ReadAllText(dlg.FileName)),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A file whose JSON is the literal null deserialises to null and is reported
                    // as invalid.
                    if (schema == null) { MessageBox.Show("Geçersiz şablon dosyası."); return; }
                    LoadSchema(schema);
                }
                catch (Exception ex) { MessageBox.Show("Yükleme hatası: " + ex.Message); }
            }
        }

        // ── Sunucuya kaydet ───────────────────────────────────────
        private FormSchema BuildSchema(string name, string evrak, int version) => new()
        {
            Name = name, Evrak = evrak, CreatedAt = DateTime.Now.ToString("o"), Version = version,
            PageWidth = _pageWidth, PageHeight = _pageHeight,
            BackgroundImage = _bgImageBase64, BackgroundOpacity = _bgOpacity,
            Elements = _elements.ToList(), Parameters = _parameters.ToList(),
            HeaderQuery = _headerQuery, Watermark = _watermark, WatermarkOpacity = _watermarkOpacity,
            CopyLabels = _copyLabels, PageMargin = _pageMargin, QueryLocked = _queryLocked
        };

        // Şablon tablosu yoksa burada oluşturulur, varsa dokunulmaz.
        private static async Task EnsureFormStoreAsync(SqlConnection conn)
        {
            // The created table has an identity key, name, document type, version (default 1), the
            // JSON text, and created and updated times that default to GETDATE().
            await using var cmd = new SqlCommand(@"IF OBJECT_ID('dbo.CALDEVAN_form_sablonlari','U') IS NULL
CREATE TABLE dbo.CALDEVAN_form_sablonlari (
  id INT IDENTITY(1,1) PRIMARY KEY,
  ad NVARCHAR(200) NOT NULL,
  evrak NVARCHAR(50) NULL,
  versiyon INT NOT NULL CONSTRAINT DF_iybfs_ver DEFAULT 1,
  json NVARCHAR(MAX) NOT NULL,
  olusturma DATETIME NOT NULL CONSTRAINT DF_iybfs_ol DEFAULT GETDATE(),
  guncelleme DATETIME NOT NULL CONSTRAINT DF_iybfs_gu DEFAULT GETDATE()
);", conn);
            await cmd.ExecuteNonQueryAsync();
        }

        private void BtnGallery_Click(object sender, RoutedEventArgs e)
        {
            // Without a connection string the gallery cannot query templates, so it is not opened.
            if (string.IsNullOrEmpty(_connectionString)) { MessageBox.Show("Veritabanı bağlantısı yok."); return; }
            var dlg = new FormGalleryWindow(_connectionString) { Owner = this };
            // Loading happens only if the dialog returned true and supplied non-empty JSON.
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedJson))
            {
                try
                {
                    var schema = JsonSerializer.Deserialize<FormSchema>(dlg.SelectedJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A null result is ignored here with no message.
                    if (schema != null) LoadSchema(schema);
                }
                catch (Exception ex) { MessageBox.Show("Şablon yüklenemedi: " + ex.Message); }
            }
        }

        /// <summary>
        /// Replaces the whole design in order: clear the canvas, set the id counter, select the
        /// document type, render the elements, then restore page settings and resize the page.
        /// </summary>
        private void LoadSchema(FormSchema schema)
        {
            _elements.Clear();
            DesignCanvas.Children.Clear();
            // The grid is redrawn on the emptied canvas before any element is rendered. For the id
            // counter below, ids el3, el12 and Kopya give 12 + 1 = 13, and an empty list gives 1.
            DrawGridLines();
            // New ids continue after the highest loaded "elN", so no added element reuses a loaded id.
            _idCounter = (schema.Elements ?? new()).Select(x => x.Id?.StartsWith("el") == true && int.TryParse(x.Id[2..], out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;

            TxtTemplateName.Text = schema.Name ?? "";
            // The document type is matched to a combo tag without regard to case. If nothing
            // matches, the current selection stays. Selecting an item raises SelectionChanged,
            // which refills the catalog tree once the window is loaded.
            if (!string.IsNullOrWhiteSpace(schema.Evrak))
            {
                foreach (var item in CmbEvrakTipi.Items.OfType<ComboBoxItem>())
                {
                    if (string.Equals(item.Tag?.ToString(), schema.Evrak, StringComparison.OrdinalIgnoreCase))
                    {
                        CmbEvrakTipi.SelectedItem = item;
                        break;
                    }
                }
            }
            // Elements are rendered before the page size is restored. UpdatePageSize at the end
            // then resizes the page around them.
            foreach (var el in schema.Elements ?? new()) { _elements.Add(el); RenderElement(el); }

            // A non-positive width or height falls back to the defaults, and so do older files
            // that lack these values.
            _pageWidth        = schema.PageWidth  > 0 ? schema.PageWidth  : 794;
            _pageHeight       = schema.PageHeight > 0 ? schema.PageHeight : 1123;
            _bgImageBase64    = schema.BackgroundImage;
            // A saved opacity of zero or below loads as 1.0, and a watermark opacity of zero or
            // below loads as 0.12.
            _bgOpacity        = schema.BackgroundOpacity > 0 ? schema.BackgroundOpacity : 1.0;
            // The schema's parameter list is used as it is, not copied.
            _parameters       = schema.Parameters ?? new();
            _version          = schema.Version > 0 ? schema.Version : 1;
            _headerQuery      = schema.HeaderQuery;
            _queryLocked      = schema.QueryLocked;
            _watermark        = schema.Watermark;
            _watermarkOpacity = schema.WatermarkOpacity > 0 ? schema.WatermarkOpacity : 0.12;
            _copyLabels       = schema.CopyLabels;
            _pageMargin       = schema.PageMargin;
            UpdatePageSize();
            // Clearing the selection puts the properties panel back on page settings.
            SelectElement(null);
        }

        private void BtnTemizle_Click(object sender, RoutedEventArgs e)
        {
            // Only the elements are removed. Page size, background, watermark, parameters and the
            // template name all stay.
            if (MessageBox.Show("Tüm alanlar silinsin mi?","Temizle",
                MessageBoxButton.YesNo, MessageBoxImage.Warning)==MessageBoxResult.Yes)
            { _elements.Clear(); DesignCanvas.Children.Clear(); DrawGridLines(); SelectElement(null); }
        }

        private void BtnOnizle_Click(object sender, RoutedEventArgs e)
        {
            // Kullanıcının bıraktığı her şey görünsün (aşağı dolgu kırpmasın)
            double h = _pageHeight;
            // The preview height grows to the lowest element's bottom plus 4. A page of 1123 with
            // an element at Y 1100 and H 60 previews 1164 high.
            foreach (var el in _elements) h = Math.Max(h, el.Y + el.H + 4);
            new FormPreviewWindow(_elements.ToList(), _pageWidth, h, _bgImageBase64, _bgOpacity) { Owner = this }.ShowDialog();
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e) => Undo();
        private void BtnRedo_Click(object sender, RoutedEventArgs e) => Redo();
        private void BtnCopy_Click(object sender, RoutedEventArgs e) => CopySelected();
        private void BtnPaste_Click(object sender, RoutedEventArgs e) => PasteClipboard();
        private void BtnDuplicate_Click(object sender, RoutedEventArgs e) => DuplicateSelected();

        private void BtnLandscape_Click(object sender, RoutedEventArgs e)
        {
            // PushUndo runs before the swap so the previous orientation is recorded.
            PushUndo();
            (_pageWidth, _pageHeight) = (_pageHeight, _pageWidth);   // genişlik<->yükseklik takası (yatay/dikey)
            UpdatePageSize();
            // When no element is selected, the panel is showing the page, so it is rebuilt to show
            // the swapped sizes.
            if (_selectedEl == null) BuildPropertiesPanel(null);
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Any error from the dialog, the rendering or the print job is reported in a message
            // box.
            try
            {
                var pd = new PrintDialog();
                if (pd.ShowDialog() != true) return;
                // BASKI ÖNİZLEME GÖRÜNÜMÜ (WYSIWYG): kağıt genişliği × şablonun kendi
                // yüksekliği. Sayfa sayfa dolgulanmış kopyaları Canvas içinde; artan
                // yükseklik (kalem satırları) aşağı sarkıp kendi sayfasına geçiyor.
                double printH = Math.Max(50, _pageHeight);
                // The content height uses the same rule as the preview, so content below the page
                // is not lost.
                double cH = printH;
                foreach (var el in _elements) cH = Math.Max(cH, el.Y + el.H + 4);
                // With printH 1123 and content height 2300, Ceiling(2.048) gives 3 pages. Content
                // shorter than one page still gives 1.
                int sayfa = Math.Max(1, (int)Math.Ceiling(cH / printH));
                var fixedDoc = new System.Windows.Documents.FixedDocument {
                    DocumentPaginator = { PageSize = new Size(_pageWidth, printH) } }; // tek sayfa = kağıt
                for (int p = 0; p < sayfa; p++)
                {
                    // A new visual is built for every page because a WPF element can have only one
                    // parent. Each one is shifted up by p × printH, and the clipping canvas shows
                    // a single page's slice of it.
                    var gorunum = FormOutputRenderer.Build(_elements, _pageWidth, cH, _bgImageBase64, _bgOpacity);
                    gorunum.RenderTransform = new System.Windows.Media.TranslateTransform(0, -p * printH);
                    var wrap = new Canvas { Width = _pageWidth, Height = printH, ClipToBounds = true };
                    wrap.Children.Add(gorunum);
                    var fp = new System.Windows.Documents.FixedPage { Width = _pageWidth, Height = printH };
                    fp.Children.Add(wrap);
                    // Measure, Arrange and UpdateLayout lay out the page before it is added to the
                    // document, so that the printed page already has its layout.
                    fp.Measure(new Size(_pageWidth, printH));
                    fp.Arrange(new Rect(0, 0, _pageWidth, printH));
                    fp.UpdateLayout();
                    var pc = new System.Windows.Documents.PageContent();
                    ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                    fixedDoc.Pages.Add(pc);
                }
                // Used as the print job's name, with "Form" when the template name is blank.
                string ad = string.IsNullOrWhiteSpace(TxtTemplateName.Text) ? "Form" : TxtTemplateName.Text.Trim();
                pd.PrintDocument(fixedDoc.DocumentPaginator, ad);
            }
            catch (Exception ex) { MessageBox.Show("Yazdırma hatası: " + ex.Message); }
        }

        // Örnek detay satırları: detay bandındaki kolonlar için 14 satır.
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> BuildSampleDetails()
        {
            // Returns an empty list when there is no table element.
            var rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            var det = _elements.FirstOrDefault(x => x.FieldType == "table");
            if (det == null) return rows;
            // Each "label=field" entry keeps only the field, and entries without '=' are kept
            // whole. Null TableColumns gives Kolon1 and Kolon2. "*" gives a single column named
            // "*", and an entry that starts with '=' stays whole.
            var cols = (det.TableColumns ?? "Kolon1,Kolon2")
                .Split(',').Select(c => { int i = c.IndexOf('='); return i > 0 ? c.Substring(i + 1).Trim() : c.Trim(); })
                .ToArray();
            for (int r = 0; r < 14; r++)
            {
                var row = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c < cols.Length; c++)
                    row[cols[c]] = c == 0 ? (object)$"Örnek Ürün {r + 1}" : (object)(double)((r + 1) * 100 + c);
                rows.Add(row);
            }
            return rows;
        }

        private static void AddParams(SqlCommand cmd, Dictionary<string, object> prms)
        {
            // Each key becomes parameter @key, and null values are sent as DBNull.
            foreach (var p in prms) cmd.Parameters.AddWithValue("@" + p.Key, p.Value ?? DBNull.Value);
        }

        /// <summary>
        /// Alpha is dropped, so a semi-transparent color comes out as an opaque #RRGGBB.
        /// </summary>
        private static string ColorToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        private static bool TryParseColor(string s, out Color c)
        {
            c = Colors.Black;
            // Accepts whatever ColorConverter parses, such as names or hex. A parse error, or a
            // null string throwing on Trim, leaves Black and returns false.
            try { c = (Color)ColorConverter.ConvertFromString(s.Trim()); return true; }
            catch { return false; }
        }

        // ── Izgara, sayfa ──────────────────────────────────────────
        private void BtnGrid_Click(object s, RoutedEventArgs e)
        { _gridEnabled=!_gridEnabled; DrawGridLines(); }

        private void BtnPageSettings_Click(object s, RoutedEventArgs e)
        {
            // Clearing the selection is what brings the page size fields into the properties
            // panel.
            SelectElement(null); // Sayfa boyutu özellikler panelinde
        }

        private void UpdatePageSize()
        {
            // MinHeight, not Height, lets the page grow taller than the paper when content reaches
            // below it.
            PageBorder.Width=_pageWidth; PageBorder.MinHeight=_pageHeight;
            DesignCanvas.Width=_pageWidth; DesignCanvas.MinHeight=_pageHeight;
            DrawGridLines(); ApplyBackground(); UpdateStatus();
        }

        private void ApplyBackground()
        {
            // An empty or null value removes the background image.
            if (string.IsNullOrEmpty(_bgImageBase64)) { ImgBackground.Source=null; return; }
            try
            {
                var bytes=Convert.FromBase64String(_bgImageBase64);
                using var ms=new MemoryStream(bytes);
                var bmp=new BitmapImage(); bmp.BeginInit();
                // OnLoad reads the whole image at EndInit, so the MemoryStream can be disposed
                // when the block ends.
                bmp.CacheOption=BitmapCacheOption.OnLoad; bmp.StreamSource=ms; bmp.EndInit();
                ImgBackground.Source=bmp; ImgBackground.Opacity=_bgOpacity;
            }
            catch { ImgBackground.Source=null; }
        }

        // ── Zoom ───────────────────────────────────────────────────
        private void BtnZoomIn_Click(object s, RoutedEventArgs e)  => SetZoom(_zoom+0.1);
        private void BtnZoomOut_Click(object s, RoutedEventArgs e) => SetZoom(_zoom-0.1);
        private void SetZoom(double z)
        {
            // The zoom is clamped to 0.3–2.0, and the buttons move it in steps of 0.1. A
            // LayoutTransform is used so the surrounding layout and scroll area also take the
            // scaled size.
            _zoom=Math.Max(0.3,Math.Min(2.0,z));
            DesignCanvas.LayoutTransform=new ScaleTransform(_zoom,_zoom);
            UpdateStatus();
        }
    }
}
