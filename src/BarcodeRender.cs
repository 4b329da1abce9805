/*
 * Turns a barcode type name and a value into WPF elements that can be placed on a form or printed.
 * Format maps the type name to a ZXing format. Render encodes the value into a single row of
 * modules, merges neighbouring dark modules into rectangles, and draws them over a white
 * background. Qr builds a QRCoder module matrix and draws each dark cell as a square. Both return
 * a vector DrawingImage stretched to the requested size, so the output scales without blurring.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QRCoder;

namespace alvatix;

/// <summary>
/// Barkod/QR çizimi (form tasarımı, önizleme ve basılı çıktı). Çubuklar vektör olarak çizilir,
/// böylece yazıcıda keskin kalır. 1D kodlar ZXing.Net, QR kod QRCoder ile üretilir.
/// </summary>
internal static class BarcodeRender
{
    /// <summary>
    /// The name is trimmed and compared in lower case, so "EAN13 " matches too. Null, empty or
    /// unknown names all fall back to CODE_128.
    /// </summary>
    private static ZXing.BarcodeFormat Format(string? barcodeType) => (barcodeType ?? "").Trim().ToLowerInvariant() switch
    {
        "ean13" => ZXing.BarcodeFormat.EAN_13,
        "ean8" => ZXing.BarcodeFormat.EAN_8,
        "upca" => ZXing.BarcodeFormat.UPC_A,
        "code39" => ZXing.BarcodeFormat.CODE_39,
        "itf" => ZXing.BarcodeFormat.ITF,
        _ => ZXing.BarcodeFormat.CODE_128
    };

    /// <summary>1D barkod; boş değer hiçbir şey çizmez, değer seçilen tipe uymazsa (ör. EAN-13'e harf) kutu içinde hata metni gösterilir.</summary>
    public static UIElement Render(string? barcodeType, string value, double width, double height, bool showText)
    {
        // Sizes are clamped to at least 10, so a zero or negative size still yields a visible box
        // and a positive module width.
        width = Math.Max(10, width);
        height = Math.Max(10, height);
        var panel = new StackPanel { Width = width, Height = height };
        if (string.IsNullOrEmpty(value)) return panel;
        // 14 units are reserved below the bars for the caption, but only when it is shown.
        double textH = showText ? 14 : 0;
        bool[] bars;
        try
        {
            // Width 0 and height 1 request ZXing's smallest output, so each column of row 0 is one
            // module of the pattern.
            var m = new ZXing.MultiFormatWriter().encode(value, Format(barcodeType), 0, 1);
            bars = new bool[m.Width];
            for (int x = 0; x < m.Width; x++) bars[x] = m[x, 0];
        }
        catch (Exception)
        {
            // Any encoding failure, such as a wrong length or letters for a numeric type, is
            // absorbed here. The caller gets a bordered message of the requested size instead of
            // an exception.
            return new Border
            {
                Width = width, Height = height,
                BorderBrush = Brushes.IndianRed, BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = "Barkod üretilemedi: " + value, FontSize = 9, Foreground = Brushes.IndianRed,
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        // The modules are spread over the full width, e.g. 95 modules at width 190 give 2 units
        // each. Math.Max avoids division by zero for an empty row.
        double module = width / Math.Max(1, bars.Length);
        // The text height is subtracted but at least 4 is kept, e.g. height 10 with text gives
        // 10-14 = -4, so the bars get 4.
        double barH = Math.Max(4, height - textH);
        var geo = new GeometryGroup();
        for (int x = 0; x < bars.Length; x++)
        {
            if (!bars[x]) continue;
            // Consecutive dark modules form one rectangle. A run of 3 starting at x=5 becomes one
            // rect at 5*module with width 3*module, which avoids seams between touching bars.
            int run = 1;
            while (x + run < bars.Length && bars[x + run]) run++;
            geo.Children.Add(new RectangleGeometry(new Rect(x * module, 0, run * module, barH)));
            // x jumps to the last module of the run, and the loop's x++ then lands on the first
            // module after it.
            x += run - 1;
        }
        // Beyaz zemin çizimin ölçüsünü tam genişlik x çubuk yüksekliğine sabitler.
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, width, barH))));
        drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, geo));
        panel.Children.Add(new Image { Source = new DrawingImage(drawing), Width = width, Height = barH, Stretch = Stretch.Fill });
        if (showText)
            panel.Children.Add(new TextBlock
            {
                Text = value, FontSize = 10, Height = textH, FontFamily = new FontFamily("Consolas"),
                TextAlignment = TextAlignment.Center, Foreground = Brushes.Black
            });
        return panel;
    }

    /// <summary>Kare QR kod (kenar = size), 4 modüllük sessiz bölge dahil.</summary>
    public static UIElement Qr(string text, double size)
    {
        size = Math.Max(10, size);
        using var gen = new QRCodeGenerator();
        // Empty text is encoded as a single space, so a QR square is always drawn.
        using var data = gen.CreateQrCode(string.IsNullOrEmpty(text) ? " " : text, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;
        int n = matrix.Count;
        // Each module gets an equal share of the side, e.g. a 29-module matrix at size 116 gives 4
        // units per module.
        double module = size / n;
        var dark = new GeometryGroup();
        // Rows are indexed by y and columns by x, and every dark cell becomes its own square.
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                if (matrix[y][x])
                    dark.Children.Add(new RectangleGeometry(new Rect(x * module, y * module, module, module)));
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, size, size))));
        drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, dark));
        return new Image { Source = new DrawingImage(drawing), Width = size, Height = size, Stretch = Stretch.Fill };
    }
}
