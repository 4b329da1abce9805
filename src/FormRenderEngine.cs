/*
 * Turns a form schema, a variable dictionary and a list of detail rows into a WPF FixedDocument,
 * and can also draw its pages as base64 PNG strings. Build sorts elements into page-header,
 * page-footer and body bands and works out the body area between them. It then calls BuildCopy
 * once per copy label, so each copy gets its own run of pages. BuildCopy builds the table rows
 * first, splits them into per-page lists by height, then lays out each page in stacking order.
 * RenderEl handles each element for every band, and values are read from the dictionaries through
 * Get.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace alvatix
{
    /// <summary>
    /// Every member is static and holds no state. Callers must run it on a thread that can create
    /// WPF elements, which WPF requires to be STA.
    /// </summary>
    internal static class FormRenderEngine
    {
        // Tüm bantlar aynı ızgaraya kilitli: 22pt başlık / 20pt veri satırı —
        // önizleme ve basılı çıktı satır satır eşleşir
        private const double HeaderRowH = 22;
        /// <summary>
        /// BuildDetailRows stores these same values as each row's Height, and BuildCopy decides
        /// page breaks by adding them up. The drawn rows and the page breaks only stay in step
        /// while both sides use these constants.
        /// </summary>
        private const double DataRowH = 20;

        /// <summary>
        /// Tries an exact key lookup first, then scans all keys case-insensitively and returns the
        /// first match in enumeration order. A null dictionary, an empty key or no match gives
        /// null, so a missing key cannot be told apart from a stored null.
        /// </summary>
        private static object Get(IReadOnlyDictionary<string, object> d, string key)
        {
            if (d == null || string.IsNullOrEmpty(key)) return null;
            if (d.TryGetValue(key, out var v)) return v;
            foreach (var kv in d)
                if (string.Equals(kv.Key, key, System.StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>
        /// Only these boxed types count as numeric. A string of digits, or a uint, ulong or sbyte,
        /// returns false, so such values are shown but never added into table sums.
        /// </summary>
        private static bool IsNum(object v) => v is double || v is float || v is decimal
            || v is int || v is long || v is short || v is byte;

        /// <summary>
        /// Null and DBNull give 0. Boxed numerics are converted directly, and any other value is
        /// passed on to FormExpr.ToNum.
        /// </summary>
        private static double Num(object v)
        {
            if (v == null || v == System.DBNull.Value) return 0;
            return IsNum(v) ? System.Convert.ToDouble(v) : FormExpr.ToNum(v);
        }

        /// <summary>Tablo kolonu tanımı: "Başlık=kolon" veya yalnızca "kolon".</summary>
        private static (string Title, string Field) ParseCol(string c)
        {
            // Splits at the first '=' only, and only when it is not the first character.
            // "Tutar=tutar" gives ("Tutar", "tutar"), "a=b=c" gives ("a", "b=c"), and "=x" stays
            // ("=x", "=x").
            int i = c.IndexOf('=');
            return i > 0 ? (c.Substring(0, i).Trim(), c.Substring(i + 1).Trim()) : (c.Trim(), c.Trim());
        }

        /// <summary>TableColumns boş veya * ise detayın ilk satırındaki kolonlar otomatik üretilir (ham).</summary>
        private static (string Title, string Field)[] Cols(FormElement el,
            List<Dictionary<string, object>> details = null)
        {
            // When TableColumns is blank or "*", and details exist, the keys of the first detail
            // row become both titles and fields. Keys that appear only in later rows are never
            // shown, and rows missing a key get an empty cell.
            string tcAuto = (el.TableColumns ?? "").Trim();
            if ((tcAuto.Length == 0 || tcAuto == "*") && details != null && details.Count > 0)
                return details[0].Keys.Select(k => (k, k)).ToArray();
            // With no columns given and no details, two placeholder columns are used. A lone "*"
            // with no details falls through and becomes a single column named "*".
            string tc = string.IsNullOrEmpty(tcAuto) ? "Kolon1,Kolon2" : tcAuto;
            return tc.Split(',').Select(ParseCol).ToArray();
        }

        /// <summary>
        /// Returns a new brush on every call, so table builders call it once and share the brush
        /// across all their cells.
        /// </summary>
        private static SolidColorBrush Gray() => new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));

        /// <summary>
        /// Builds the whole document: the page geometry is worked out once here and reused for
        /// every copy.
        /// </summary>
        public static FixedDocument Build(FormSchema schema,
            IReadOnlyDictionary<string, object> vars, List<Dictionary<string, object>> details)
        {
            // A zero or negative page size in the schema falls back to these fixed defaults.
            double pw = schema.PageWidth > 0 ? schema.PageWidth : 794;
            double ph = schema.PageHeight > 0 ? schema.PageHeight : 1123;
            var all = schema.Elements ?? new List<FormElement>();
            // A null detail list is replaced with an empty one, so later code can enumerate it
            // without null checks.
            if (details == null) details = new List<Dictionary<string, object>>();

            // Bands are matched by exact string. Any other band value, including null, puts the
            // element in the body.
            var headerEls = all.Where(e => e.Band == "pageHeader").ToList();
            var footerEls = all.Where(e => e.Band == "pageFooter").ToList();
            var bodyEls = all.Where(e => e.Band != "pageHeader" && e.Band != "pageFooter").ToList();

            // This is the lowest bottom edge of any header element, measured from the top of the
            // page. It is therefore an absolute y position where the body may begin, not the
            // header's own height.
            double headerH = headerEls.Count > 0
                ? headerEls.Max(e => e.Y + e.H) : 0;
            double footerMinY = footerEls.Count > 0 ? footerEls.Min(e => e.Y) : 0;
            // The footer is measured from its topmost element. For example, elements spanning
            // 1050–1080 and 1060–1100 give footerMinY 1050 and footerH 50.
            double footerH = footerEls.Count > 0 ? footerEls.Max(e => e.Y + e.H) - footerMinY : 0;
            double margin = schema.PageMargin > 0 ? schema.PageMargin : 0;
            // gövde üst sınırı: varsa üstbant altı, yoksa sayfa üst marjı
            double bodyTop = headerH + (headerH <= 0 ? margin : 0);
            // With ph 1123, footerH 50 and margin 20, bodyBottom is 1051. Footer elements are then
            // drawn from 1053, because BuildCopy adds back the 2pt gap.
            double bodyBottom = ph - footerH - margin - 2;

            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = new Size(pw, ph);

            // A blank CopyLabels yields one copy with an empty label. "A, B" yields two trimmed
            // labels, and empty entries from doubled commas are kept as copies too.
            var copies = string.IsNullOrWhiteSpace(schema.CopyLabels)
                ? new[] { "" }
                : schema.CopyLabels.Split(',').Select(s => s.Trim()).ToArray();
            // Each copy appends a complete page sequence to the same document. Page numbers and
            // totals restart per copy because BuildCopy counts its pages locally.
            foreach (var copy in copies)
                BuildCopy(doc, schema, vars, details, copy, headerEls, footerEls, bodyEls,
                          headerH, footerMinY, footerH, bodyTop, bodyBottom, pw, ph);
            return doc;
        }

        /// <summary>WPF FixedDocument sayfalarını PNG olarak render et — önizleme ile birebir aynı yol.</summary>
        public static List<string> RenderPagesToPng(FixedDocument doc, double scale = 1.5)
        {
            var list = new List<string>();
            foreach (PageContent pc in doc.Pages)
            {
                // Loads the page root synchronously; a page that cannot be obtained is skipped, so
                // the list can be shorter than the page count.
                var fp = pc.GetPageRoot(false);
                if (fp == null) continue;
                // A missing or non-positive page size falls back to the same defaults Build uses.
                double w = double.IsNaN(fp.Width) || fp.Width <= 0 ? 794 : fp.Width;
                double h = double.IsNaN(fp.Height) || fp.Height <= 0 ? 1123 : fp.Height;
                // Pixel size is rounded up from size × scale: 794 × 1.5 gives 1191. Setting the
                // DPI to 96 × scale makes the page, in device-independent units, exactly fill the
                // bitmap.
                var rtb = new RenderTargetBitmap((int)System.Math.Ceiling(w * scale),
                                                 (int)System.Math.Ceiling(h * scale),
                                                 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                // RenderTargetBitmap draws whatever layout has already produced, which is why
                // BuildCopy measures and arranges each page before adding it.
                rtb.Render(fp);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using var ms = new MemoryStream();
                enc.Save(ms);
                // Each page becomes one base64 PNG string, in the same order as the document's
                // pages.
                list.Add(System.Convert.ToBase64String(ms.ToArray()));
            }
            return list;
        }

        /// <summary>
        /// Appends the pages for one copy. detailRows holds one row list per page, and the page
        /// count is taken from it.
        /// </summary>
        private static void BuildCopy(FixedDocument doc, FormSchema schema, IReadOnlyDictionary<string, object> vars,
            List<Dictionary<string, object>> details, string copyLabel,
            List<FormElement> headerEls, List<FormElement> footerEls, List<FormElement> bodyEls,
            double headerH, double footerMinY, double footerH,
            double bodyTop, double bodyBottom, double pageW, double pageH)
        {
            // Only the first element whose type is table flows across pages. Any further table
            // elements stay ordinary body elements and are drawn in one piece through RenderEl.
            FormElement detail = bodyEls.FirstOrDefault(e => e.FieldType == "table");
            List<FormElement> tableEls, below;
            var detailRows = new List<List<(FrameworkElement El, double Height)>>();
            if (detail != null)
            {
                double detailBottomAuthored = detail.Y + detail.H;
                // Detay bandı gövdeden ayrı akar: pageHeader altı..pageFooter üstü.
                // detail.Y altındaki elemanlar (toplam bloğu) sayfa içeriğine itilir;
                // detailBottomAuthored üstündekiler ilk sayfada kalır.
                tableEls = bodyEls.Where(e => e != detail && e.Y < detailBottomAuthored).ToList();
                // These elements are moved down on the last page by how far the real table end
                // differs from the designed end.
                below = bodyEls.Where(e => e != detail && e.Y >= detailBottomAuthored).ToList();
                // Row elements are built again for each copy, because a WPF element can sit on
                // only one page.
                var dataRows = BuildDetailRows(detail, details);
                // cap1 is the space under the table header on the first page, and cap2 is the full
                // body on later pages. With bodyBottom 1051, detail.Y 300 and bodyTop 80: cap1 is
                // 729 (36 data rows), and cap2 is 949 (47 rows).
                double cap1 = bodyBottom - (detail.Y + HeaderRowH);
                double cap2 = bodyBottom - bodyTop - HeaderRowH;
                double capacity = cap1;
                double used = 0;
                List<(FrameworkElement, double)> pageRows = new List<(FrameworkElement, double)>();
                foreach (var item in dataRows)
                {
                    // A page is only closed when it already holds a row, so a single row taller
                    // than the capacity still lands on a page instead of causing an endless break.
                    if (used + item.Height > capacity && pageRows.Count > 0)
                    {
                        detailRows.Add(pageRows);
                        pageRows = new List<(FrameworkElement, double)>();
                        used = 0;
                        // After the first break, every later page uses the continuation capacity.
                        capacity = cap2;
                    }
                    pageRows.Add(item);
                    used += item.Height;
                }
                // The block authored below the table needs room on the last page; when it does not
                // fit under the rows, it moves to a page of its own.
                double belowH = below.Count > 0 ? below.Max(e => e.Y + e.H) - detailBottomAuthored : 0;
                // If the block does not fit, the filled rows close their page and an empty list is
                // added. The last page then carries only the table header and the block below it.
                if (used + belowH > capacity && pageRows.Count > 0)
                {
                    detailRows.Add(pageRows);
                    pageRows = new List<(FrameworkElement, double)>();
                }
                // dataRows always contains at least a total row, so this final list is only empty
                // in the moved-block case above.
                detailRows.Add(pageRows);
            }
            else
            {
                // Without a table, every body element is drawn on the single first page.
                tableEls = bodyEls;
                below = new List<FormElement>();
                detailRows.Add(new List<(FrameworkElement, double)>());
            }
            // Guards the page loop: with no rows at all there is still one page.
            int pageCount = System.Math.Max(1, detailRows.Count);

            for (int pageNo = 0; pageNo < pageCount; pageNo++)
            {
                var page = new FixedPage { Width = pageW, Height = pageH };
                // The order children are added sets the stacking order. The background goes
                // lowest, then the watermark, then all content above them.
                AddBackground(page, schema, pageW, pageH);
                AddWatermark(page, schema, pageW, pageH, copyLabel);

                // sayfa üstbandı — her sayfada yenilenir
                foreach (var el in headerEls)
                {
                    // Hidden elements are skipped using the same visibility test as every other
                    // band, evaluated against vars only.
                    if (!FormExpr.EvaluateBool(el.VisibleWhen, vars, true)) continue;
                    // The header is rendered fresh on each page so the page tokens can resolve to
                    // that page's numbers.
                    var v = RenderBandEl(el, vars, details, pageNo + 1, pageCount, copyLabel);
                    FixedPage.SetLeft(v, el.X);
                    FixedPage.SetTop(v, el.Y);
                    page.Children.Add(v);
                }
                // sayfa altbandı — sayfanın altına bağlı
                foreach (var el in footerEls)
                {
                    if (!FormExpr.EvaluateBool(el.VisibleWhen, vars, true)) continue;
                    var v = RenderBandEl(el, vars, details, pageNo + 1, pageCount, copyLabel);
                    FixedPage.SetLeft(v, el.X);
                    // Shifts the footer so its topmost element sits 2pt below the body bottom,
                    // keeping the elements' positions relative to one another.
                    FixedPage.SetTop(v, bodyBottom + 2 + (el.Y - footerMinY));
                    page.Children.Add(v);
                }

                // Elements above the designed table bottom appear only on the first page and are
                // not repeated on continuation pages.
                if (pageNo == 0)
                {
                    foreach (var el in tableEls)
                    {
                        if (!FormExpr.EvaluateBool(el.VisibleWhen, vars, true)) continue;
                        var v = RenderEl(el, vars, details);
                        FixedPage.SetLeft(v, el.X);
                        FixedPage.SetTop(v, el.Y);
                        page.Children.Add(v);
                    }
                }

                if (detail != null)
                {
                    // The first page keeps the designed table position; continuation pages start
                    // the table right under the header band.
                    double detailTop = pageNo == 0 ? detail.Y : bodyTop;
                    // A new header row is built for each page, because one WPF element cannot
                    // belong to more than one page.
                    var headRow = BuildDetailHeaderRow(detail, details);
                    FixedPage.SetLeft(headRow, detail.X);
                    FixedPage.SetTop(headRow, detailTop);
                    page.Children.Add(headRow);

                    double y = detailTop + HeaderRowH;
                    // The index is valid because, when a table exists, pageCount equals
                    // detailRows.Count.
                    foreach (var rowItem in detailRows[pageNo])
                    {
                        var row = rowItem.El;
                        double rowH = rowItem.Height;
                        FixedPage.SetLeft(row, detail.X);
                        FixedPage.SetTop(row, y);
                        page.Children.Add(row);
                        y += rowH;
                    }

                    // son sayfada tablonun altındaki yazılar tablonun gerçek sonuna bağlanır
                    if (pageNo == pageCount - 1)
                    {
                        double actualEnd = y;
                        double authoredEnd = detail.Y + detail.H;
                        // Example: a table designed at Y 300 with H 200 ends at 500. With 10 rows
                        // plus a total it really ends at 300 + 22 + 11 × 20 = 542, so delta is 42.
                        // With fewer rows, delta goes negative and pulls the block upward.
                        double delta = actualEnd - authoredEnd;
                        foreach (var el in below)
                        {
                            if (!FormExpr.EvaluateBool(el.VisibleWhen, vars, true)) continue;
                            var v = RenderEl(el, vars, details);
                            FixedPage.SetLeft(v, el.X);
                            FixedPage.SetTop(v, el.Y + delta);
                            page.Children.Add(v);
                        }
                    }
                }

                // Running layout here means the page is ready for RenderPagesToPng or any consumer
                // that does not lay pages out itself.
                page.Measure(new Size(pageW, pageH));
                page.Arrange(new Rect(0, 0, pageW, pageH));
                page.UpdateLayout();
                var pc = new PageContent();
                ((IAddChild)pc).AddChild(page);
                doc.Pages.Add(pc);
            }
        }

        private static void AddWatermark(FixedPage page, FormSchema schema, double w, double h, string copyLabel)
        {
            // Uses the schema watermark with {NUSHA} replaced by the copy label. With no schema
            // watermark, the copy label itself is used, and if both are blank nothing is drawn.
            string text = !string.IsNullOrWhiteSpace(schema.Watermark)
                ? schema.Watermark.Replace("{NUSHA}", copyLabel)
                : copyLabel;
            if (string.IsNullOrWhiteSpace(text)) return;
            // A zero or negative opacity falls back to a faint 0.12.
            double op = schema.WatermarkOpacity > 0 ? schema.WatermarkOpacity : 0.12;
            // The font grows with page width but never drops below 48; a 794-wide page gives
            // 99.25.
            var tb = new TextBlock
            {
                Text = text,
                FontSize = System.Math.Max(48, w / 8),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Gray,
                Opacity = op,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(-35)
            };
            // A page-sized Grid centres the text, and the text rotates around its own centre.
            var holder = new Grid { Width = w, Height = h };
            holder.Children.Add(tb);
            FixedPage.SetLeft(holder, 0); FixedPage.SetTop(holder, 0);
            page.Children.Add(holder);
        }

        private static void AddBackground(FixedPage page, FormSchema schema, double w, double h)
        {
            // The image is stored inline as base64 text in the schema.
            if (string.IsNullOrEmpty(schema.BackgroundImage)) return;
            try
            {
                byte[] data = System.Convert.FromBase64String(schema.BackgroundImage);
                using var ms = new MemoryStream(data);
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad makes the bitmap read the whole stream during EndInit, before the
                // MemoryStream is disposed at the end of this block.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                // Uniform stretch keeps the image's proportions, so it may leave empty bands at
                // the edges of the page.
                var img = new Image
                {
                    Source = bi,
                    Width = w, Height = h,
                    Stretch = Stretch.Uniform,
                    Opacity = schema.BackgroundOpacity > 0 ? schema.BackgroundOpacity : 1.0
                };
                FixedPage.SetLeft(img, 0); FixedPage.SetTop(img, 0);
                page.Children.Add(img);
            }
            catch { }
        }

        // ------------------------- tablo primitifleri -------------------------

        private static Grid RowGrid(double w, int n, double h)
        {
            // Creates n equal-width star columns at a fixed height, so cell content cannot change
            // the row height that pagination counted on.
            var g = new Grid { Width = w, Height = h };
            for (int i = 0; i < n; i++)
                g.ColumnDefinitions.Add(new ColumnDefinition());
            return g;
        }

        private static void Cell(Grid g, int c, string text, bool bold, bool right,
            Color? bg, SolidColorBrush gray)
        {
            // A null bg gives a transparent cell. Ellipsis trimming keeps long text on one line
            // inside the fixed row.
            var cell = new Border
            {
                Background = bg.HasValue ? new SolidColorBrush(bg.Value) : Brushes.Transparent,
                BorderBrush = gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4, 2, 4, 2),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                    TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            Grid.SetColumn(cell, c);
            g.Children.Add(cell);
        }

        private static Grid BuildDetailHeaderRow(FormElement el,
            List<Dictionary<string, object>> details = null)
        {
            // Uses the same Cols call as BuildDetailRows, so the titles line up with the data
            // columns. The last column is right-aligned, as it is in the data rows.
            var cols = Cols(el, details);
            int n = System.Math.Max(1, cols.Length);
            var gray = Gray();
            var head = RowGrid(el.W, n, HeaderRowH);
            for (int i = 0; i < n; i++)
                Cell(head, i, cols[i].Title, true, i == n - 1,
                     Color.FromRgb(0xF0, 0xF0, 0xF0), gray);
            return head;
        }

        /// <summary>
        /// Returns a flat list of rows with their heights, ready for pagination, without the column
        /// header row. Group headers, subtotals and the final total are all part of this list.
        /// </summary>
        private static List<(FrameworkElement El, double Height)> BuildDetailRows(FormElement el,
            List<Dictionary<string, object>> details)
        {
            var cols = Cols(el, details);
            int n = System.Math.Max(1, cols.Length);
            var gray = Gray();
            var list = new List<(FrameworkElement, double)>();
            var detailRows = details ?? new List<Dictionary<string, object>>();

            // Adds into acc only those values IsNum accepts, one slot per column.
            Grid MakeRow(Dictionary<string, object> row, double[] acc)
            {
                var r = RowGrid(el.W, n, DataRowH);
                for (int i = 0; i < n; i++)
                {
                    Cell(r, i, CellText(row, cols[i].Field), false, i == n - 1, null, gray);
                    object v = Get(row, cols[i].Field);
                    if (IsNum(v)) acc[i] += Num(v);
                }
                return r;
            }
            // Column 0 holds the label, so the first column's sum is never shown. Zero sums are
            // left blank rather than printing 0.
            FrameworkElement SumRow(double[] sums, string label)
            {
                var r = RowGrid(el.W, n, DataRowH);
                Cell(r, 0, label, true, false, Color.FromRgb(0xFA, 0xFA, 0xFA), gray);
                for (int i = 1; i < n; i++)
                    Cell(r, i,
                         sums[i] != 0 ? FormOutputRenderer.FormatValue(sums[i], "number2") : "",
                         true, i == n - 1, Color.FromRgb(0xFA, 0xFA, 0xFA), gray);
                return r;
            }
            // Group headers use the header height, and that is the height recorded next to them in
            // the list.
            FrameworkElement GroupHeader(string text)
            {
                var b = new Border
                {
                    Width = el.W, Height = HeaderRowH,
                    Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xEE, 0xF6)),
                    BorderBrush = gray, BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(4, 2, 4, 2),
                    Child = new TextBlock
                    {
                        Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold
                    }
                };
                return b;
            }

            // Rows are grouped by the string form of the GroupBy value, with missing or null
            // values collected under "". LINQ GroupBy keeps groups in the order their keys first
            // appear, and rows are not sorted.
            if (!string.IsNullOrWhiteSpace(el.GroupBy))
            {
                var grand = new double[n];
                foreach (var grp in detailRows.GroupBy(r =>
                    Get(r, el.GroupBy)?.ToString() ?? ""))
                {
                    // Example: rows in group A (2 rows) and B (1 row) produce a header, 2 rows and
                    // a subtotal, then a header, 1 row and a subtotal, then the grand total: 8
                    // entries.
                    list.Add((GroupHeader("▸ " + el.GroupBy + " = " + grp.Key), HeaderRowH));
                    var sub = new double[n];
                    foreach (var row in grp) list.Add((MakeRow(row, sub), DataRowH));
                    list.Add((SumRow(sub, "Ara Toplam"), DataRowH));
                    // The grand total is built from the group subtotals, so it also counts only
                    // IsNum values.
                    for (int i = 0; i < n; i++) grand[i] += sub[i];
                }
                list.Add((SumRow(grand, "GENEL TOPLAM"), DataRowH));
            }
            else
            {
                var sums = new double[n];
                // With no details, only the total row remains, and all of its cells are blank.
                foreach (var row in detailRows) list.Add((MakeRow(row, sums), DataRowH));
                list.Add((SumRow(sums, "Toplam"), DataRowH));
            }
            return list;
        }

        /// <summary>
        /// Used when a table element is drawn through RenderEl; all its rows go into one panel with
        /// no page breaks.
        /// </summary>
        private static UIElement RenderDetailBandInline(FormElement el,
            List<Dictionary<string, object>> details)
        {
            var sp = new StackPanel { Width = el.W };
            sp.Children.Add(BuildDetailHeaderRow(el, details));
            foreach (var item in BuildDetailRows(el, details)) sp.Children.Add(item.El);
            return sp;
        }

        /// <summary>Üst/Alt banttaki eleman çizilir; metinlerdeki {SAYFA}/{TOPLAM}/{NUSHA} sayfa bazında çözülür.</summary>
        private static UIElement RenderBandEl(FormElement el, IReadOnlyDictionary<string, object> vars,
            List<Dictionary<string, object>> details, int pageNo, int total, string copyLabel)
        {
            // Tokens are replaced after rendering, so they are resolved in labels and bound values
            // alike.
            var ui = RenderEl(el, vars, details);
            ReplacePageTokens(ui, pageNo, total, copyLabel);
            return ui;
        }

        /// <summary>
        /// Walks TextBlocks, Panel children and Border children only. Text inside other containers
        /// is left as it is.
        /// </summary>
        private static void ReplacePageTokens(UIElement v, int p, int t, string label)
        {
            switch (v)
            {
                case TextBlock tb when tb.Text != null:
                    tb.Text = tb.Text.Replace("{SAYFA}", p.ToString())
                                     .Replace("{TOPLAM}", t.ToString())
                                     .Replace("{NUSHA}", label);
                    break;
                case Panel panel:
                    foreach (var k in panel.Children) if (k is UIElement u) ReplacePageTokens(u, p, t, label);
                    break;
                case Border b when b.Child is UIElement c:
                    ReplacePageTokens(c, p, t, label);
                    break;
            }
        }

        private static UIElement RenderEl(FormElement el, IReadOnlyDictionary<string, object> vars,
            List<Dictionary<string, object>> details)
        {
            // Chooses how to draw an element by its FieldType string; any unknown type is drawn as
            // plain text by the default case.
            switch (el.FieldType)
            {
                case "hr":
                    // The line runs across the full width at half the height, and a transparent
                    // colour falls back to black.
                    return new Line
                    {
                        X1 = 0, Y1 = el.H / 2.0, X2 = el.W, Y2 = el.H / 2.0,
                        Stroke = new SolidColorBrush(el.ForeColor == Colors.Transparent ? Colors.Black : el.ForeColor),
                        StrokeThickness = 1
                    };

                case "image":
                    return FormOutputRenderer.BuildImage(el);

                case "checkbox":
                {
                    var sp = new StackPanel { Orientation = Orientation.Horizontal };
                    // The bound value decides whether a check mark is drawn inside the 14pt box.
                    bool chk = FormExpr.ToBool(Get(vars, el.Binding));
                    sp.Children.Add(new Border
                    {
                        Width = 14, Height = 14,
                        BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = chk ? new TextBlock { Text = "✓", FontSize = 11,
                                                      HorizontalAlignment = HorizontalAlignment.Center } : null
                    });
                    var cap = new TextBlock { Text = el.Label,
                        VerticalAlignment = VerticalAlignment.Center };
                    FormOutputRenderer.StyleText(cap, el, true);
                    sp.Children.Add(cap);
                    return sp;
                }

                case "barcode":
                    // Barcode and QR content use raw values, so no display format changes what
                    // gets encoded.
                    return BarcodeRender.Render(el.BarcodeType, ValueStr(el, vars, true), el.W, el.H, true);

                case "qr":
                    // The QR code is square and sized to the shorter side of the element.
                    return BarcodeRender.Qr(ValueStr(el, vars, true), System.Math.Min(el.W, el.H));

                case "moneywords":
                {
                    // A missing or null bound value converts to 0 before it is written out in
                    // words.
                    double para = Num(Get(vars, el.Binding));
                    string yazi;
                    try
                    {
                        yazi = "YALNIZ " + RakamToYazi.SayiyiYaziyaCevir(
                            para, string.IsNullOrWhiteSpace(el.Currency) ? "TL" : el.Currency);
                    }
                    catch { yazi = ""; }
                    var mw = new TextBlock { Text = yazi, Width = System.Math.Max(10, el.W),
                                             TextWrapping = TextWrapping.Wrap };
                    FormOutputRenderer.StyleText(mw, el, true);
                    return mw;
                }

                case "summary":
                {
                    // count prints as a whole number, and other aggregates use the element format,
                    // defaulting to "money".
                    double sum = AggregateDetails(details, el.Binding, el.Aggregate);
                    string smortxt = el.Aggregate == "count" ? sum.ToString("0")
                        : FormOutputRenderer.FormatValue(sum, string.IsNullOrEmpty(el.Format) ? "money" : el.Format);
                    var sm = new TextBlock { Text = smortxt, Width = System.Math.Max(10, el.W),
                                             TextWrapping = TextWrapping.NoWrap };
                    FormOutputRenderer.StyleText(sm, el, true);
                    FormOutputRenderer.ApplyCond(sm, el, sum);
                    return sm;
                }

                case "formula":
                {
                    object val = FormExpr.Evaluate(el.Expression, vars);
                    // The format is applied only when the expression yields a double; every other
                    // result is shown through ToStr.
                    string ftxt = val is double dd && !string.IsNullOrEmpty(el.Format)
                        ? FormOutputRenderer.FormatValue(dd, el.Format)
                        : FormExpr.ToStr(val);
                    var ft = new TextBlock { Text = ftxt, Width = System.Math.Max(10, el.W),
                                             TextWrapping = TextWrapping.Wrap };
                    FormOutputRenderer.StyleText(ft, el, true);
                    FormOutputRenderer.ApplyCond(ft, el, FormExpr.ToNum(val));
                    return ft;
                }

                case "kdvsummary":
                    return RenderKdvSummary(el, details);

                case "subreport":
                    // Reserves the element's area as an empty box.
                    return new Border
                    {
                        Width = el.W, Height = el.H
                    };

                case "table":
                    return RenderDetailBandInline(el, details);

                default:
                {
                    // Only textarea, header and statictext wrap; every other text stays on a
                    // single line.
                    var tb = new TextBlock { Text = ValueStr(el, vars, false),
                        Width = System.Math.Max(10, el.W),
                        TextWrapping = el.FieldType == "textarea" || el.FieldType == "header"
                            || el.FieldType == "statictext" ? TextWrapping.Wrap : TextWrapping.NoWrap };
                    FormOutputRenderer.StyleText(tb, el, true);
                    // The conditional style receives the bound value as a number, or 0 when the
                    // value is missing.
                    FormOutputRenderer.ApplyCond(tb, el, Num(Get(vars, el.Binding)));
                    return tb;
                }
            }
        }

        /// <summary>Bağlı değerin metni; "raw" modda biçim formatı uygulanmaz.</summary>
        private static string ValueStr(FormElement el, IReadOnlyDictionary<string, object> vars, bool raw)
        {
            // An element with no binding shows its label.
            if (el.Binding == null) return el.Label;
            object v = Get(vars, el.Binding);
            if (v == null || v == System.DBNull.Value) return "";
            // Number formats apply only to numeric values, and "date"/"datetime" to DateTime values.
            // Raw mode keeps barcode and QR contents unformatted.
            if (!raw && !string.IsNullOrEmpty(el.Format) && IsNum(v))
                return FormOutputRenderer.FormatValue(Num(v), el.Format);
            // Dates use a fixed day.month.year pattern with invariant culture, so the output does
            // not depend on the machine's locale.
            if (!raw && v is System.DateTime dt && el.Format is "date" or "datetime")
                return dt.ToString(el.Format == "date" ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            return v.ToString() ?? "";
        }

        private static double AggregateDetails(List<Dictionary<string, object>> details, string column,
                                               string func)
        {
            // No details or no column gives 0 for every function, count included.
            if (details == null || details.Count == 0 || string.IsNullOrEmpty(column)) return 0;
            // count returns the number of rows, including rows where the column is empty.
            if (func == "count") return details.Count;
            double sum = 0; int n = 0;
            foreach (var r in details)
            {
                object v = Get(r, column);
                if (v == null || v == System.DBNull.Value) continue;
                sum += Num(v); n++;
            }
            // With values 10, null and 20: sum is 30, avg is 15 (divided by 2 non-null values),
            // and count is 3. Any other function name falls back to sum.
            if (func == "avg") return n > 0 ? sum / n : 0;
            return sum;
        }

        private static UIElement RenderKdvSummary(FormElement el, List<Dictionary<string, object>> details)
        {
            var grid = new Grid { Width = el.W };
            // The rate column is fixed at 70 wide, and the two amount columns share the rest
            // equally.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var gray = Gray();
            void Cell(int c2, int r, string text, bool header, bool right)
            {
                var b = new Border
                {
                    Background = header
                        ? new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0))
                        : Brushes.Transparent,
                    BorderBrush = gray, BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(4, 2, 4, 2),
                    Child = new TextBlock { Text = text, FontSize = 11,
                        FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                        TextAlignment = right ? TextAlignment.Right : TextAlignment.Left }
                };
                Grid.SetColumn(b, c2); Grid.SetRow(b, r);
                grid.Children.Add(b);
            }

            var groups = new Dictionary<string, (double Matrah, double Kdv)>();
            if (details != null)
                foreach (var d in details)
                {
                    // The ?? chains fall through only on a missing key or a stored null. A DBNull
                    // value stops the chain, and Num then counts it as 0.
                    object kdv = Get(d, "kdv_orani") ?? Get(d, "vergi_orani");
                    if (kdv == null) continue;
                    // Rows without a rate are skipped. Rows with the same rate text are merged
                    // into one line that sums their base amount and tax.
                    string key = "%" + FormExpr.ToStr(kdv);
                    double matrah = Num(Get(d, "matrah") ?? Get(d, "net_tutar") ?? Get(d, "tutar"));
                    double kdvTutar = Num(Get(d, "kdv_tutari") ?? Get(d, "kdv_tutar") ?? Get(d, "vergi"));
                    (double Matrah, double Kdv) cur = groups.TryGetValue(key, out var x) ? x : (0d, 0d);
                    groups[key] = (cur.Matrah + matrah, cur.Kdv + kdvTutar);
                }

            // One header row plus one row per rate, using the same heights as the detail table
            // grid.
            int rows = groups.Count + 1;
            for (int r = 0; r < rows; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(r == 0 ? HeaderRowH : DataRowH) });
            var headers = new[] { "KDV %", "Matrah", "KDV Tutarı" };
            for (int c = 0; c < 3; c++) Cell(c, 0, headers[c], true, c > 0);

            int rr = 1;
            // Rates are listed in the dictionary's enumeration order, not sorted.
            foreach (var kv in groups)
            {
                Cell(0, rr, kv.Key, false, false);
                Cell(1, rr, FormOutputRenderer.FormatValue(kv.Value.Matrah, "number2"), false, true);
                Cell(2, rr, FormOutputRenderer.FormatValue(kv.Value.Kdv, "number2"), false, true);
                rr++;
            }
            return grid;
        }

        /// <summary>Detay hücresinin metni: boş değer boş kalır, sayılar iki ondalıkla biçimlenir.</summary>
        internal static string CellText(Dictionary<string, object> row, string field)
        {
            // MakeRow uses this for each data cell, so detail tables always show numbers with two
            // decimals, whatever format the element sets.
            object v = Get(row, field);
            if (v == null || v == System.DBNull.Value) return "";
            return IsNum(v) ? FormOutputRenderer.FormatValue(Num(v), "number2") : v.ToString() ?? "";
        }
    }
}
