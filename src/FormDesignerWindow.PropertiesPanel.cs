/*
 * Builds the designer's properties panel from current state: page settings when no element is
 * selected, otherwise the selected element's editors. Page mode covers size and presets, margin,
 * background image and opacity, watermark and copy labels, the header query and the parameter
 * list. Element mode covers position and size, page alignment, band, text style, data binding,
 * format, type-specific fields, conditions, layering and delete. Handlers live on small scope
 * objects that hold the designer, the element and their own controls; they write edits straight
 * into the FormElement or the designer's page fields, then redraw. Edits that add or remove
 * controls call BuildPropertiesPanel again, so the panel is rebuilt rather than patched.
 */
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace alvatix
{
    public partial class FormDesignerWindow : Window
    {
        // =====================================================================
        // PROPERTIES PANEL — null: sayfa ayarları; aksi halde seçili öğenin özellikleri.
        // Düzenleyiciler ElementScope ve *Scope sınıflarındadır. X/Y satırı ilk eklenir (UpdateXYProps).
        // =====================================================================
        private void BuildPropertiesPanel(FormElement? el)
        {
            // Every call rebuilds from scratch, so the controls of the previous selection are
            // dropped along with the handlers attached to them.
            PropertiesPanel.Children.Clear();
            TxtNoSelection.Visibility = el == null ? Visibility.Visible : Visibility.Collapsed;
            // One ElementScope serves all element editors built in this call. When el is null it
            // still supplies the designer for page helpers such as CreateActionButton and
            // AddQueryInfo, but its element setters must not be used then.
            var scope = new ElementScope { designer = this, el = el };
            var gray = new SolidColorBrush(Color.FromRgb(136, 146, 164));

            void Section(string t) => PropertiesPanel.Children.Add(new TextBlock
            { Text = t, FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = gray, Margin = new Thickness(0, 10, 0, 4) });
            // Stacks a gray caption above the given control and appends the pair as one panel
            // entry.
            void Row(string label, UIElement c)
            {
                var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
                sp.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = gray, Margin = new Thickness(0, 0, 0, 2) });
                sp.Children.Add(c);
                PropertiesPanel.Children.Add(sp);
            }
            // Each item shows Item2 and keeps the stored key Item1 in Tag, which the selection
            // handlers read back. isCurrent marks the initial selection; if no tuple matches,
            // nothing is selected. Callers attach SelectionChanged only after Combo returns, so
            // this initial selection does not fire a handler or push an undo entry.
            ComboBox Combo((string, string)[] items, Func<(string, string), bool> isCurrent)
            {
                var cmb = new ComboBox();
                foreach (var it in items)
                    cmb.Items.Add(new ComboBoxItem { Content = it.Item2, Tag = it.Item1, IsSelected = isCurrent(it) });
                return cmb;
            }
            // The returned box passes its full text to onChange on every keystroke through a
            // TextChangeScope. Callers that pass a no-op callback attach their own TextChanged
            // handler instead.
            TextBox MultiLine(string value, Action<string> onChange)
            {
                var ts = new TextChangeScope
                {
                    onChange = onChange,
                    tb = new TextBox { Text = value, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54, Style = (Style)FindResource("DarkTb") }
                };
                ts.tb.TextChanged += ts.OnTextChanged;
                return ts.tb;
            }
            // Truncates toward zero for display: 12.7 shows as "12" and -3.9 as "-3", while the
            // stored value keeps its fraction until the box is edited.
            string N(double v) => ((int)v).ToString();

            if (el == null)
            {
                // ── Sayfa ──
                var page = new PageScope { scope = scope, wpPreset = new WrapPanel() };
                Section("📄 SAYFA");
                // Text that does not parse, or a value under 50, is ignored and the old size
                // stays. For example, "40" keeps the current width, while "600" sets _pageWidth to
                // 600 and calls UpdatePageSize.
                AddPropRow2("Genişlik", MakePropTb(N(_pageWidth), v => { if (double.TryParse(v, out var w) && w >= 50) { _pageWidth = w; UpdatePageSize(); } }),
                            "Yükseklik", MakePropTb(N(_pageHeight), v => { if (double.TryParse(v, out var h) && h >= 50) { _pageHeight = h; UpdatePageSize(); } }));
                // Each preset is a name with a width and height pair. The landscape A4 entry
                // reuses the A4 pair with the two values swapped.
                foreach (var (ad, w, h) in new[] { ("A4", 794d, 1123d), ("A4 Yatay", 1123d, 794d), ("A3", 1123d, 1587d), ("A5", 559d, 794d),
                                                   ("A6", 397d, 559d), ("B5", 665d, 945d), ("Letter", 816d, 1056d), ("Legal", 816d, 1344d),
                                                   ("80mm Termal", 302d, 600d), ("58mm Termal", 219d, 600d) })
                    page.AddPresetButton(ad, w, h);
                PropertiesPanel.Children.Add(page.wpPreset);
                // Any parsed margin of 0 or more is accepted and only the grid lines are redrawn;
                // a negative value keeps the old margin.
                Row("Kenar boşluğu", MakePropTb(N(_pageMargin), v => { if (double.TryParse(v, out var m) && m >= 0) { _pageMargin = m; DrawGridLines(); } }));

                Section("🖼 ARKA PLAN");
                var bgRow = new WrapPanel();
                // The whole file is read and kept as a base64 string in _bgImageBase64. If the
                // read throws, the error is shown and the previous image stays in place.
                bgRow.Children.Add(scope.CreateActionButton("Görsel Seç", "Arka plan görseli seç", () =>
                {
                    var dlg = new OpenFileDialog { Filter = "Resim Dosyaları|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
                    if (dlg.ShowDialog() != true) return;
                    try { _bgImageBase64 = Convert.ToBase64String(File.ReadAllBytes(dlg.FileName)); ApplyBackground(); }
                    catch (Exception ex) { MessageBox.Show("Resim yüklenemedi: " + ex.Message); }
                }, 90));
                bgRow.Children.Add(scope.CreateActionButton("Kaldır", "Arka planı kaldır", () => { _bgImageBase64 = null; ApplyBackground(); }, 60));
                PropertiesPanel.Children.Add(bgRow);
                // The 0–1 slider range is the opacity stored in _bgOpacity. ValueChanged is
                // attached after Value is set, so building the panel does not write the value
                // back.
                page.sliO = new Slider { Minimum = 0, Maximum = 1, Value = _bgOpacity };
                page.sliO.ValueChanged += page.OnBackgroundOpacityChanged;
                Row("Arka plan saydamlığı", page.sliO);

                Section("💧 FİLİGRAN / NÜSHA");
                // The no-op callback leaves the write-back to OnWatermarkChanged, which stores
                // null when the text is blank.
                page.tbWm = MakePropTb(_watermark ?? "", _ => { });
                page.tbWm.TextChanged += page.OnWatermarkChanged;
                Row("Filigran metni ({NUSHA} = nüsha adı)", page.tbWm);
                page.sliWm = new Slider { Minimum = 0, Maximum = 1, Value = _watermarkOpacity };
                page.sliWm.ValueChanged += page.OnWatermarkOpacityChanged;
                Row("Filigran saydamlığı", page.sliWm);
                // Copy labels are stored as typed, as one comma-separated string; blank text
                // becomes null.
                page.tbCp = MakePropTb(_copyLabels ?? "", _ => { });
                page.tbCp.TextChanged += page.OnCopyLabelsChanged;
                Row("Nüsha etiketleri (virgülle: ASIL,SURET)", page.tbCp);

                Section("🗄 BAŞLIK SORGUSU");
                // With the query locked, the SQL text is not placed in the panel; only whether a
                // non-blank header query exists decides which notice is shown.
                if (_queryLocked) scope.AddQueryInfo(!string.IsNullOrWhiteSpace(_headerQuery));
                else
                {
                    // Whitespace-only text is stored as null, so the header query is cleared
                    // rather than kept as blank SQL.
                    var hq = new HeaderQueryScope { page = page, tbHq = MultiLine(_headerQuery ?? "", _ => { }) };
                    hq.tbHq.TextChanged += hq.OnHeaderQueryChanged;
                    Row("SELECT ... (@parametre kullanılabilir)", hq.tbHq);
                }

                Section("⚙ PARAMETRELER");
                // Each parameter gets its own ParameterScope, so its remove button knows which
                // FormParam instance to drop.
                foreach (var prm in _parameters)
                {
                    var ps = new ParameterScope { prm = prm, page = page };
                    // The type combo matches on prm.Type, with null treated as "text", so an
                    // untyped parameter shows "Metin".
                    var pe = new ParameterEditScope
                    {
                        parameterScope = ps,
                        tbN = MakePropTb(prm.Name ?? "", _ => { }),
                        cmbT = Combo(new[] { ("text", "Metin"), ("number", "Sayı"), ("date", "Tarih") }, t => t.Item1 == (prm.Type ?? "text")),
                        tbD = MakePropTb(prm.Default ?? "", _ => { })
                    };
                    pe.tbN.TextChanged += pe.OnNameChanged;
                    pe.cmbT.SelectionChanged += pe.OnTypeChanged;
                    pe.tbD.TextChanged += pe.OnDefaultChanged;
                    // Name and default share one row; the type combo and the remove button follow
                    // on a second row.
                    AddPropRow2("Ad", pe.tbN, "Varsayılan", pe.tbD);
                    var prmRow = new WrapPanel();
                    pe.cmbT.Width = 120; pe.cmbT.Margin = new Thickness(0, 0, 4, 4);
                    prmRow.Children.Add(pe.cmbT);
                    var rm = new Button { Content = "✕ Kaldır", Style = (Style)FindResource("TbBtnDanger") };
                    rm.Click += ps.OnRemove;
                    prmRow.Children.Add(rm);
                    PropertiesPanel.Children.Add(prmRow);
                }
                // The new name is "p" plus the count after adding. With two parameters it becomes
                // "p3". After removing one of p1..p3 and adding again, another "p3" is produced,
                // because names are not checked against existing ones. The panel is then rebuilt
                // to show the new entry.
                PropertiesPanel.Children.Add(scope.CreateActionButton("+ Parametre", "Yeni parametre ekle", () =>
                {
                    _parameters.Add(new FormParam { Name = "p" + (_parameters.Count + 1) });
                    BuildPropertiesPanel(null);
                }, 100));
                // Returning here keeps the element sections below from running when no element is
                // selected.
                return;
            }

            // ── Öğe ──
            PropertiesPanel.Children.Add(new TextBlock { Text = "◈ " + el.FieldType + "  ·  " + el.Id, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)), Margin = new Thickness(0, 4, 0, 2) });
            // X and Y go through SetX/SetY, which snap the value before moving. Width and height
            // go through setters with minimum sizes.
            AddPropRow2("X", MakePropTb(N(el.X), scope.SetX), "Y", MakePropTb(N(el.Y), scope.SetY));
            AddPropRow2("Genişlik", MakePropTb(N(el.W), scope.SetWidth), "Yükseklik", MakePropTb(N(el.H), scope.SetHeight));

            Section("↔ SAYFAYA HİZALA");
            var alignRow = new WrapPanel();
            alignRow.Children.Add(scope.CreateAlignButton("⇤", "left", "Sola"));
            alignRow.Children.Add(scope.CreateAlignButton("⇔", "hcenter", "Yatay ortala"));
            alignRow.Children.Add(scope.CreateAlignButton("⇥", "right", "Sağa"));
            alignRow.Children.Add(scope.CreateAlignButton("⤒", "top", "Üste"));
            alignRow.Children.Add(scope.CreateAlignButton("↕", "vcenter", "Dikey ortala"));
            alignRow.Children.Add(scope.CreateAlignButton("⤓", "bottom", "Alta"));
            PropertiesPanel.Children.Add(alignRow);

            // The band combo treats an empty Band as "body", so elements with no band show
            // "Gövde".
            scope.cmbBand = Combo(new[] { ("pageHeader", "Sayfa Üst Bandı (her sayfada)"), ("body", "Gövde"), ("pageFooter", "Sayfa Alt Bandı (her sayfada)") }, scope.IsCurrentBand);
            scope.cmbBand.SelectionChanged += scope.OnBandChanged;
            Row("Bant", scope.cmbBand);

            Section("✎ METİN");
            // For barcode and qr elements the label is the value drawn when no field is bound; for
            // other types it is the visible caption.
            Row(el.FieldType == "barcode" || el.FieldType == "qr" ? "Değer (bağlı değilse)" : "Etiket", MakePropTb(el.Label ?? "", scope.SetLabel));
            var font = new FontScope { scope = scope, cmbFont = new ComboBox() };
            // This default entry has no Tag, so choosing it sets FontFamily to null through
            // OnFontChanged. It starts selected when FontFamily is null or empty.
            font.cmbFont.Items.Add(new ComboBoxItem { Content = "(varsayılan)", IsSelected = string.IsNullOrEmpty(el.FontFamily) });
            foreach (var f in FormOutputRenderer.Fonts)
                font.cmbFont.Items.Add(new ComboBoxItem { Content = f, Tag = f, IsSelected = f == el.FontFamily });
            font.cmbFont.SelectionChanged += font.OnFontChanged;
            // The size box shows FontSize with its full ToString rather than N, so a fractional
            // size such as 10.5 is displayed unchanged.
            AddPropRow2("Yazı tipi", font.cmbFont, "Boyut", MakePropTb(el.FontSize.ToString(), scope.SetFontSize));
            var styleRow = new WrapPanel();
            styleRow.Children.Add(scope.CreateStyleToggle("B", el.Bold, scope.SetBold, FontStyles.Normal));
            styleRow.Children.Add(scope.CreateStyleToggle("I", el.Italic, scope.SetItalic, FontStyles.Italic));
            styleRow.Children.Add(scope.CreateStyleToggle("U", el.Underline, scope.SetUnderline, FontStyles.Normal));
            styleRow.Children.Add(scope.CreateTextAlignButton("⯇", "left", "Sola yasla"));
            styleRow.Children.Add(scope.CreateTextAlignButton("≡", "center", "Ortala"));
            styleRow.Children.Add(scope.CreateTextAlignButton("⯈", "right", "Sağa yasla"));
            styleRow.Children.Add(scope.CreateTextAlignButton("☰", "justify", "İki yana yasla"));
            PropertiesPanel.Children.Add(styleRow);
            // The current color is shown as hex. SetForeColor applies new text only when
            // TryParseColor accepts it.
            Row("Yazı rengi (#RRGGBB)", MakePropTb(ColorToHex(el.ForeColor), scope.SetForeColor));

            Section("🔗 VERİ");
            // Barcodes get a type combo and a binding box whose setter also re-renders. Other
            // types get a plain binding box unless they are table, formula, hr, image, subreport
            // or kdvsummary, and summary elements caption it as the detail column.
            if (el.FieldType == "barcode")
            {
                var bc = new BarcodeScope { scope = scope, cmbBt = Combo(new[] { ("code128", "Code 128"), ("ean13", "EAN-13"), ("ean8", "EAN-8"), ("upca", "UPC-A"), ("code39", "Code 39"), ("itf", "ITF") }, scope.IsCurrentBarcodeType) };
                bc.cmbBt.SelectionChanged += bc.OnBarcodeTypeChanged;
                Row("Barkod tipi", bc.cmbBt);
                Row("Bağlı alan", MakePropTb(el.Binding ?? "", scope.SetBarcodeBinding));
            }
            else if (el.FieldType != "table" && el.FieldType != "formula" && el.FieldType != "hr" && el.FieldType != "image"
                     && el.FieldType != "subreport" && el.FieldType != "kdvsummary")
                Row(el.FieldType == "summary" ? "Detay kolonu" : "Bağlı alan", MakePropTb(el.Binding ?? "", scope.SetBinding));
            // Shown when either the field or the table binding is set. The caption joins table and
            // field with "·", leaving a side empty when it is null.
            if (el.Binding != null || el.BindTable != null)
            {
                var unbind = new Button { Content = "✕ Bağlantıyı kaldır  (" + el.BindTable + "·" + el.Binding + ")", Style = (Style)FindResource("TbBtn") };
                unbind.Click += scope.OnUnbind;
                PropertiesPanel.Children.Add(unbind);
            }
            // The required checkbox is offered only for the input-like types text, number, date,
            // textarea and select.
            if (el.FieldType is "text" or "number" or "date" or "textarea" or "select")
            {
                var req = new CheckBox { Content = "Zorunlu", IsChecked = el.Required, Foreground = gray, Margin = new Thickness(0, 4, 0, 4) };
                req.Checked += scope.OnRequiredChecked;
                req.Unchecked += scope.OnRequiredUnchecked;
                PropertiesPanel.Children.Add(req);
            }
            // Number, summary, formula, text and statictext elements get a format combo whose
            // keys, with "" meaning none, are stored in Format.
            if (el.FieldType is "number" or "summary" or "formula" or "text" or "statictext")
            {
                var fmt = new FormatScope
                {
                    scope = scope, fmtPreview = new TextBlock { Foreground = gray, FontSize = 10 },
                    cmbFmt = Combo(new[] { ("", "Yok"), ("money", "Para (₺)"), ("number2", "Ondalık (2)"), ("number0", "Tam sayı"), ("percent", "Yüzde"), ("date", "Tarih"), ("datetime", "Tarih + Saat") }, scope.IsCurrentFormat)
                };
                fmt.cmbFmt.SelectionChanged += fmt.OnFormatChanged;
                Row("Biçim", fmt.cmbFmt);
                // The preview is filled once here from the current Format; after that
                // OnFormatChanged refreshes it.
                fmt.UpdatePreview();
                PropertiesPanel.Children.Add(fmt.fmtPreview);
            }
            if (el.FieldType == "summary")
            {
                // A null Aggregate is shown as "sum".
                var agg = new AggregateScope { scope = scope, cmbAgg = Combo(new[] { ("sum", "Toplam"), ("avg", "Ortalama"), ("count", "Adet") }, scope.IsCurrentAggregate) };
                agg.cmbAgg.SelectionChanged += agg.OnAggregateChanged;
                Row("Özet işlevi", agg.cmbAgg);
            }
            if (el.FieldType == "moneywords")
            {
                // A null Currency is shown as "TL".
                var cur = new CurrencyScope { scope = scope, cmbCur = Combo(new[] { ("TL", "TL"), ("USD", "USD"), ("EUR", "EUR") }, c => c.Item1 == (el.Currency ?? "TL")) };
                cur.cmbCur.SelectionChanged += cur.OnCurrencyChanged;
                Row("Para birimi", cur.cmbCur);
            }
            if (el.FieldType == "formula")
            {
                // The formula box has a no-op callback; OnExpressionChanged stores the text,
                // re-renders and refreshes the sample result below it.
                var ex = new ExpressionScope { scope = scope, exPrev = new TextBlock { Foreground = gray, FontSize = 10, TextWrapping = TextWrapping.Wrap }, tbEx = MultiLine(el.Expression ?? "", _ => { }) };
                ex.tbEx.TextChanged += ex.OnExpressionChanged;
                Row("İfade (ör. tutar * oran, IF(a>b,'x','y'), ROUND(x,2))", ex.tbEx);
                ex.UpdatePreview();
                PropertiesPanel.Children.Add(ex.exPrev);
            }
            if (el.FieldType == "table")
            {
                // Table columns are stored as raw text; the caption describes the "Title=field"
                // comma list and "*" for automatic columns.
                Row("Kolonlar (Başlık=alan, virgülle; * = otomatik)", MultiLine(el.TableColumns ?? "", scope.SetTableColumns));
                Row("Veri kaynağı (tablo adı veya SELECT)", MultiLine(el.DataSource ?? "", scope.SetDataSource));
                // Sample row count is clamped by SetRowCount; blank group-by text is stored as
                // null.
                AddPropRow2("Örnek satır", MakePropTb(el.RowCount.ToString(), scope.SetRowCount), "Grupla", MakePropTb(el.GroupBy ?? "", scope.SetGroupBy));
            }
            if (el.FieldType == "subreport")
                Row("Alt-rapor şablonu", MakePropTb(el.SubReport ?? "", scope.SetSubReport));
            if (el.FieldType == "image")
            {
                var imgRow = new WrapPanel();
                var pick = new Button { Content = "Resim Seç", Style = (Style)FindResource("TbBtn") };
                pick.Click += scope.OnPickImage;
                imgRow.Children.Add(pick);
                // The remove button appears only when image data exists. Picking or clearing
                // rebuilds the panel, so it appears or disappears after the change.
                if (!string.IsNullOrEmpty(el.ImageData))
                {
                    var clr = new Button { Content = "Kaldır", Style = (Style)FindResource("TbBtn") };
                    clr.Click += scope.OnClearImage;
                    imgRow.Children.Add(clr);
                }
                PropertiesPanel.Children.Add(imgRow);
            }

            Section("◐ KOŞUL");
            // Blank text stores null, which the caption describes as always visible.
            Row("Görünürlük koşulu (boş = her zaman)", MakePropTb(el.VisibleWhen ?? "", scope.SetVisibleWhen));
            // The empty key "" stands for no color condition and is also what a null CondOp
            // matches.
            var cond = new ConditionScope { scope = scope, cmbOp = Combo(new[] { ("", "Yok"), ("<", "<"), (">", ">"), ("<=", "<="), (">=", ">="), ("==", "=="), ("!=", "!=") }, scope.IsCurrentCondOp) };
            cond.cmbOp.SelectionChanged += cond.OnCondOpChanged;
            AddPropRow2("Renk koşulu", cond.cmbOp, "Değer", MakePropTb(el.CondValue ?? "", scope.SetCondValue));
            Row("Koşul rengi", MakePropTb(ColorToHex(el.CondColor), scope.SetCondColor));

            Section("⬍ KATMAN / KİLİT");
            var layerRow = new WrapPanel();
            // The layer buttons call BringToFront and SendToBack directly on the designer.
            layerRow.Children.Add(scope.CreateActionButton("Öne Al", "En öne getir", BringToFront, 66));
            layerRow.Children.Add(scope.CreateActionButton("Arkaya", "En arkaya gönder", SendToBack, 66));
            // The caption reflects the current lock state; ToggleLock rebuilds the panel, so the
            // caption flips after each click.
            layerRow.Children.Add(scope.CreateActionButton(el.Locked ? "🔓 Aç" : "🔒 Kilitle", "Kilitle / kilidi aç", scope.ToggleLock, 86));
            PropertiesPanel.Children.Add(layerRow);

            var del = new Button { Content = "🗑 Sil", Style = (Style)FindResource("TbBtnDanger"), Margin = new Thickness(0, 12, 0, 0) };
            del.Click += scope.OnDelete;
            PropertiesPanel.Children.Add(del);
        }

        private sealed partial class ElementScope
        {
            /// <summary>
            /// Back-reference used for redraws, undo, resource lookup and panel rebuilds. All scope
            /// classes reach the designer through this field.
            /// </summary>
            internal FormDesignerWindow designer;
            /// <summary>
            /// The element being edited, or null when the panel shows page settings.
            /// </summary>
            internal FormElement el;
            /// <summary>
            /// Kept so OnBandChanged can read the selected item when the band selection changes.
            /// </summary>
            internal ComboBox cmbBand;

            /// <summary>
            /// Builds a read-only notice box in place of the header query editor. hasQuery only
            /// switches the title text between the two locked messages.
            /// </summary>
            internal void AddQueryInfo(bool hasQuery)
            {
                var box = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(28, 34, 48)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(46, 56, 74)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = hasQuery ? "🔒 Sistem sorgusu (gizli)" : "🔒 Sorgu tanımlı değil",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 255))
                });
                stack.Children.Add(new TextBlock
                {
                    Text = "Bu raporun SQL sorgusu üretici tarafından yönetilir. Kolonları aşağıdan ekleyip çıkarabilirsiniz.",
                    FontSize = GRID,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164))
                });
                box.Child = stack;
                designer.PropertiesPanel.Children.Add(box);
            }

            /// <summary>
            /// Unparsable text is ignored. A parsed value is passed through designer.Snap before
            /// MoveElement repositions the element; SetY works the same way.
            /// </summary>
            internal void SetX(string v)
            {
                if (double.TryParse(v, out var x))
                {
                    el.X = designer.Snap(x);
                    designer.MoveElement(el);
                }
            }

            internal void SetY(string v)
            {
                if (double.TryParse(v, out var y))
                {
                    el.Y = designer.Snap(y);
                    designer.MoveElement(el);
                }
            }

            /// <summary>
            /// Widths below 40 are raised to 40, so typing "10" gives a 40-wide element; SetHeight
            /// does the same with a floor of 16.
            /// </summary>
            internal void SetWidth(string v)
            {
                if (double.TryParse(v, out var w))
                {
                    el.W = Math.Max(40, w);
                    designer.RenderElement(el);
                }
            }

            internal void SetHeight(string v)
            {
                if (double.TryParse(v, out var h))
                {
                    el.H = Math.Max(16, h);
                    designer.RenderElement(el);
                }
            }

            /// <summary>
            /// The mode string, such as "hcenter", is captured and passed to AlignSelected when the
            /// button is clicked.
            /// </summary>
            internal Button CreateAlignButton(string content, string mode, string tip)
            {
                var btn = new Button
                {
                    Content = content,
                    Width = 30,
                    Height = 26,
                    Margin = new Thickness(0, 0, 4, 4),
                    ToolTip = tip,
                    Style = (Style)designer.FindResource("TbBtn")
                };
                btn.Click += (_, _) => designer.AlignSelected(mode);
                return btn;
            }

            /// <summary>
            /// Used as the Combo selector: a null or empty Band counts as "body".
            /// </summary>
            internal bool IsCurrentBand((string, string) band)
            {
                return band.Item1 == (string.IsNullOrEmpty(el.Band) ? "body" : el.Band);
            }

            /// <summary>
            /// Stores the Tag key without re-rendering or pushing undo; a missing Tag falls back to
            /// "body".
            /// </summary>
            internal void OnBandChanged(object sender, SelectionChangedEventArgs e)
            {
                if (cmbBand.SelectedItem is ComboBoxItem item)
                    el.Band = item.Tag?.ToString() ?? "body";
            }

            /// <summary>
            /// Any text, including empty, is stored as the label and redrawn at once.
            /// </summary>
            internal void SetLabel(string v)
            {
                el.Label = v;
                designer.RenderElement(el);
            }

            /// <summary>
            /// Any parsed double is stored as the font size, without a range check.
            /// </summary>
            internal void SetFontSize(string v)
            {
                if (double.TryParse(v, out var size))
                {
                    el.FontSize = size;
                    designer.RenderElement(el);
                }
            }

            internal void SetTableColumns(string v)
            {
                el.TableColumns = v;
                designer.RenderElement(el);
            }

            /// <summary>
            /// Both handlers push undo before calling set, so the snapshot holds the old value.
            /// Then set, such as SetBold, changes the flag and the element is re-rendered; the
            /// setters themselves do not redraw.
            /// </summary>
            internal ToggleButton CreateStyleToggle(string content, bool val, Action<bool> set, FontStyle fs)
            {
                var toggle = new ToggleButton
                {
                    Content = content,
                    IsChecked = val,
                    Width = 30,
                    Height = 26,
                    Margin = new Thickness(0, 0, 4, 4),
                    FontWeight = FontWeights.Bold,
                    FontStyle = fs,
                    Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    Background = new SolidColorBrush(Color.FromRgb(37, 40, 54)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(42, 45, 62))
                };
                toggle.Checked += (_, _) =>
                {
                    designer.PushUndo();
                    set(true);
                    designer.RenderElement(el);
                };
                toggle.Unchecked += (_, _) =>
                {
                    designer.PushUndo();
                    set(false);
                    designer.RenderElement(el);
                };
                return toggle;
            }

            internal void SetBold(bool v)
            {
                el.Bold = v;
            }

            internal void SetItalic(bool v)
            {
                el.Italic = v;
            }

            internal void SetUnderline(bool v)
            {
                el.Underline = v;
            }

            /// <summary>
            /// Clicking pushes undo, stores the mode key (left, center, right or justify) in
            /// TextAlign and re-renders.
            /// </summary>
            internal Button CreateTextAlignButton(string content, string mode, string tip)
            {
                var btn = new Button
                {
                    Content = content,
                    Width = 30,
                    Height = 26,
                    Margin = new Thickness(0, 0, 4, 4),
                    ToolTip = tip,
                    Style = (Style)designer.FindResource("TbBtn")
                };
                btn.Click += (_, _) =>
                {
                    designer.PushUndo();
                    el.TextAlign = mode;
                    designer.RenderElement(el);
                };
                return btn;
            }

            /// <summary>
            /// Only text that TryParseColor accepts is stored, so a half-typed hex value leaves the
            /// previous color in place.
            /// </summary>
            internal void SetForeColor(string v)
            {
                if (TryParseColor(v, out var color))
                {
                    el.ForeColor = color;
                    designer.RenderElement(el);
                }
            }

            /// <summary>
            /// A null Format matches the "" key, which is the "Yok" item.
            /// </summary>
            internal bool IsCurrentFormat((string, string) format)
            {
                return format.Item1 == (el.Format ?? "");
            }

            /// <summary>
            /// A null Aggregate matches "sum".
            /// </summary>
            internal bool IsCurrentAggregate((string, string) aggregate)
            {
                return aggregate.Item1 == (el.Aggregate ?? "sum");
            }

            /// <summary>
            /// Whitespace-only input clears the binding to null. This setter stores the value
            /// without re-rendering.
            /// </summary>
            internal void SetBinding(string v)
            {
                el.Binding = string.IsNullOrWhiteSpace(v) ? null : v;
            }

            internal void SetDataSource(string v)
            {
                el.DataSource = string.IsNullOrWhiteSpace(v) ? null : v;
            }

            /// <summary>
            /// The count is clamped to 1..200: "0" becomes 1, "500" becomes 200, and unparsable
            /// text is ignored.
            /// </summary>
            internal void SetRowCount(string v)
            {
                if (int.TryParse(v, out var rows))
                {
                    el.RowCount = Math.Max(1, Math.Min(200, rows));
                    designer.RenderElement(el);
                }
            }

            internal void SetGroupBy(string v)
            {
                el.GroupBy = string.IsNullOrWhiteSpace(v) ? null : v;
                designer.RenderElement(el);
            }

            internal void SetSubReport(string v)
            {
                el.SubReport = string.IsNullOrWhiteSpace(v) ? null : v;
                designer.RenderElement(el);
            }

            /// <summary>
            /// A chosen file is stored as base64 in ImageData and the element redrawn. The panel is
            /// rebuilt so the remove button appears; read errors are shown in a message box.
            /// </summary>
            internal void OnPickImage(object sender, RoutedEventArgs e)
            {
                var dlg = new OpenFileDialog
                {
                    Filter = "Resim Dosyaları|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
                };
                if (dlg.ShowDialog() == true)
                {
                    try
                    {
                        designer.PushUndo();
                        el.ImageData = Convert.ToBase64String(File.ReadAllBytes(dlg.FileName));
                        designer.RenderElement(el);
                        designer.BuildPropertiesPanel(el);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Resim yüklenemedi: " + ex.Message);
                    }
                }
            }

            /// <summary>
            /// Pushes undo before clearing, then redraws and rebuilds so the remove button
            /// disappears.
            /// </summary>
            internal void OnClearImage(object sender, RoutedEventArgs e)
            {
                designer.PushUndo();
                el.ImageData = null;
                designer.RenderElement(el);
                designer.BuildPropertiesPanel(el);
            }

            /// <summary>
            /// A null or empty BarcodeType counts as "code128".
            /// </summary>
            internal bool IsCurrentBarcodeType((string, string) barcode)
            {
                return barcode.Item1 == (string.IsNullOrEmpty(el.BarcodeType) ? "code128" : el.BarcodeType);
            }

            /// <summary>
            /// Stores into the same Binding field as SetBinding, but also re-renders so the barcode
            /// drawing follows the new value.
            /// </summary>
            internal void SetBarcodeBinding(string v)
            {
                el.Binding = string.IsNullOrWhiteSpace(v) ? null : v;
                designer.RenderElement(el);
            }

            /// <summary>
            /// Whitespace-only input stores null, which means no visibility condition.
            /// </summary>
            internal void SetVisibleWhen(string v)
            {
                el.VisibleWhen = string.IsNullOrWhiteSpace(v) ? null : v;
            }

            internal bool IsCurrentCondOp((string, string) op)
            {
                return op.Item1 == (el.CondOp ?? "");
            }

            /// <summary>
            /// Any text, including empty, is stored; it is not parsed here.
            /// </summary>
            internal void SetCondValue(string v)
            {
                el.CondValue = v;
                designer.RenderElement(el);
            }

            /// <summary>
            /// Only text that TryParseColor accepts is stored; other input leaves CondColor
            /// unchanged.
            /// </summary>
            internal void SetCondColor(string v)
            {
                if (TryParseColor(v, out var color))
                {
                    el.CondColor = color;
                    designer.RenderElement(el);
                }
            }

            internal void OnRequiredChecked(object sender, RoutedEventArgs e)
            {
                el.Required = true;
                designer.RenderElement(el);
            }

            internal void OnRequiredUnchecked(object sender, RoutedEventArgs e)
            {
                el.Required = false;
                designer.RenderElement(el);
            }

            /// <summary>
            /// Clears both the field and table binding, then rebuilds the panel so the unbind
            /// button disappears, then redraws the element.
            /// </summary>
            internal void OnUnbind(object sender, RoutedEventArgs e)
            {
                el.Binding = null;
                el.BindTable = null;
                designer.BuildPropertiesPanel(el);
                designer.RenderElement(el);
            }

            /// <summary>
            /// General button factory with a fixed height and the given width; the action runs on
            /// click. It works with a null element, so page controls use it too.
            /// </summary>
            internal Button CreateActionButton(string content, string tip, Action action, double width)
            {
                var btn = new Button
                {
                    Content = content,
                    ToolTip = tip,
                    Style = (Style)designer.FindResource("TbBtn"),
                    Margin = new Thickness(0, 0, 4, 4),
                    Width = width,
                    Height = 26,
                    Padding = new Thickness(0)
                };
                btn.Click += (_, _) => action();
                return btn;
            }

            /// <summary>
            /// Pushes undo, flips Locked, refreshes the selection visuals and rebuilds the panel so
            /// the lock caption matches the new state.
            /// </summary>
            internal void ToggleLock()
            {
                designer.PushUndo();
                el.Locked = !el.Locked;
                designer.UpdateSelectionVisuals();
                designer.BuildPropertiesPanel(el);
            }

            /// <summary>
            /// Removal is left entirely to DeleteElement.
            /// </summary>
            internal void OnDelete(object sender, RoutedEventArgs e)
            {
                designer.DeleteElement(el);
            }
        }

        /// <summary>
        /// Holds the page-mode controls so the handlers can read their current values; page changes
        /// go to designer fields through scope.designer.
        /// </summary>
        private sealed class PageScope
        {
            public WrapPanel wpPreset;
            public Slider sliO;
            public TextBox tbWm;
            public Slider sliWm;
            public TextBox tbCp;
            public ElementScope scope;

            /// <summary>
            /// The preset's width and height are captured per button. A click sets both page
            /// fields, resizes the page, then rebuilds the panel so the size boxes show the new
            /// numbers.
            /// </summary>
            internal void AddPresetButton(string name, double w, double h)
            {
                var btn = new Button
                {
                    Content = name,
                    Style = (Style)scope.designer.FindResource("TbBtn"),
                    Margin = new Thickness(0, 0, 4, 4),
                    Padding = new Thickness(8, 4, 8, 4)
                };
                btn.Click += (_, _) =>
                {
                    scope.designer._pageWidth = w;
                    scope.designer._pageHeight = h;
                    scope.designer.UpdatePageSize();
                    scope.designer.BuildPropertiesPanel(null);
                };
                wpPreset.Children.Add(btn);
            }

            /// <summary>
            /// The slider value is copied to _bgOpacity and the background is reapplied at once.
            /// </summary>
            internal void OnBackgroundOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                scope.designer._bgOpacity = sliO.Value;
                scope.designer.ApplyBackground();
            }

            /// <summary>
            /// Blank text becomes null; the watermark field is only stored here, not redrawn.
            /// </summary>
            internal void OnWatermarkChanged(object sender, TextChangedEventArgs e)
            {
                scope.designer._watermark = string.IsNullOrWhiteSpace(tbWm.Text) ? null : tbWm.Text;
            }

            /// <summary>
            /// Stores the slider value only; no redraw is triggered here.
            /// </summary>
            internal void OnWatermarkOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                scope.designer._watermarkOpacity = sliWm.Value;
            }

            internal void OnCopyLabelsChanged(object sender, TextChangedEventArgs e)
            {
                scope.designer._copyLabels = string.IsNullOrWhiteSpace(tbCp.Text) ? null : tbCp.Text;
            }
        }

        /// <summary>
        /// Pairs the format combo with a preview line for the element held by scope.
        /// </summary>
        private sealed class FormatScope
        {
            public TextBlock fmtPreview;
            public ComboBox cmbFmt;
            public ElementScope scope;

            /// <summary>
            /// FormatSample produces an example for the current format key; an empty result clears
            /// the preview instead of showing a bare prefix.
            /// </summary>
            internal void UpdatePreview()
            {
                var sample = FormOutputRenderer.FormatSample(scope.el.Format ?? "");
                fmtPreview.Text = string.IsNullOrEmpty(sample) ? "" : "Örnek: " + sample;
            }

            /// <summary>
            /// Order: push undo, store the key (missing Tag gives ""), refresh the preview, then
            /// redraw.
            /// </summary>
            internal void OnFormatChanged(object sender, SelectionChangedEventArgs e)
            {
                if (cmbFmt.SelectedItem is ComboBoxItem item)
                {
                    scope.designer.PushUndo();
                    scope.el.Format = item.Tag?.ToString() ?? "";
                    UpdatePreview();
                    scope.designer.RenderElement(scope.el);
                }
            }
        }

        /// <summary>
        /// Writes the selected currency key to the element, falling back to "TL" when the item has
        /// no Tag.
        /// </summary>
        private sealed class CurrencyScope
        {
            public ComboBox cmbCur;
            public ElementScope scope;

            internal void OnCurrencyChanged(object sender, SelectionChangedEventArgs e)
            {
                if (cmbCur.SelectedItem is ComboBoxItem item)
                {
                    scope.designer.PushUndo();
                    scope.el.Currency = item.Tag?.ToString() ?? "TL";
                    scope.designer.RenderElement(scope.el);
                }
            }
        }

        /// <summary>
        /// Writes the selected aggregate key, falling back to "sum", after pushing undo.
        /// </summary>
        private sealed class AggregateScope
        {
            public ComboBox cmbAgg;
            public ElementScope scope;

            internal void OnAggregateChanged(object sender, SelectionChangedEventArgs e)
            {
                if (cmbAgg.SelectedItem is ComboBoxItem item)
                {
                    scope.designer.PushUndo();
                    scope.el.Aggregate = item.Tag?.ToString() ?? "sum";
                    scope.designer.RenderElement(scope.el);
                }
            }
        }

        /// <summary>
        /// Keeps the expression box and its sample-result line together for the formula element.
        /// </summary>
        private sealed class ExpressionScope
        {
            public TextBlock exPrev;
            public TextBox tbEx;
            public ElementScope scope;

            /// <summary>
            /// Evaluates the stored expression against the renderer's sample variables and shows
            /// the result converted with FormExpr.ToStr.
            /// </summary>
            internal void UpdatePreview()
            {
                var result = FormExpr.Evaluate(scope.el.Expression, FormOutputRenderer.SampleVars);
                exPrev.Text = "Örnek sonuç: " + FormExpr.ToStr(result);
            }

            /// <summary>
            /// Runs on every keystroke: stores the raw text, redraws, then recomputes the preview
            /// from the stored value.
            /// </summary>
            internal void OnExpressionChanged(object sender, TextChangedEventArgs e)
            {
                scope.el.Expression = tbEx.Text;
                scope.designer.RenderElement(scope.el);
                UpdatePreview();
            }
        }

        /// <summary>
        /// Writes the chosen barcode type key, falling back to "code128", after pushing undo.
        /// </summary>
        private sealed class BarcodeScope
        {
            public ComboBox cmbBt;
            public ElementScope scope;

            internal void OnBarcodeTypeChanged(object sender, SelectionChangedEventArgs e)
            {
                if (cmbBt.SelectedItem is ComboBoxItem item)
                {
                    scope.designer.PushUndo();
                    scope.el.BarcodeType = item.Tag?.ToString() ?? "code128";
                    scope.designer.RenderElement(scope.el);
                }
            }
        }

        /// <summary>
        /// Writes the chosen comparison operator, with "" for none, after pushing undo.
        /// </summary>
        private sealed class ConditionScope
        {
            public ComboBox cmbOp;
            public ElementScope scope;

            internal void OnCondOpChanged(object sender, SelectionChangedEventArgs e)
            {
                if (cmbOp.SelectedItem is ComboBoxItem item)
                {
                    scope.designer.PushUndo();
                    scope.el.CondOp = item.Tag?.ToString() ?? "";
                    scope.designer.RenderElement(scope.el);
                }
            }
        }

        /// <summary>
        /// Reaches the designer through page.scope, because it is created only in page mode.
        /// </summary>
        private sealed class HeaderQueryScope
        {
            public TextBox tbHq;
            public PageScope page;

            internal void OnHeaderQueryChanged(object sender, TextChangedEventArgs e)
            {
                page.scope.designer._headerQuery = string.IsNullOrWhiteSpace(tbHq.Text) ? null : tbHq.Text;
            }
        }

        /// <summary>
        /// Removes the FormParam by reference from _parameters, then rebuilds the page panel so its
        /// rows disappear.
        /// </summary>
        private sealed class ParameterScope
        {
            public FormParam prm;
            public PageScope page;

            internal void OnRemove(object sender, RoutedEventArgs e)
            {
                page.scope.designer._parameters.Remove(prm);
                page.scope.designer.BuildPropertiesPanel(null);
            }
        }

        /// <summary>
        /// Writes name, type and default straight into the shared FormParam on each change, without
        /// undo entries or a panel rebuild.
        /// </summary>
        private sealed class ParameterEditScope
        {
            public TextBox tbN;
            public ComboBox cmbT;
            public TextBox tbD;
            public ParameterScope parameterScope;

            internal void OnNameChanged(object sender, TextChangedEventArgs e)
            {
                parameterScope.prm.Name = tbN.Text;
            }

            /// <summary>
            /// A missing Tag falls back to "text".
            /// </summary>
            internal void OnTypeChanged(object sender, SelectionChangedEventArgs e)
            {
                if (cmbT.SelectedItem is ComboBoxItem item)
                    parameterScope.prm.Type = item.Tag?.ToString() ?? "text";
            }

            internal void OnDefaultChanged(object sender, TextChangedEventArgs e)
            {
                parameterScope.prm.Default = tbD.Text;
            }
        }

        /// <summary>
        /// Adapts a TextBox's TextChanged event to a string callback, passing the box's whole
        /// current text on each change.
        /// </summary>
        private sealed class TextChangeScope
        {
            public Action<string> onChange;
            public TextBox tb;

            internal void OnTextChanged(object sender, TextChangedEventArgs e)
            {
                onChange(tb.Text);
            }
        }

        /// <summary>
        /// The default item has no Tag, so selecting it sets FontFamily to null. Any other choice
        /// stores the font name after pushing undo, then redraws.
        /// </summary>
        private sealed class FontScope
        {
            public ComboBox cmbFont;
            public ElementScope scope;

            internal void OnFontChanged(object sender, SelectionChangedEventArgs e)
            {
                if (cmbFont.SelectedItem is ComboBoxItem item)
                {
                    scope.designer.PushUndo();
                    scope.el.FontFamily = item.Tag?.ToString();
                    scope.designer.RenderElement(scope.el);
                }
            }
        }
    }
}
