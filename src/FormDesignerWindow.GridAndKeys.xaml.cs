/*
 * Supports the form designer window's status line, keyboard input and canvas background. Key
 * presses are routed to saving, undo/redo, clipboard, selection and arrow-key nudging, and the
 * nudge changes positions of the shared selection directly. Grid lines and the dashed margin guide
 * are tagged shapes, so each redraw first removes the old ones and then inserts new ones at the
 * bottom of the canvas z-order. Static helpers map SQL type names to field types, define the
 * palette entries and locate the forms folder; small nested classes hold a design snapshot and a
 * database object record.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace alvatix
{
    public partial class FormDesignerWindow : Window
    {
        private void UpdateStatus()
        {
            // Falls back to the custom label unless width and height match one of the listed pairs
            // exactly, so 1123×794 reads as landscape A4 but 794.5×1123 stays custom.
            string sz = "Özel";
            if (_pageWidth == 794 && _pageHeight == 1123) sz = "A4";
            else if (_pageWidth == 1123 && _pageHeight == 794) sz = "A4 Yatay";
            else if (_pageWidth == 1123 && _pageHeight == 1587) sz = "A3";
            else if (_pageWidth == 559 && _pageHeight == 794) sz = "A5";
            else if (_pageWidth == 397 && _pageHeight == 559) sz = "A6";
            else if (_pageWidth == 665 && _pageHeight == 945) sz = "B5";
            else if (_pageWidth == 816 && _pageHeight == 1056) sz = "Letter";
            else if (_pageWidth == 816 && _pageHeight == 1344) sz = "Legal";
            else if (_pageWidth == 302 && _pageHeight == 600) sz = "80mm Termal";
            else if (_pageWidth == 219 && _pageHeight == 600) sz = "58mm Termal";
            // The int casts truncate, so 794.9 shows as 794; the P0 format renders a zoom of 1.25
            // as 125 percent in the current culture's style.
            TxtStatus.Text = $"{sz} ({(int)_pageWidth}×{(int)_pageHeight} px) | Zoom: {_zoom:P0}";
        }

        // ===== KEYBOARD SHORTCUTS =====
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool inText = Keyboard.FocusedElement is TextBox;

            // Save is tested before the text-box check so Ctrl+S still saves while the user is
            // typing in a field.
            if (ctrl && e.Key == Key.S) { BtnKaydet_Click(this, new RoutedEventArgs()); e.Handled = true; return; }
            if (inText) return; // let TextBox handle keystrokes normally
            // The Shift test keeps Ctrl+Shift+Z out of undo so the next line can treat it as redo.
            if (ctrl && e.Key == Key.Z && !shift) { Undo(); e.Handled = true; return; }
            if (ctrl && (e.Key == Key.Y || (e.Key == Key.Z && shift))) { Redo(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.C) { CopySelected(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.V) { PasteClipboard(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.D) { DuplicateSelected(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.A) { SelectAll(); e.Handled = true; return; }
            if (e.Key == Key.Delete && _selection.Count > 0) { DeleteSelection(); e.Handled = true; return; }
            // Escape clears the selection but leaves the event unhandled, so it keeps routing.
            if (e.Key == Key.Escape) { SelectElement(null); return; }

            // Arrow keys: nudge selected elements
            if (_selection.Count > 0 && e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
            {
                // Ctrl wins when both modifiers are held: Ctrl gives 1, Shift 20, and no modifier
                // 2.
                double step = ctrl ? 1 : shift ? 20 : 2;
                // Only the first, non-repeat press pushes an undo state, so holding an arrow key
                // produces one undo step for the whole move.
                if (!e.IsRepeat) PushUndo();
                foreach (var s in _selection)
                {
                    // Locked elements stay selected but are not moved.
                    if (s.Locked) continue;
                    switch (e.Key)
                    {
                        // Up and Left clamp at zero, so Y = 1 with step 2 ends at 0; Down and
                        // Right have no upper bound.
                        case Key.Up:    s.Y = Math.Max(0, s.Y - step); break;
                        case Key.Down:  s.Y += step; break;
                        case Key.Left:  s.X = Math.Max(0, s.X - step); break;
                        case Key.Right: s.X += step; break;
                    }
                    MoveElement(s);
                }
                // Only the primary selected element's coordinates are shown in the property panel,
                // even when several move.
                if (_selectedEl != null) UpdateXYProps(_selectedEl.X, _selectedEl.Y);
                e.Handled = true;
            }
        }

        // ===== GRID DRAWING =====
        private void DrawGridLines()
        {
            // ToList copies the matches first, because removing children while enumerating the
            // live collection would fail.
            foreach (var l in DesignCanvas.Children.OfType<FrameworkElement>()
                .Where(l => (l.Tag?.ToString() == "grid") || (l.Tag?.ToString() == "margin")).ToList())
                DesignCanvas.Children.Remove(l);
            // Height is raised to at least 200 so a very short page still gets a visible grid
            // area.
            double w = _pageWidth, h = Math.Max(_pageHeight, 200);
            if (_gridEnabled)
            {
                var b = new SolidColorBrush(Color.FromArgb(25, 108, 99, 255));
                // Lines are spaced 20 apart and inserted at index 0 so they sit beneath every
                // element; a width of 794 gives vertical lines at 0, 20, … 780.
                for (double x = 0; x <= w; x += 20)
                    DesignCanvas.Children.Insert(0, new Line { X1 = x, Y1 = 0, X2 = x, Y2 = h, Stroke = b, StrokeThickness = 0.5, Tag = "grid" });
                for (double y = 0; y <= h; y += 20)
                    DesignCanvas.Children.Insert(0, new Line { X1 = 0, Y1 = y, X2 = w, Y2 = y, Stroke = b, StrokeThickness = 0.5, Tag = "grid" });
            }

            // Page margin guide
            if (_pageMargin > 0)
            {
                // The guide is inset by the margin on all sides and clamped at zero; for example,
                // a 794×1123 page with margin 40 gives a 714×1043 rectangle at (40, 40). It
                // ignores hit tests so clicks reach the elements and canvas.
                var rect = new Rectangle
                {
                    Width = Math.Max(0, w - 2 * _pageMargin),
                    Height = Math.Max(0, h - 2 * _pageMargin),
                    Stroke = new SolidColorBrush(Color.FromArgb(120, 224, 138, 62)),
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    Tag = "margin",
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, _pageMargin);
                Canvas.SetTop(rect, _pageMargin);
                // Inserted at index 0 after the grid lines, it ends up as the bottom-most child.
                DesignCanvas.Children.Insert(0, rect);
            }
        }

        /// <summary>
        /// Rounds to the nearest GRID multiple only while the grid is on. Math.Round rounds halves
        /// to even, so with a step of 20, 30 becomes 40 and 10 becomes 0.
        /// </summary>
        private double Snap(double v) => _gridEnabled ? Math.Round(v / GRID) * GRID : v;
        /// <summary>
        /// Places a new element one GRID below the lowest element bottom; on an empty canvas it
        /// starts at 40.
        /// </summary>
        private double NextY() => _elements.Count > 0 ? _elements.Max(e => e.Y + e.H) + GRID : 40;

        private static string SqlTypeToFieldType(string sqlType)
        {
            // Matching is case-insensitive and by substring, and order decides ties: "bigint"
            // gives number, "datetime" gives date, "ntext" gives textarea, while "nvarchar(max)"
            // is not equal to "varchar(max)" and falls through to text.
            var t = sqlType.ToLower();
            if (t.Contains("int") || t.Contains("decimal") || t.Contains("float") || t.Contains("money")) return "number";
            if (t.Contains("date") || t.Contains("time")) return "date";
            if (t.Contains("text") || t == "varchar(max)") return "textarea";
            return "text";
        }

        // ===== SHARED FOLDERS =====
        // Ortak form klasörü (AppData altında, yoksa oluşturulur).
        private static string GetFormsFolder()
        {
            // CreateDirectory does nothing when the folder already exists, so calling this every
            // time is harmless and the returned path always exists.
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "alvatix", "forms");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }

        // ===== PALETTE ITEM DEFINITIONS =====
        // Her item: [emoji+ad, alan tipi, kontrol tipi, varsayılan en, varsayılan boy]
        private static readonly List<PaletteItemDef> PaletteDefs = new()
        {
            new PaletteItemDef("── Metin Alanları ──",         "",          "separator",180,52),
            new PaletteItemDef("📝 Metin Kutusu",               "text",      "TextBox",  180,52),
            new PaletteItemDef("🔢 Sayı Kutusu",                "number",    "TextBox",  120,52),
            new PaletteItemDef("📅 Tarih Seçici",               "date",      "DatePicker",140,52),
            new PaletteItemDef("📋 Büyük Metin",                "textarea",  "TextBox",  280,80),
            new PaletteItemDef("── Seçim Alanları ──",         "",          "separator",180,52),
            new PaletteItemDef("▼  Seçim Listesi",              "select",    "ComboBox", 180,52),
            new PaletteItemDef("☑  Onay Kutusu",                "checkbox",  "CheckBox", 140,28),
            new PaletteItemDef("── Görsel Öğeler ──",          "",          "separator",180,52),
            new PaletteItemDef("H  Büyük Başlık",                "header",    "Label",    400,40),
            new PaletteItemDef("T  Sabit Metin",                 "statictext","Label",    200,28),
            new PaletteItemDef("—  Yatay Çizgi",                 "hr",        "Separator",700,12),
            new PaletteItemDef("🖼  Resim / Logo",               "image",     "Image",    160,80),
            new PaletteItemDef("── Tablo / Detay Bandı ──",    "",          "separator",180,52),
            new PaletteItemDef("⊞  Veri Tablosu / Detay",        "table",     "DataGrid", 700,120),
            new PaletteItemDef("── Barkod / Özet ──",          "",          "separator",180,52),
            new PaletteItemDef("▊  Barkod (Code128)",            "barcode",   "Barcode",  220,60),
            new PaletteItemDef("▦  QR Kod",                     "qr",        "QR",        90,90),
            new PaletteItemDef("₺  Yazıyla Tutar",               "moneywords","Label",    340,40),
            new PaletteItemDef("Σ  Toplam / Özet",               "summary",   "Label",    170,30),
            new PaletteItemDef("▤  KDV Özet Tablosu",            "kdvsummary","Table",    300,92),
            new PaletteItemDef("── İfade / Rapor ──",          "",          "separator",180,52),
            new PaletteItemDef("ƒx Formül Alanı",                "formula",   "Label",    180,30),
            new PaletteItemDef("⧉  Alt-Rapor",                   "subreport", "Frame",    260,90),
        };

        // ===== OBJECT TOOLBAR BUTTON HELPER =====
        private Button CreateToolButton(string content, string tip, Action onClick, double w = 30)
        {
            // FindResource throws if the "TbBtn" style cannot be found in the resource lookup.
            var b = new Button { Content = content, ToolTip = tip,
                Style = (Style)FindResource("TbBtn"), Margin = new Thickness(0, 0, 4, 4),
                Width = w, Height = 26, Padding = new Thickness(0) };
            // The handler discards the sender and event arguments and only invokes the supplied
            // action.
            b.Click += (_, _) => onClick();
            return b;
        }

        // ===== DESIGN SNAPSHOT =====
        private sealed class DesignSnapshot
        {
            /// <summary>
            /// Stores the page size together with the element list, so restoring a snapshot brings
            /// back both the layout and the page dimensions.
            /// </summary>
            public double PageW;
            public double PageH;
            public List<FormElement> Elements = new();
        }

        // ===== DB OBJECT RECORD =====
        private sealed class DbObj { public string Name = "", Db = "", Kind = ""; }
    }
}
