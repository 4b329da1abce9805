/*
 * Builds the designer's property rows, undo/redo history, clipboard, alignment, side-panel tabs
 * and a database object tree for the form canvas. Element edits call PushUndo before changing
 * `_elements`, and that saves a cloned snapshot which Undo, Redo and RestoreSnapshot later swap
 * in; RebuildCanvas then redraws everything from the list. The database panel loads tables, views
 * and functions from the connected database and, when one can be derived, from a base database,
 * merging them by name into four category nodes. Table-like nodes load their columns lazily on
 * first expansion, and columns and scalar functions can be dragged out as `DBColDrag` payloads or
 * double-clicked into new elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.SqlClient;

namespace alvatix
{
    public partial class FormDesignerWindow : Window
    {
        // =====================================================================
        // PROPERTIES PANEL HELPERS
        // =====================================================================
        private TextBox MakePropTb(string value, Action<string> onChange)
        {
            // The box takes the shared "DarkTb" style from resources, so the resource must exist
            // when a properties panel is built.
            var tb = new TextBox
            {
                Text = value,
                Style = (Style)FindResource("DarkTb")
            };
            // Fires on every keystroke with the whole current text, and also when code assigns
            // Text, so UpdateXYProps writing a value here calls the callback too.
            tb.TextChanged += (_, _) => onChange(tb.Text);
            return tb;
        }

        /// <summary>
        /// Appends one row holding two labelled controls side by side: columns 0 and 2 split the
        /// width equally, and the 8-pixel column 1 is only a gap between them.
        /// </summary>
        private void AddPropRow2(string lbl1, UIElement c1, string lbl2, UIElement c2)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            g.ColumnDefinitions.Add(new ColumnDefinition());

            var sp1 = new StackPanel();
            sp1.Children.Add(new TextBlock
            {
                Text = lbl1, FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164)),
                Margin = new Thickness(0, 0, 0, 2)
            });
            sp1.Children.Add(c1);
            Grid.SetColumn(sp1, 0);

            var sp2 = new StackPanel();
            sp2.Children.Add(new TextBlock
            {
                Text = lbl2, FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164)),
                Margin = new Thickness(0, 0, 0, 2)
            });
            sp2.Children.Add(c2);
            Grid.SetColumn(sp2, 2);

            g.Children.Add(sp1);
            g.Children.Add(sp2);
            PropertiesPanel.Children.Add(g);
        }

        private void UpdateXYProps(double x, double y)
        {
            // Collects TextBoxes in panel order from every Grid row's StackPanels, so whichever
            // two are found first are treated as X and Y.
            var tbs = PropertiesPanel.Children.OfType<Grid>()
                .SelectMany(g => g.Children.OfType<StackPanel>())
                .SelectMany(sp => sp.Children.OfType<TextBox>())
                .ToList();
            // With fewer than two boxes, such as when no element is shown, nothing is written.
            if (tbs.Count >= 2)
            {
                // Coordinates are truncated toward zero, so 12.7 shows as "12" and -3.9 as "-3".
                tbs[0].Text = $"{(int)x}";
                tbs[1].Text = $"{(int)y}";
            }
        }

        // =====================================================================
        // DELETE
        // =====================================================================
        private void RemoveVisual(FormElement el)
        {
            // Canvas visuals are found by Tag: the element's Border carries its Id, and a separate
            // badge Border carries the Id plus "_badge". Only the first match of each is removed.
            var border = DesignCanvas.Children.OfType<Border>()
                .FirstOrDefault(b => b.Tag?.ToString() == el.Id);
            if (border != null) DesignCanvas.Children.Remove(border);
            var badge = DesignCanvas.Children.OfType<Border>()
                .FirstOrDefault(b => b.Tag?.ToString() == el.Id + "_badge");
            if (badge != null) DesignCanvas.Children.Remove(badge);
        }

        // _elements/_selection tipi List<FormElement>

        private void DeleteElement(FormElement el)
        {
            // The snapshot is taken before the list changes, so Undo brings the deleted element
            // back.
            PushUndo();
            _elements.Remove(el);
            _selection.Remove(el);
            RemoveVisual(el);
            SelectElement(null);
        }

        private void DeleteSelection()
        {
            // With nothing selected, no undo entry is recorded.
            if (_selection.Count == 0) return;
            PushUndo();
            // Loops over a copy of the selection. All elements are removed inside a single undo
            // step, so one Undo restores every one of them.
            foreach (var el in _selection.ToList())
            {
                _elements.Remove(el);
                RemoveVisual(el);
            }
            _selection.Clear();
            SelectElement(null);
        }

        // =====================================================================
        // UNDO / REDO
        // =====================================================================
        private DesignSnapshot Capture() => new()
        {
            Elements = _elements.Select(e => e.Clone()).ToList(),
            PageW = _pageWidth,
            PageH = _pageHeight
        };

        /// <summary>
        /// Records the current state before an edit and clears redo, since a new edit starts a new
        /// branch of history.
        /// </summary>
        private void PushUndo()
        {
            // RestoreSnapshot sets this flag, so any PushUndo reached while a snapshot is being
            // applied does not add history.
            if (_restoring) return;
            _undo.Add(Capture());
            // History is capped at 100 entries: the 101st push drops the oldest snapshot.
            if (_undo.Count > 100) _undo.RemoveAt(0);
            _redo.Clear();
        }

        private void Undo()
        {
            if (_undo.Count == 0) return;
            // The present state goes onto redo before the last undo snapshot is popped and
            // applied, so Redo can return to it.
            _redo.Add(Capture());
            var s = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
            RestoreSnapshot(s);
        }

        private void Redo()
        {
            if (_redo.Count == 0) return;
            // The same pattern in reverse: the present state goes back onto undo before the newest
            // redo snapshot is applied.
            _undo.Add(Capture());
            var s = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
            RestoreSnapshot(s);
        }

        private void RestoreSnapshot(DesignSnapshot s)
        {
            // The flag stays set for the whole rebuild so that rendering cannot record undo
            // entries.
            _restoring = true;
            _elements.Clear();
            // Fresh clones are loaded, so later edits change these copies and not the snapshot's
            // own objects.
            _elements.AddRange(s.Elements.Select(e => e.Clone()));
            _pageWidth = s.PageW; _pageHeight = s.PageH;
            RebuildCanvas();
            _restoring = false;
        }

        private void RebuildCanvas()
        {
            // Seçimleri/nesneleri sıfırla — aksi halde staleden MoveElement eski (yanlış)
            // boyut/konum ile nesneyi 1px'e sıkıştırıyordu.
            _selectedEl = null; _selection.Clear();
            // Grid lines are drawn first, so elements rendered afterwards come later in the canvas
            // children and draw on top of them.
            DesignCanvas.Children.Clear();
            DrawGridLines();
            foreach (var el in _elements) RenderElement(el);
            UpdatePageSize();
            BuildPropertiesPanel(null);
        }

        // =====================================================================
        // COPY / PASTE
        // =====================================================================
        private void CopySelected()
        {
            if (_selectedEl == null) return;
            // Cloned when copied, so later edits to the selected element do not change what gets
            // pasted.
            _clipboard = _selectedEl.Clone();
        }

        private void PasteClipboard()
        {
            if (_clipboard == null) return;
            PushUndo();
            var clone = _clipboard.Clone();
            // Each paste clones again and takes a new Id from the counter, giving "el7" and then
            // "el8" if the counter was 7.
            clone.Id = "el" + _idCounter++;
            // The offset is measured from the clipboard's stored position, so repeated pastes of
            // one copy all land at the same snapped spot, for example Snap(115) for X = 100.
            clone.X = Snap(clone.X + 15); clone.Y = Snap(clone.Y + 15);
            _elements.Add(clone);
            RenderElement(clone);
            SelectElement(clone);
        }

        private void DuplicateSelected()
        {
            if (_selectedEl == null) return;
            PushUndo();
            // Works like a paste but clones the current selection directly and leaves the
            // clipboard untouched.
            var clone = _selectedEl.Clone();
            clone.Id = "el" + _idCounter++;
            clone.X = Snap(clone.X + 15); clone.Y = Snap(clone.Y + 15);
            _elements.Add(clone);
            RenderElement(clone);
            SelectElement(clone);
        }

        // =====================================================================
        // ALIGN
        // =====================================================================
        private void AlignSelected(string mode)
        {
            if (_selectedEl == null) return;
            PushUndo();
            var el = _selectedEl;
            // Only the primary selected element moves. An unknown mode leaves its position
            // unchanged, though an undo entry has already been pushed.
            switch (mode)
            {
                case "left": el.X = 0; break;
                // Centering example: page width 800 and element width 200 give (800 − 200) / 2 =
                // 300, which is then snapped. An element wider than the page is clamped to 0.
                case "hcenter": el.X = Snap(Math.Max(0, (_pageWidth - el.W) / 2)); break;
                // Right and bottom alignment place the far edge on the page edge and are also
                // clamped to 0 for oversized elements.
                case "right": el.X = Snap(Math.Max(0, _pageWidth - el.W)); break;
                case "top": el.Y = 0; break;
                case "vcenter": el.Y = Snap(Math.Max(0, (_pageHeight - el.H) / 2)); break;
                case "bottom": el.Y = Snap(Math.Max(0, _pageHeight - el.H)); break;
            }
            MoveElement(el);
            UpdateXYProps(el.X, el.Y);
        }

        // =====================================================================
        // TABLARİ GEÇİŞ
        // =====================================================================
        private void SetActiveTab(Button active)
        {
            // All three tabs are cleared before the active one is marked, so exactly one button
            // carries the "active" Tag.
            TabFields.Tag = null; TabDB.Tag = null; TabSQL.Tag = null;
            active.Tag = "active";
        }

        private void TabFields_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(TabFields);
            PanelFields.Visibility = Visibility.Visible;
            PanelDB.Visibility = Visibility.Collapsed;
            PanelSQL.Visibility = Visibility.Collapsed;
        }

        private void TabDB_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(TabDB);
            PanelFields.Visibility = Visibility.Collapsed;
            PanelDB.Visibility = Visibility.Visible;
            PanelSQL.Visibility = Visibility.Collapsed;
        }

        private void TabSQL_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(TabSQL);
            PanelFields.Visibility = Visibility.Collapsed;
            PanelDB.Visibility = Visibility.Collapsed;
            PanelSQL.Visibility = Visibility.Visible;
        }

        // =====================================================================
        // DB SCHEMA PANEL
        // =====================================================================
        /// <summary>
        /// Bağlı veritabanı "x_lisans_6000" gibi tanılayıcı sonekli ise ana DB adını türetir ("x_lisans").
        /// </summary>
        private string DeriveBaseDb()
        {
            // Any failure, such as an unparsable connection string, gives an empty result, which
            // the caller treats as "no base database".
            try
            {
                var b = new SqlConnectionStringBuilder(_connectionString);
                var cur = b.InitialCatalog ?? "";
                // Example: catalog "shop_main_42" has its last underscore before "42", so baseName
                // becomes "shop_main".
                var pos = cur.LastIndexOf('_');
                var baseName = pos > 0 ? cur[..pos] : "";
                // The base name is accepted only if it still contains an underscore, so
                // "shop_main" is returned while "sales_1" gives "sales" and is rejected as "". A
                // catalog with no underscore, or one only at index 0, also yields "".
                return baseName.Contains('_') && !baseName.Equals(cur, StringComparison.OrdinalIgnoreCase)
                    ? baseName : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Category nodes start collapsed. The search handler expands them only when a query has
        /// matches.
        /// </summary>
        private static TreeViewItem MakeCategoryNode(string title) => new()
        {
            Header = title,
            Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 255)),
            FontWeight = System.Windows.FontWeights.SemiBold,
            IsExpanded = false
        };

        /// <summary>
        /// Rewrites the header with its item count, for example "📋 Tablolar (12)". It assumes the
        /// node's children are only object items.
        /// </summary>
        private static void SetCatCount(TreeViewItem cat, string title)
            => cat.Header = $"{title} ({cat.Items.Count})";

        private async void BtnLoadDB_Click(object sender, RoutedEventArgs e)
        {
            // Without a connection string the tree is left as it was and only a message is shown.
            if (string.IsNullOrEmpty(_connectionString))
            {
                MessageBox.Show("Bağlantı dizgisi yok.");
                return;
            }

            // Reloading rebuilds the tree from scratch, so any column lists already expanded are
            // discarded.
            DbTree.Items.Clear();
            // Kategoriler: Tablolar | CHOOSE View'leri | Diğer Viewler | Fonksiyonlar
            var catTables = MakeCategoryNode("📋 Tablolar");
            var catChoose = MakeCategoryNode("🔽 CHOOSE View'leri");
            var catViews = MakeCategoryNode("👁 View'ler");
            var catFuncs = MakeCategoryNode("⚡ Fonksiyonlar");
            foreach (var c in new[] { catTables, catChoose, catViews, catFuncs })
                DbTree.Items.Add(c);

            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                // One case-insensitive set of names is shared by all four queries, so a name
                // appears only once across tables, views and functions, and across both databases.
                var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                const string tQ = "SELECT TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES " +
                                  "WHERE TABLE_TYPE IN ('BASE TABLE','VIEW') ORDER BY TABLE_NAME";
                const string fQ = "SELECT ROUTINE_NAME, DATA_TYPE FROM INFORMATION_SCHEMA.ROUTINES " +
                                  "WHERE ROUTINE_TYPE='FUNCTION' ORDER BY ROUTINE_NAME";

                // 1) tanılayıcı (bağlının kendi DB'si) — önce eklenir, öncelik kazanır
                await AddDbObjectsAsync(conn, "", added, tQ, false, catTables, catChoose, catViews, catFuncs);
                // The connected database is queried first, so when a name also exists in the base
                // database the entry from the connected one is kept.
                await AddDbObjectsAsync(conn, "", added, fQ, true, catTables, catChoose, catViews, catFuncs);

                // 2) ana DB — tanılayıcı DB'ye bağlıyken; nesneleri görmek için
                //    [ana].INFORMATION_SCHEMA üzerinden açıkça sorarız
                var baseDb = DeriveBaseDb();
                // The base database is queried on the same open connection through three-part
                // names; closing brackets are doubled so the name stays a valid quoted identifier.
                if (!string.IsNullOrEmpty(baseDb))
                {
                    try
                    {
                        // Failures here are swallowed by the inner catch, so whatever the
                        // connected database supplied still shows and the counts are still set.
                        await AddDbObjectsAsync(conn, baseDb, added,
                            $"SELECT TABLE_NAME, TABLE_TYPE FROM [{baseDb.Replace("]", "]]")}].INFORMATION_SCHEMA.TABLES " +
                            "WHERE TABLE_TYPE IN ('BASE TABLE','VIEW') ORDER BY TABLE_NAME",
                            false, catTables, catChoose, catViews, catFuncs);
                        await AddDbObjectsAsync(conn, baseDb, added,
                            $"SELECT ROUTINE_NAME, DATA_TYPE FROM [{baseDb.Replace("]", "]]")}].INFORMATION_SCHEMA.ROUTINES " +
                            "WHERE ROUTINE_TYPE='FUNCTION' ORDER BY ROUTINE_NAME",
                            true, catTables, catChoose, catViews, catFuncs);
                    }
                    catch { /* ana DB okunamadıysa sessizce geç */ }
                }

                // Counts are set only after every query succeeds. If the outer catch fires, the
                // category headers keep their bare titles.
                SetCatCount(catTables, "📋 Tablolar");
                SetCatCount(catChoose, "🔽 CHOOSE View'leri");
                SetCatCount(catViews, "👁 View'ler");
                SetCatCount(catFuncs, "⚡ Fonksiyonlar");
            }
            catch (Exception ex)
            {
                MessageBox.Show("DB yükleme hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Aynı bağlantı üzerinde verilen object sorgusunu çalıştırıp öğeleri kategorilere ekler.
        /// db boş ise bağlanılan DB, dolu ise [db].INFORMATION_SCHEMA... kullanılır.
        /// added kümesi çift ekleme engeller (öncelik: ilk eklenen kazanır).
        /// </summary>
        private async Task AddDbObjectsAsync(SqlConnection conn, string db,
            HashSet<string> added, string query, bool isFunc,
            TreeViewItem catTables, TreeViewItem catChoose, TreeViewItem catViews, TreeViewItem catFuncs)
        {
            // Önce satırları tamamla, sonra DataReader'ı kapat — aksi halde "zaten açık".
            var rows = new List<(string Name, string Type)>();
            // The reader is fully drained into `rows` and closed before any tree items are built.
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.CommandTimeout = 30;
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    rows.Add((rdr.GetString(0), rdr.IsDBNull(1) ? "" : rdr.GetString(1)));
            }

            foreach (var (name, type) in rows)
            {
                // HashSet.Add returns false for a name already seen, ignoring case, so a duplicate
                // row is skipped with no item created.
                if (!added.Add(name)) continue; // aynı isim farklı DB'de ise → ilk kazanır

                // Table rows are views only when TABLE_TYPE is "VIEW". For functions, DATA_TYPE
                // "TABLE" marks a table-valued function, and any other value, including null read
                // as "", means scalar.
                bool isView = !isFunc && type.Equals("VIEW", StringComparison.OrdinalIgnoreCase);
                bool isTvf = isFunc && type.Equals("TABLE", StringComparison.OrdinalIgnoreCase);
                bool isScalar = isFunc && !isTvf;
                // A view whose name contains "CHOOSE" in any case, such as "vw_Choose_City", goes
                // to the CHOOSE category with the 🔽 prefix.
                bool chooseView = isView && name.ToUpperInvariant().Contains("CHOOSE");

                string prefix = isFunc ? "⚡" : chooseView ? "🔽" : isView ? "👁" : "📋";
                // Objects from the base database get the "(ana)" suffix in their header, and their
                // DbObj keeps the database name for later column queries.
                string dbTag = string.IsNullOrEmpty(db) ? "" : "  (ana)";

                var item = new TreeViewItem
                {
                    Header = prefix + " " + name + dbTag,
                    Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    Tag = new DbObj
                    {
                        Name = name,
                        Db = db,
                        Kind = isFunc ? (isTvf ? "tvf" : "scalar") : (isView ? "view" : "table")
                    }
                };

                if (isScalar)
                {
                    // çift tıkla scalar fonksiyon → metin elemanı olarak eklenir
                    item.Cursor = System.Windows.Input.Cursors.Hand;
                    item.MouseDoubleClick += ScalarFn_Click;
                    item.MouseMove += ScalarFn_MouseMove;
                }
                else
                {
                    // This placeholder gives the node an expander arrow and marks it as not yet
                    // loaded, which is the test LoadObjectColumns uses.
                    item.Items.Add(new TreeViewItem { Header = "⏳ Yükleniyor..." });
                    // Scalar functions get no expander. Tables, views and table-valued functions
                    // load their columns when first opened and can be dragged.
                    item.Expanded += async (_, _) => await LoadObjectColumns(item);
                    item.MouseMove += TblItem_MouseMove;
                }

                // Routing follows the same flags as the prefix: functions, then CHOOSE views, then
                // other views, then tables.
                var parent = isFunc ? catFuncs : (chooseView ? catChoose : (isView ? catViews : catTables));
                parent.Items.Add(item);
            }
        }

        private void TxtDBSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Matching is a lowercase substring test against the whole header, so the prefix
            // symbol and the "(ana)" suffix also count as text.
            var q = TxtDBSearch.Text.ToLower().Trim();
            // Kategori altındaki öğeler ada göre filtrelenir; eşleşmesi olmayan kategori gizlenir
            foreach (var catObj in DbTree.Items)
                if (catObj is TreeViewItem cat)
                {
                    int visible = 0;
                    foreach (var itemObj in cat.Items)
                        if (itemObj is TreeViewItem item && item.Tag is DbObj)
                        {
                            var name = item.Header?.ToString()?.ToLower() ?? "";
                            // Column rows and placeholders are skipped because only items whose
                            // Tag is a DbObj are filtered.
                            bool match = q.Length == 0 || name.Contains(q);
                            item.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                            if (match) visible++;
                        }
                    cat.Visibility = (q.Length == 0 || visible > 0) ? Visibility.Visible : Visibility.Collapsed;
                    // An empty query shows every category collapsed. A non-empty query expands
                    // exactly the categories that have a match.
                    cat.IsExpanded = q.Length > 0 && visible > 0;
                }
        }

        /// <summary>
        /// Lazily fills a node's children with its columns the first time it is expanded.
        /// </summary>
        private async Task LoadObjectColumns(TreeViewItem item)
        {
            if (item.Tag is not DbObj obj) return;
            // Only load once
            if (item.Items.Count == 1 && item.Items[0] is TreeViewItem first && first.Header?.ToString()?.Contains("Yükleniyor") == true)
            {
                // Clearing the placeholder before the first await means a second expansion during
                // loading sees no placeholder and returns, so columns are not loaded twice.
                item.Items.Clear();
                try
                {
                    using var conn = new SqlConnection(_connectionString);
                    // Each expansion opens its own connection rather than reusing the one from
                    // BtnLoadDB_Click.
                    await conn.OpenAsync();
                    // INFORMATION_SCHEMA.COLUMNS tablo ve view'leri; ROUTINE_COLUMNS tablo değerli fonksiyonları kapsar.
                    var colSrc = obj.Kind == "tvf" ? "ROUTINE_COLUMNS" : "COLUMNS";
                    // Obje bağlantının olduğu DB'de değilse açıkça [db]. öneki
                    var prefix = string.IsNullOrEmpty(obj.Db) ? "" : $"[{obj.Db.Replace("]", "]]")}].";
                    // COLUMNS covers tables and views, while ROUTINE_COLUMNS lists the result
                    // columns of table-valued functions. Both are filtered by TABLE_NAME, which is
                    // passed as a parameter.
                    var q = $"SELECT COLUMN_NAME, DATA_TYPE FROM {prefix}INFORMATION_SCHEMA.{colSrc} " +
                            $"WHERE TABLE_NAME=@t ORDER BY ORDINAL_POSITION";
                    var cmd = new SqlCommand(q, conn);
                    cmd.Parameters.AddWithValue("@t", obj.Name);
                    using var rdr = await cmd.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                    {
                        string colName = rdr.GetString(0);
                        // A null type is shown and carried as "nvarchar".
                        string colType = rdr.IsDBNull(1) ? "nvarchar" : rdr.GetString(1);

                        // The Tag holds the table, column and type in that order, which
                        // ColItem_MouseMove reads by index.
                        var colItem = new TreeViewItem
                        {
                            Header = CreateColumnHeader(colName, colType),
                            Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164)),
                            Tag = new[] { obj.Name, colName, colType },
                            Cursor = System.Windows.Input.Cursors.Hand
                        };
                        colItem.MouseDoubleClick += ColItem_DoubleClick;
                        colItem.MouseMove += ColItem_MouseMove;
                        item.Items.Add(colItem);
                    }
                    // A query that returns no rows leaves a "(kolon yok)" marker instead of an
                    // empty, expandable-looking node.
                    if (item.Items.Count == 0)
                        item.Items.Add(new TreeViewItem
                        {
                            Header = "(kolon yok)",
                            Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164))
                        });
                }
                catch (Exception ex)
                {
                    // After an error the placeholder is gone, so expanding again does not retry.
                    // Only a full reload from the load button does.
                    item.Items.Add(new TreeViewItem { Header = "❌ " + ex.Message });
                }
            }
        }

        private void ScalarFn_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // A scalar function drags as a column-style payload whose table and column are both
            // the function name, typed "nvarchar". The drag starts only while the left button is
            // held.
            if (sender is TreeViewItem item && item.Tag is DbObj obj)
                System.Windows.DragDrop.DoDragDrop(item,
                    new DBColDrag { Table = obj.Name, Column = obj.Name, ColType = "nvarchar" },
                    DragDropEffects.Copy);
        }

        private void ScalarFn_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem item && item.Tag is DbObj obj)
            {
                // Marking the event handled keeps the double-click from reaching other handlers on
                // the route.
                e.Handled = true;
                // Adds a "text" element at x 40 and y from NextY(), passing the function name in
                // three positions and the numbers 180 and 52.
                AddElement("text", 40, NextY(), obj.Name, obj.Name, obj.Name, 180, 52);
            }
        }

        /// <summary>
        /// Builds the header for a column row: the name fills the star column and trims with an
        /// ellipsis, and the type badge sits in the auto-sized right column.
        /// </summary>
        private UIElement CreateColumnHeader(string colName, string colType)
        {
            var g = new Grid();
            // The leading auto column is never assigned any content.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBlock = new TextBlock
            {
                Text = colName,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameBlock, 1);

            var typeBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(37, 40, 54)),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(3, 1, 3, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = colType,
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164))
                }
            };
            Grid.SetColumn(typeBadge, 2);

            g.Children.Add(nameBlock);
            g.Children.Add(typeBadge);
            return g;
        }

        /// <summary>
        /// Mirrors ScalarFn_MouseMove for real columns, building the payload from the three-part
        /// Tag that LoadObjectColumns set.
        /// </summary>
        private void ColItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (sender is TreeViewItem item && item.Tag is string[] parts)
                System.Windows.DragDrop.DoDragDrop(item, new DBColDrag
                {
                    Table = parts[0],
                    Column = parts[1],
                    ColType = parts[2]
                }, DragDropEffects.Copy);
        }
    }

}
