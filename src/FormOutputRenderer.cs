/*
 * Turns a list of form elements into a WPF preview canvas, filling bound and computed parts with
 * fixed sample values. Build puts an optional base64 background image at the bottom. It then
 * places each visible element at its X/Y in list order, so later elements draw on top.
 * BuildElement dispatches on FieldType to the builder methods, and text results share StyleText
 * for font and color. ApplyCond sets a conditional color and must run after StyleText. Formula and
 * visibility expressions are evaluated against SampleVars, a bag that answers any unknown name
 * with 100.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace alvatix;

/// <summary>
/// FORM Tasarım → görsel önizleme. Her elementi WPF kontrolüne çevirir (tasarım aracındaki
/// elementlerle aynı biçimlendirme ailesi: para+₺, ondalık, %, tarih). Barkod/QR
/// ile dinamik elementler (kdvsummary/formula/moneywords/subreport) örnek verilerle doldurulur.
/// </summary>
internal static class FormOutputRenderer
{
    /// <summary>
    /// Font names offered for selection; ResolveFont accepts any name and only substitutes when the
    /// name is blank, so this list does not limit what an element may store.
    /// </summary>
    public static readonly string[] Fonts = { "Segoe UI", "Arial", "Times New Roman", "Calibri", "Tahoma", "Verdana", "Courier New", "Consolas" };

    /// <summary>Tasarım tuvalini yeniden kurar (örnek alt-rapor/ifade/sütun önizlemesi için).</summary>
    public static Canvas Build(List<FormElement> els, double w, double h, string bgBase64, double opacity)
    {
        // The canvas is sized exactly to the page, and the white background keeps the preview
        // opaque wherever no image covers it.
        var canvas = new Canvas { Width = w, Height = h, Background = Brushes.White };
        if (!string.IsNullOrEmpty(bgBase64))
        {
            try
            {
                // OnLoad makes the bitmap decode fully inside EndInit, so the stream can be
                // disposed at the end of this block; a bad base64 string or image is swallowed and
                // the page simply stays white.
                using var ms = new System.IO.MemoryStream(Convert.FromBase64String(bgBase64));
                var bmp = new BitmapImage();
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                // Fill stretches the picture to the page size whatever its aspect ratio; it is
                // added before any element, so it stays beneath them all.
                var bi = new Image { Source = bmp, Width = w, Height = h, Stretch = Stretch.Fill, Opacity = opacity };
                Canvas.SetLeft(bi, 0); Canvas.SetTop(bi, 0);
                canvas.Children.Add(bi);
            }
            catch { }
        }
        foreach (var el in els)
        {
            // Elements whose VisibleWhen condition evaluates false against the sample values are
            // left out of the preview entirely.
            if (!FormExpr.EvaluateBool(el.VisibleWhen, SampleVars, true))
            {
                continue;
            }
            var ui = BuildElement(el);
            Canvas.SetLeft(ui, el.X);
            Canvas.SetTop(ui, el.Y);
            canvas.Children.Add(ui);
        }
        return canvas;
    }

    internal static UIElement BuildElement(FormElement el)
    {
        switch (el.FieldType)
        {
            // The rule runs through the vertical middle of its box, e.g. H = 10 puts the line at Y
            // = 5; a transparent ForeColor is drawn as black.
            case "hr":
                return new System.Windows.Shapes.Line
                {
                    X1 = 0,
                    Y1 = el.H / 2,
                    X2 = el.W,
                    Y2 = el.H / 2,
                    Stroke = new SolidColorBrush(el.ForeColor == Colors.Transparent ? Colors.Black : el.ForeColor),
                    StrokeThickness = 1
                };
            case "image":
                return BuildImage(el);
            // A checkbox previews as an empty 14x14 square followed by its label, styled like any
            // other text.
            case "checkbox":
                {
                    var sp = new StackPanel { Orientation = Orientation.Horizontal };
                    sp.Children.Add(new Border
                    {
                        Width = 14,
                        Height = 14,
                        BorderBrush = Brushes.Black,
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    var t = new TextBlock { Text = el.Label, VerticalAlignment = VerticalAlignment.Center };
                    StyleText(t, el);
                    sp.Children.Add(t);
                    return sp;
                }
            case "table":
                return BuildTable(el);
            case "barcode":
                {
                    // Bound barcodes encode sample digits, with a 13-digit sample for ean13;
                    // unbound ones encode the element's own Label text.
                    string v = el.Binding != null ? (el.BarcodeType == "ean13" ? "1234567890128" : "1234567890") : el.Label;
                    return BarcodeRender.Render(el.BarcodeType, v, el.W, el.H, showText: true);
                }
            case "qr":
                // The smaller side is passed as the size, so a 200x120 box gives a 120-unit code;
                // bound elements use a fixed sample payload instead of the Label.
                return BarcodeRender.Qr(el.Binding != null ? "https://alvatix.example" : el.Label, Math.Min(el.W, el.H));
            case "moneywords":
                return BuildMoneyWords(el);
            case "summary":
                return BuildSummary(el);
            case "kdvsummary":
                return BuildKdvSummary(el);
            case "formula":
                return BuildFormula(el);
            case "subreport":
                return BuildSubReport(el);
            default:
                // Plain text fields get a width of at least 10, and only textarea, header and
                // statictext wrap; the shown text is run through FormExpr.ToNum for the
                // conditional color check.
                var tb = new TextBlock { Text = DisplayValue(el), Width = Math.Max(10, el.W) };
                tb.TextWrapping = el.FieldType is "textarea" or "header" or "statictext" ? TextWrapping.Wrap : TextWrapping.NoWrap;
                StyleText(tb, el);
                // ApplyCond must follow StyleText, because StyleText sets the foreground and would
                // overwrite the conditional color.
                ApplyCond(tb, el, FormExpr.ToNum(DisplayValue(el)));
                return tb;
        }
    }

    private static UIElement BuildTable(FormElement el)
    {
        // Headers come from a comma-separated list, defaulting to three placeholder columns; e.g.
        // "Ad, Tutar" gives two columns headed "Ad" and "Tutar" after trimming.
        var colsRaw = el.TableColumns ?? "Kolon1,Kolon2,Kolon3";
        var headers = colsRaw.Split(',');
        int nCols = Math.Max(1, headers.Length);
        var gray = new SolidColorBrush(Color.FromRgb(153, 153, 153));

        var panel = new StackPanel { Width = el.W };
        // Each row is its own Grid with the same count of equal star-width columns, so cells line
        // up across rows.
        Grid MakeRow(double h)
        {
            var g = new Grid { Height = h };
            for (int i = 0; i < nCols; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
            return g;
        }
        // Shared cell builder with a thin gray border, 11-point text cut with an ellipsis when too
        // long, and an optional background; callers pass right for the last column so amounts
        // align right.
        void Cell(Grid g, int col, string text, bool bold, bool right, Color? bg)
        {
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
            Grid.SetColumn(cell, col);
            g.Children.Add(cell);
        }
        // Adds n blank 20-unit rows; zero or a negative n adds nothing.
        void EmptyRows(int n)
        {
            for (int i = 0; i < n; i++)
            {
                var r = MakeRow(20);
                for (int c = 0; c < nCols; c++) Cell(r, c, "", false, c == nCols - 1, null);
                panel.Children.Add(r);
            }
        }
        // The subtotal puts its label in the first column and a zero amount only in the last; with
        // a single column only the label appears.
        void Subtotal()
        {
            var r = MakeRow(20);
            Cell(r, 0, "Ara Toplam", true, false, Color.FromRgb(250, 250, 250));
            for (int c = 1; c < nCols; c++) Cell(r, c, c == nCols - 1 ? "0,00" : "", true, c == nCols - 1, Color.FromRgb(250, 250, 250));
            panel.Children.Add(r);
        }

        var head = MakeRow(22);
        for (int c = 0; c < nCols; c++) Cell(head, c, headers[c].Trim(), true, c == nCols - 1, Color.FromRgb(240, 240, 240));
        panel.Children.Add(head);

        // Uses RowCount capped at 200, or 3 when it is zero or negative; e.g. 500 becomes 200.
        int realRows = el.RowCount > 0 ? Math.Min(el.RowCount, 200) : 3;
        // With GroupBy set, two sample groups are drawn. Each has a tinted band naming the field,
        // its blank rows and a subtotal row, so the body holds twice the row count plus four extra
        // rows.
        if (!string.IsNullOrWhiteSpace(el.GroupBy))
        {
            for (int g = 1; g <= 2; g++)
            {
                var gh = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(234, 238, 246)),
                    BorderBrush = gray,
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(4, 2, 4, 2),
                    Child = new TextBlock
                    {
                        Text = $"▸ {el.GroupBy} = Grup {g}",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold
                    }
                };
                panel.Children.Add(gh);
                EmptyRows(realRows);
                Subtotal();
            }
        }
        else
        {
            EmptyRows(realRows);
        }
        return panel;
    }

    private static UIElement BuildMoneyWords(FormElement el)
    {
        string s;
        // Always spells out the fixed sample 1234.56, in the element's Currency or TL when blank;
        // if the conversion throws, a prewritten sentence is shown instead.
        try { s = "YALNIZ " + RakamToYazi.SayiyiYaziyaCevir(1234.56, string.IsNullOrWhiteSpace(el.Currency) ? "TL" : el.Currency); }
        catch { s = "YALNIZ Bin İki Yüz Otuz Dört Lira Elli Altı Kuruş"; }
        var tb = new TextBlock { Text = s, Width = Math.Max(10, el.W), TextWrapping = TextWrapping.Wrap };
        StyleText(tb, el);
        return tb;
    }

    private static UIElement BuildSummary(FormElement el)
    {
        // Count shows the sample 42; any other aggregate shows 12345.67 in the element's Format,
        // or money when none is set, giving "12.345,67 ₺". ApplyCond compares the raw number, not
        // the text.
        double v = el.Aggregate == "count" ? 42 : 12345.67;
        string s = el.Aggregate == "count" ? "42" : FormatValue(v, string.IsNullOrEmpty(el.Format) ? "money" : el.Format);
        var tb = new TextBlock { Text = s, Width = Math.Max(10, el.W), TextWrapping = TextWrapping.NoWrap };
        StyleText(tb, el);
        ApplyCond(tb, el, v);
        return tb;
    }

    private static UIElement BuildFormula(FormElement el)
    {
        // The expression is evaluated before the blank check, and its result is only used when the
        // expression is not blank.
        object res = FormExpr.Evaluate(el.Expression, SampleVars);
        string s;
        if (string.IsNullOrWhiteSpace(el.Expression))
        {
            s = "= (ifade yok)";
        }
        else if (res is double d)
        {
            // Numeric results use the element's Format when one is set, otherwise invariant text
            // with a dot decimal, e.g. 1234.5 stays "1234.5"; other result kinds go through
            // FormExpr.ToStr.
            s = !string.IsNullOrEmpty(el.Format) ? FormatValue(d, el.Format) : d.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            s = FormExpr.ToStr(res);
        }
        var tb = new TextBlock { Text = s, Width = Math.Max(10, el.W), TextWrapping = TextWrapping.Wrap };
        StyleText(tb, el);
        ApplyCond(tb, el, FormExpr.ToNum(res));
        return tb;
    }

    /// <summary>Önizleme sırasında formüller için örnek alan torbası: bilinen anahtarlar örnek sayılar,
    /// bilinmeyen anahtarlar 100 döner.</summary>
    private sealed class SampleBag : IReadOnlyDictionary<string, object>
    {
        /// <summary>
        /// Lookups ignore case, so "Tutar" and "TUTAR" both read 1234.56.
        /// </summary>
        private readonly Dictionary<string, object> _seed = new(StringComparer.OrdinalIgnoreCase)
        {
            ["tutar"] = 1234.56,
            ["kdv"] = 246.91,
            ["matrah"] = 1234.56,
            ["miktar"] = 10.0,
            ["fiyat"] = 123.45,
            ["birimFiyat"] = 123.45,
            ["toplam"] = 1481.47,
            ["iskonto"] = 0.0,
            ["oran"] = 0.20,
            ["adet"] = 5.0,
        };
        /// <summary>
        /// Reads through TryGetValue, which succeeds for every key, so a missing name yields 100
        /// instead of throwing as an ordinary dictionary would.
        /// </summary>
        public object this[string key]
        {
            get
            {
                if (!TryGetValue(key, out var v))
                {
                    return 100.0;
                }

                return v;
            }
        }
        /// <summary>
        /// Keys, Values, Count and enumeration expose only the seeded entries, while lookups accept
        /// any name.
        /// </summary>
        public IEnumerable<string> Keys => _seed.Keys;
        public IEnumerable<object> Values => _seed.Values;
        public int Count => _seed.Count;
        /// <summary>
        /// Reports every key as present, matching lookups that answer unknown names with 100.
        /// </summary>
        public bool ContainsKey(string key) => true;
        public bool TryGetValue(string key, out object value)
        {
            // Seeded names return their stored value; any other name, e.g. "agirlik", gets 100.0
            // and still reports success.
            if (_seed.TryGetValue(key, out value!))
            {
                return true;
            }

            value = 100.0;
            return true;
        }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _seed.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _seed.GetEnumerator();
    }

    /// <summary>
    /// Nothing modifies the bag after construction, so this one instance serves every visibility
    /// check and formula in the preview.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, object> SampleVars = new SampleBag();

    internal static UIElement BuildImage(FormElement el)
    {
        // Base64 data is decoded with OnLoad caching so the stream can be disposed; on a decode
        // failure control falls through to the placeholder.
        if (!string.IsNullOrEmpty(el.ImageData))
        {
            try
            {
                using var ms = new System.IO.MemoryStream(Convert.FromBase64String(el.ImageData));
                var bmp = new BitmapImage();
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                return new Image { Source = bmp, Width = el.W, Height = el.H, Stretch = Stretch.Fill };
            }
            catch { }
        }
        // The placeholder has the element's size, a light gray border and a caption, and is used
        // when no image data is stored or it cannot be read.
        return new Border
        {
            Width = el.W,
            Height = el.H,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = "🖼 Logo/Resim",
                Foreground = Brushes.LightGray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    private static UIElement BuildSubReport(FormElement el)
    {
        // The sub-report itself is not rendered; the box only names the chosen template, or says
        // none is chosen, over a tint whose alpha of 18 keeps it nearly transparent.
        return new Border
        {
            Width = el.W,
            Height = el.H,
            BorderBrush = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(18, 108, 99, 255)),
            Child = new TextBlock
            {
                Text = "⧉ Alt-Rapor: " + (string.IsNullOrWhiteSpace(el.SubReport) ? "(şablon seçilmedi)" : el.SubReport),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.DimGray,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            }
        };
    }

    private static UIElement BuildKdvSummary(FormElement el)
    {
        // The first column is fixed at 70 units, and the other two share the remaining width
        // equally.
        var grid = new Grid { Width = el.W };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        string[] header = { "KDV %", "Matrah", "KDV Tutarı" };
        // Fixed sample rates, bases and tax amounts, already formatted as text, so nothing is
        // calculated here.
        var rows = new[]
        {
            ("%1", "1.000,00", "10,00"),
            ("%10", "2.500,00", "250,00"),
            ("%20", "3.000,00", "600,00")
        };
        var gray = new SolidColorBrush(Color.FromRgb(153, 153, 153));
        void Cell(int col, int row, string text, bool header, bool right)
        {
            var b = new Border
            {
                Background = header ? new SolidColorBrush(Color.FromRgb(240, 240, 240)) : Brushes.Transparent,
                BorderBrush = gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4, 2, 4, 2),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                    TextAlignment = right ? TextAlignment.Right : TextAlignment.Left
                }
            };
            Grid.SetColumn(b, col);
            Grid.SetRow(b, row);
            grid.Children.Add(b);
        }
        // Adds one row definition more than the data rows, for the header: 22 units for it and 20
        // for each of the three data rows, four rows in all.
        for (int r = 0; r <= rows.Length; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(r == 0 ? 22 : 20) });
        // Every header cell except the rate column is right-aligned, matching the amounts beneath
        // it.
        for (int i = 0; i < 3; i++) Cell(i, 0, header[i], true, i > 0);
        for (int r = 0; r < rows.Length; r++)
        {
            Cell(0, r + 1, rows[r].Item1, false, false);
            Cell(1, r + 1, rows[r].Item2, false, true);
            Cell(2, r + 1, rows[r].Item3, false, true);
        }
        return grid;
    }

    /// <summary>TextBlock'u element alanlarından biçimlendir.</summary>
    public static void StyleText(TextBlock tb, FormElement el, bool applyForeColor = true)
    {
        tb.FontFamily = ResolveFont(el.FontFamily);
        tb.FontSize = el.FontSize;
        tb.FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal;
        tb.FontStyle = el.Italic ? FontStyles.Italic : FontStyles.Normal;
        // A null value clears any underline left from earlier styling.
        tb.TextDecorations = el.Underline ? TextDecorations.Underline : null;
        tb.TextAlignment = ToAlign(el.TextAlign);
        // Callers that set their own foreground pass false; otherwise a transparent ForeColor
        // falls back to black, so the text does not vanish.
        if (applyForeColor)
        {
            tb.Foreground = new SolidColorBrush(el.ForeColor == Colors.Transparent ? Colors.Black : el.ForeColor);
        }
    }

    /// <summary>
    /// A blank name gives the default family, and any other name is passed to FontFamily unchanged.
    /// </summary>
    public static FontFamily ResolveFont(string n) => new(string.IsNullOrWhiteSpace(n) ? "Segoe UI" : n);

    public static string FormatValue(double v, string fmt)
    {
        // Uses tr-TR, with dots for thousands and a comma for decimals. Money shows 1234.56 as
        // "1.234,56 ₺" and number0 rounds it to "1.235". Percent puts the sign first and drops
        // zero decimals, so 18 is "%18" and 12.5 is "%12,5". Any other format, date ones included,
        // gives invariant text such as "1234.56".
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        return fmt switch
        {
            "money" => v.ToString("#,##0.00", tr) + " ₺",
            "number2" => v.ToString("#,##0.00", tr),
            "number0" => v.ToString("#,##0", tr),
            "percent" => "%" + v.ToString("#,##0.##", tr),
            _ => v.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// The static samples mirror FormatValue on 1234.56; percent shows 18 instead, and the date
    /// formats show a sample date.
    /// </summary>
    public static string FormatSample(string fmt) => fmt switch
    {
        "money" => "1.234,56 ₺",
        "number2" => "1.234,56",
        "number0" => "1.234",
        "percent" => "%18",
        "date" => "31.12.2026",
        "datetime" => "31.12.2026 14:30",
        _ => "",
    };

    public static string DesignBoundText(FormElement el)
    {
        // Without a Format the bound field name is shown in brackets; a null Binding yields just
        // "[]".
        if (string.IsNullOrEmpty(el.Format))
        {
            return "[" + el.Binding + "]";
        }
        return FormatSample(el.Format);   // kolon formatı tasarımda ÖRNEK değerle gösterilir
    }

    private static string DisplayValue(FormElement el)
    {
        // Bound elements show either their bracketed field name or a format sample; unbound ones
        // show their Label.
        if (el.Binding != null)
        {
            return string.IsNullOrEmpty(el.Format) ? "[" + el.Binding + "]" : FormatSample(el.Format);
        }
        return el.Label;
    }

    /// <summary>Koşullu biçim: değer + işlemci tutarsa renk.</summary>
    public static void ApplyCond(TextBlock tb, FormElement el, double val)
    {
        // Both an operator and a comparison value are required; if either is missing, the styled
        // foreground is kept.
        if (string.IsNullOrEmpty(el.CondOp) || string.IsNullOrEmpty(el.CondValue))
        {
            return;
        }
        // The comparison value is parsed with FormExpr.ToNum, and an unrecognized operator never
        // matches; e.g. ">" with "1000" recolors the summary sample 12345.67.
        double c = FormExpr.ToNum(el.CondValue);
        bool hit = el.CondOp switch
        {
            "<" => val < c,
            ">" => val > c,
            "<=" => val <= c,
            ">=" => val >= c,
            "==" => val == c,
            "!=" => val != c,
            _ => false,
        };
        if (hit)
        {
            tb.Foreground = new SolidColorBrush(el.CondColor);
        }
    }

    /// <summary>
    /// An unknown or empty alignment name gives left alignment.
    /// </summary>
    public static TextAlignment ToAlign(string a) => a switch
    {
        "center" => TextAlignment.Center,
        "right" => TextAlignment.Right,
        "justify" => TextAlignment.Justify,
        _ => TextAlignment.Left,
    };
}
