/*
 * A WPF form designer that turns palette entries into positioned form elements on DesignCanvas.
 * PaletteItem_MouseMove starts a drag that carries a PaletteItemDef. DesignCanvas_Drop snaps the
 * drop point, hands database drags to DesignCanvas_Drop_DB, and otherwise calls AddElement.
 * AddElement pushes an undo snapshot, builds a FormElement with defaults that depend on its type,
 * stores it in _elements, renders it and selects it. RenderElement replaces any earlier visual
 * with a bordered wrapper holding a preview, four hidden corner handles and, for bound elements, a
 * badge. The fields hold the shared drag, resize, zoom, page, undo/redo, selection and form-level
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace alvatix
{
    public partial class FormDesignerWindow : Window
    {
        // ── State ─────────────────────────────────────────────────────────────────
        private readonly List<FormElement> _elements = new();
        private FormElement? _selectedEl;
        private bool _isDragging, _isResizing;
        private Point _dragStart;
        private double _dragElX, _dragElY;
        /// <summary>
        /// Holds a corner code such as "nw" or "se", the same suffix AddResizeHandle writes into
        /// each handle's Tag.
        /// </summary>
        private string _resizeDir = "";
        private double _resizeStartW, _resizeStartH, _resizeStartX, _resizeStartY;
        private string _connectionString = "";
        private bool _gridEnabled = true;
        private double _zoom = 1.0;
        /// <summary>
        /// AddElement reads this and then increments it, so ids run "el1", "el2", "el3" in creation
        /// order.
        /// </summary>
        private int _idCounter = 1;
        // Kagit: A4 = 794x1123 @96dpi
        private double _pageWidth = 794, _pageHeight = 1123;
        // Arka plan gorseli
        private string? _bgImageBase64;
        private double _bgOpacity = 1.0;
        // Undo/Redo
        private readonly List<DesignSnapshot> _undo = new();
        private readonly List<DesignSnapshot> _redo = new();
        private bool _restoring = false;
        // Clipboard (copy/paste)
        private FormElement? _clipboard;
        private bool _pendingUndoPush = false;
        // Form-level settings (varsayilanlar)
        private string? _headerQuery;
        private bool _queryLocked = false;
        private List<FormParam> _parameters = new();
        private int _version = 1;
        private string? _watermark;
        private double _watermarkOpacity = 0.12;
        private string? _copyLabels;
        private double _pageMargin;
        // Selection state
        private readonly List<FormElement> _selection = new();
        private Dictionary<string, (double x,double y)>? _dragOrigins;
        // Paleet
        private PaletteItemDef? _dragPaletteItem;
        private const double GRID = 10;

        public FormDesignerWindow(string connectionString)
        {
            // InitializeComponent must run first, because BuildFieldsPalette and DrawGridLines use
            // controls declared in XAML.
            InitializeComponent();
            _connectionString = connectionString;
            BuildFieldsPalette();
            DrawGridLines();
        }

        // ── Palette ───────────────────────────────────────────────────────────────
        void BuildFieldsPalette()
        {
            // Clearing first means a rebuild replaces the palette instead of adding a second copy
            // of every entry.
            FieldsPalette.Children.Clear();
            foreach (var d in PaletteDefs)
            {
                // A separator entry becomes a plain grey heading with no Tag and no MouseMove
                // handler, so it can never start a drag; continue skips the border built for real
                // items.
                if (d.Kind == "separator")
                {
                    FieldsPalette.Children.Add(new TextBlock
                    {
                        Text = d.Label,
                        Foreground = new SolidColorBrush(Color.FromRgb(136,146,164)),
                        FontSize = 9, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0,8,0,4),
                    });
                    continue;
                }

                // Tag = d keeps the definition on the visual, so PaletteItem_MouseMove gets it
                // back from the sender without a lookup.
                var border = new Border
                {
                    Background      = new SolidColorBrush(Color.FromRgb(37,40,54)),
                    BorderBrush     = new SolidColorBrush(Color.FromRgb(42,45,62)),
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(6),
                    Padding         = new Thickness(8,6,8,6),
                    Margin          = new Thickness(0,0,0,4),
                    Cursor          = Cursors.Hand,
                    Tag             = d,
                };
                var label = new TextBlock { Text = d.Label, Foreground = new SolidColorBrush(Color.FromRgb(226,232,240)), FontSize = 12 };
                border.Child = label;
                // Hover only switches between two fixed shades, and MouseLeave restores exactly
                // the starting background.
                border.MouseEnter += (_,_) => border.Background = new SolidColorBrush(Color.FromRgb(42,45,62));
                border.MouseLeave += (_,_) => border.Background = new SolidColorBrush(Color.FromRgb(37,40,54));
                // The drag starts from MouseMove, not MouseDown, and only while the left button is
                // held (see the guard in the handler).
                border.MouseMove  += PaletteItem_MouseMove;

                FieldsPalette.Children.Add(border);
            }
        }

        void PaletteItem_MouseMove(object sender, MouseEventArgs e)
        {
            // Each guard returns silently: no pressed button, a sender that is not a Border, or a
            // Tag that is not a PaletteItemDef all mean no drag.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (sender is not Border b) return;
            if (b.Tag is not PaletteItemDef d) return;
            // The item is stored before DoDragDrop, which blocks until the drop finishes, so
            // DesignCanvas_Drop can fall back to it.
            _dragPaletteItem = d;
            // Data objesi olarak paleti tasi
            DragDrop.DoDragDrop(b, d, DragDropEffects.Copy);
        }

        void DesignCanvas_DragOver(object sender, DragEventArgs e)
        {
            // Copy is accepted for any payload here; DesignCanvas_Drop decides what the data is
            // and ignores what it cannot use.
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        void DesignCanvas_Drop(object sender, DragEventArgs e)
        {
            // The position is relative to DesignCanvas; x and y are snapped copies, while the
            // database branch receives the raw point p.
            var p = e.GetPosition(DesignCanvas);
            double x = Snap(p.X), y = Snap(p.Y);

            // Veritabani tablo/kolon surukleme durumu
            if (e.Data.GetDataPresent(typeof(DBColDrag)) || e.Data.GetDataPresent(typeof(DBTableDrag)))
            {
                // Database column and table drags are checked before palette items, so they take
                // priority and return early.
                DesignCanvas_Drop_DB(e, p);
                return;
            }

            // Paleteden surukleme
            PaletteItemDef? def = null;
            // The data object's own PaletteItemDef wins; the stored _dragPaletteItem is used only
            // when the data carries none.
            if (e.Data.GetData(typeof(PaletteItemDef)) is PaletteItemDef fromData)
                def = fromData;
            else if (_dragPaletteItem != null)
                def = _dragPaletteItem;

            // Both the no-definition case and a separator end the drop without adding anything and
            // leave _dragPaletteItem as it was.
            if (def == null || def.Kind == "separator") return;

            // The label has its symbol prefix removed, binding and table stay null, and the size
            // comes from the palette definition, not from AddElement's 180x52 defaults.
            AddElement(def.FieldType, x, y,
                CleanPaletteLabel(def.Label), null, null,
                def.DefaultW, def.DefaultH);
            _dragPaletteItem = null;
        }

        void AddElement(string fieldType, double x, double y, string label,
            string? binding, string? bindTable, double w = 180, double h = 52)
        {
            // The snapshot is taken before the element exists, so one undo removes the new element
            // again.
            PushUndo();
            // Only headers start at size 20 and bold; every other type starts at 12, normal
            // weight, black on transparent.
            var el = new FormElement
            {
                Id          = "el" + _idCounter++,
                FieldType   = fieldType,
                X = x, Y = y, W = w, H = h,
                Label       = label,
                Binding     = binding,
                BindTable   = bindTable,
                FontSize    = fieldType == "header" ? 20 : 12,
                Bold        = fieldType == "header",
                FontWeight  = fieldType == "header" ? FontWeights.Bold : FontWeights.Normal,
                ForeColor   = Colors.Black,
                BgColor     = Colors.Transparent,
            };
            // Varsayilan kisa deger
            if (binding == null)
            {
                // Only unbound barcode and qr elements get sample content, so the preview has
                // something to draw; bound ones keep the given label.
                if (fieldType == "barcode") el.Label = "1234567890128";
                else if (fieldType == "qr") el.Label = "https://alvatix.com";
            }
            // ??= sets the column list only if TableColumns is still null after construction; the
            // names are comma-separated to match the Split(',') in MakeTable.
            if (fieldType == "table") { el.RowCount = 3; el.TableColumns ??= "Kod,Açıklama,Miktar,Fiyat,Tutar"; }
            // A summary starts as a bold, right-aligned money value.
            if (fieldType == "summary") { el.Format = "money"; el.Bold = true; el.TextAlign = "right"; }
            if (fieldType == "moneywords") { el.Italic = true; }
            // The order matters: the element goes into the list, then gets a visual, and only then
            // is selected, so SelectElement finds a rendered visual.
            _elements.Add(el);
            RenderElement(el);
            SelectElement(el);
        }

        // Paleta etiketlerinden emoji/sembol prefiksini ayir
        static string CleanPaletteLabel(string label)
        {
            // "📅 Tarih" -> "Tarih"; "▦ Tablo" -> "Tablo"
            int sp = label.IndexOf(' ');
            // sp <= 0 covers both no space (-1) and a leading space (0), which return the label
            // unchanged; "▦ Tablo" has its space at 1 and gives "Tablo", and TrimStart turns "A
            // B" into "B".
            if (sp <= 0) return label;
            return label.Substring(sp + 1).TrimStart();
        }

        /// <summary>
        /// The visual is only a view: the wrapper gets a minimum of 40x16 for hit-testing (an
        /// element with W = 20 draws 40 wide) but el.W and el.H stay unchanged, and Tag = el.Id
        /// links the visual back to its element.
        /// </summary>
        void RenderElement(FormElement el)
        {
            // Var olanı (çerçeve ve rozet) kaldır
            RemoveVisual(el);

            // Wrapper border (tıklama/drag için)
            var elBorder = new Border
            {
                Tag         = el.Id,
                Width       = Math.Max(40, el.W),
                Height      = Math.Max(16, el.H),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(204,204,204)),
                CornerRadius= new CornerRadius(3),
                Background  = el.BgColor == Colors.Transparent ? Brushes.Transparent : new SolidColorBrush(el.BgColor),
                Cursor      = Cursors.SizeAll,
                Padding     = new Thickness(2),
            };

            // Gerçek Output render edilir (tasarim preview = cikti birebiri)
            System.Windows.UIElement inner = el.FieldType switch {
                "text"    => MakeInputField(el, "Metin giriniz"),
                "number"  => MakeInputField(el, "Sayı giriniz"),
                "date"    => MakeDateField(el),
                "textarea"=> MakeTextArea(el),
                "select"  => MakeComboField(el),
                "checkbox"=> MakeCheckBox(el),
                "header"  => MakeHeader(el),
                "statictext" => MakeStaticText(el),
                "hr"      => MakeHR(el),
                "image"   => MakeImagePlaceholder(el),
                "moneywords" or "kdvsummary" or "qr" or "table"
                           or "barcode" or "summary"
                           or "formula" or "subreport" => FormOutputRenderer.BuildElement(el),
                _          => MakeInputField(el, el.Label)
            };

            // Select/resize handles overlay
            var wrapper = new Grid();
            // inner comes from the switch above: simple input kinds use the local mock-ups here,
            // computed kinds go to FormOutputRenderer.BuildElement, and an unknown type falls back
            // to an input field showing el.Label as its placeholder.
            wrapper.Children.Add(inner);
            // All four handles start collapsed, and each cursor's diagonal matches its corner: nw
            // and se resize along NWSE, ne and sw along NESW.
            AddResizeHandle(wrapper, HorizontalAlignment.Left,   VerticalAlignment.Top,    Cursors.SizeNWSE, "nw");
            AddResizeHandle(wrapper, HorizontalAlignment.Right,  VerticalAlignment.Top,    Cursors.SizeNESW, "ne");
            AddResizeHandle(wrapper, HorizontalAlignment.Left,   VerticalAlignment.Bottom, Cursors.SizeNESW, "sw");
            AddResizeHandle(wrapper, HorizontalAlignment.Right,  VerticalAlignment.Bottom, Cursors.SizeNWSE, "se");
            elBorder.Child = wrapper;

            // The border is placed from the element's stored X and Y, not from the clamped width.
            Canvas.SetLeft(elBorder, el.X);
            Canvas.SetTop(elBorder,  el.Y);

            // Binding badge
            if (el.Binding != null)
            {
                // The badge is a separate canvas child, not part of elBorder, and is found by its
                // own Tag of el.Id + "_badge"; it sits 120 to the left of the right edge and 16
                // above, so X=100, W=180, Y=50 puts it at (160, 34).
                var badge = new Border
                {
                    Background  = new SolidColorBrush(Color.FromRgb(108,99,255)),
                    CornerRadius= new CornerRadius(3),
                    Padding     = new Thickness(3,1,3,1),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment   = VerticalAlignment.Top,
                    Margin      = new Thickness(0,-14,0,0),
                    Tag         = el.Id + "_badge"
                };
                // The text joins table and field with a middle dot; a null BindTable leaves
                // nothing before the dot.
                badge.Child = new TextBlock { Text = "🔗 " + el.BindTable + "·" + el.Binding, Foreground = Brushes.White, FontSize = 8 };
                Canvas.SetLeft(badge, el.X + el.W - 120);
                Canvas.SetTop(badge,  el.Y - 16);
                DesignCanvas.Children.Add(badge);
            }

            // Clicks on the corner handles bubble up to these border handlers, because the handles
            // sit inside the border.
            elBorder.MouseLeftButtonDown += El_MouseDown;
            elBorder.MouseLeftButtonUp   += El_MouseUp;
            // The border is added after the badge, so it draws on top of the badge wherever the
            // two overlap.
            DesignCanvas.Children.Add(elBorder);
            // Runs after the visual is on the canvas, so the new handles get the right visibility
            // for the current selection.
            UpdateSelectionVisuals();
        }

        // Köşe tutamacı: Tag "_resizer_<yön>" — El_MouseDown yönü son '_' sonrasından okur,
        // UpdateSelectionVisuals yalnız tek seçili öğede gösterir.
        void AddResizeHandle(Grid wrapper, HorizontalAlignment h, VerticalAlignment v, Cursor cursor, string dir)
        {
            // An 8x8 square with Margin -4 is centred on the wrapper's corner, half inside and
            // half outside.
            wrapper.Children.Add(new Border
            {
                Width = 8, Height = 8,
                Background = new SolidColorBrush(Color.FromRgb(108,99,255)),
                BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
                HorizontalAlignment = h, VerticalAlignment = v,
                Margin = new Thickness(-4),
                Cursor = cursor,
                Tag = "_resizer_" + dir,
                Visibility = Visibility.Collapsed,
            });
        }

        /// <summary>
        /// A caption plus a framed box; the caption gets " *" when Required, and the box is W-8 by
        /// H-18 with floors of 0 and 10, so the default 180x52 gives a 172x34 box.
        /// </summary>
        UIElement MakeInputField(FormElement el, string placeholder)
        {
            var sp = new StackPanel();
            // A bound field shows "[binding]" in the accent colour; an unbound one shows the
            // placeholder in grey.
            sp.Children.Add(new TextBlock { Text = el.Label + (el.Required ? " *" : ""), FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0,0,0,2) });
            sp.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(204,204,204)), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(4,3,4,3), Width = Math.Max(0, el.W-8), Height = Math.Max(10, el.H-18), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = el.Binding != null ? "[" + el.Binding + "]" : placeholder, FontSize = el.FontSize, Foreground = el.Binding != null ? new SolidColorBrush(Color.FromRgb(108,99,255)) : Brushes.Gray },
            });
            return sp;
        }

        /// <summary>
        /// Same layout as MakeInputField, but with no Required marker, and the bound name is shown
        /// in grey like the date placeholder.
        /// </summary>
        UIElement MakeDateField(FormElement el)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = el.Label, FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0,0,0,2) });
            sp.Children.Add(new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(4,3,4,3), Width=Math.Max(0,el.W-8), Height=Math.Max(10,el.H-18), HorizontalAlignment=HorizontalAlignment.Left,
                Child = new TextBlock { Text = el.Binding != null ? "[" + el.Binding + "]" : "📅 gg.aa.yyyy", FontSize = el.FontSize, Foreground = Brushes.Gray } });
            return sp;
        }

        /// <summary>
        /// Same box sizing as the input field, but the text wraps inside it.
        /// </summary>
        UIElement MakeTextArea(FormElement el)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = el.Label, FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0,0,0,2) });
            sp.Children.Add(new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(4,3,4,3), Width=Math.Max(0,el.W-8), Height=Math.Max(10,el.H-18), HorizontalAlignment=HorizontalAlignment.Left,
                Child = new TextBlock { Text = el.Binding != null ? "[" + el.Binding + "]" : "...", FontSize = el.FontSize, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap } });
            return sp;
        }

        /// <summary>
        /// Draws a closed dropdown; a bound element shows its binding name in place of the prompt
        /// text.
        /// </summary>
        UIElement MakeComboField(FormElement el)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = el.Label, FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0,0,0,2) });
            sp.Children.Add(new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(4,3,4,3), Width=Math.Max(0,el.W-8), Height=Math.Max(10,el.H-18), HorizontalAlignment=HorizontalAlignment.Left,
                Child = new TextBlock { Text = el.Binding != null ? "[" + el.Binding + "]" : "▼ Seçiniz...", FontSize = el.FontSize, Foreground = Brushes.Gray } });
            return sp;
        }

        /// <summary>
        /// An empty 16px square with the label beside it; Binding and size are not used here.
        /// </summary>
        UIElement MakeCheckBox(FormElement el)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new Border { Width = 16, Height = 16, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Margin = new Thickness(0,0,6,0) });
            sp.Children.Add(new TextBlock { Text = el.Label, FontSize = el.FontSize, Foreground = Brushes.Black });
            return sp;
        }

        UIElement MakeHeader(FormElement el)
        {
            // Bound headers show the text from FormOutputRenderer.DesignBoundText; unbound ones
            // show the label.
            var tb = new TextBlock { Text = el.Binding != null
                                              ? FormOutputRenderer.DesignBoundText(el)
                                              : el.Label, TextWrapping = TextWrapping.Wrap };
            // Headers start with Bold set (AddElement), so the element's own style decides.
            FormOutputRenderer.StyleText(tb, el);
            return tb;
        }

        UIElement MakeStaticText(FormElement el)
        {
            var tb = new TextBlock { Text = el.Binding != null
                                              ? FormOutputRenderer.DesignBoundText(el)
                                              : el.Label, TextWrapping = TextWrapping.Wrap };
            // Font, colour and alignment come from the element through
            // FormOutputRenderer.StyleText, the same as for headers.
            FormOutputRenderer.StyleText(tb, el);
            return tb;
        }

        /// <summary>
        /// A 1px line drawn 6 units from the top, spanning the element's full stored width W.
        /// </summary>
        UIElement MakeHR(FormElement el)
        {
            // 2D ayirici/cizgi: ustten 1px
            return new System.Windows.Shapes.Line {
                X1 = 0, Y1 = 6, X2 = el.W, Y2 = 6,
                Stroke = new SolidColorBrush(Color.FromRgb(204,204,204)), StrokeThickness = 1
            };
        }

        /// <summary>
        /// Image preview is built entirely by FormOutputRenderer.BuildImage.
        /// </summary>
        UIElement MakeImagePlaceholder(FormElement el)
            => FormOutputRenderer.BuildImage(el);

        /// <summary>
        /// A 24-unit header row and a single empty 20-unit body row, whatever RowCount is, with one
        /// equal-width column per name.
        /// </summary>
        UIElement MakeTable(FormElement el)
        {
            // Kolon başlığı + satırlar
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = el.Label, FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0,0,0,2) });
            var grid = new Grid { Width = el.W - 4, HorizontalAlignment = HorizontalAlignment.Left };
            // The names are split without trimming; each is trimmed only when it is written into a
            // header cell.
            var cols = (el.TableColumns ?? "Kolon1,Kolon2,Kolon3").Split(',');
            foreach (var _ in cols) grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            // For column i, a shaded header cell goes into row 0 and an empty bordered cell into
            // row 1.
            for (int i=0; i<cols.Length; i++)
            {
                var hdr = new Border { Background = new SolidColorBrush(Color.FromRgb(245,245,245)), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(4,2,4,2),
                    Child = new TextBlock { Text = cols[i].Trim(), FontSize = 10, FontWeight = FontWeights.SemiBold } };
                Grid.SetColumn(hdr,i); Grid.SetRow(hdr,0);
                grid.Children.Add(hdr);
                var cell = new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(4,2,4,2) };
                Grid.SetColumn(cell,i); Grid.SetRow(cell,1);
                grid.Children.Add(cell);
            }
            sp.Children.Add(grid);
            return sp;
        }
    }
}
