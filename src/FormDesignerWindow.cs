/*
 * Handles mouse interaction, selection, layer order, locking and group alignment for elements on
 * the design canvas. Pressing an element's Border decides between a resize from a handle and a
 * body drag, records start positions and captures the mouse. Canvas mouse-move then applies the
 * offset from `_dragStart`, either to every snapshotted element or to the one selected element's
 * bounds, and mouse-up clears the flags. `_selection` and `_selectedEl` are shared state: most
 * operations refresh borders through UpdateSelectionVisuals and then pick the multi-element panel
 * or the single-element properties panel by selection count. Edits call PushUndo before changing
 * geometry, and drags put off that push until the pointer has really moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace alvatix;

public partial class FormDesignerWindow : Window
{
    #region Multi-Select + Undo + Keyboard + Alignment

    // ── Mouse down ──────────────────────────────────────────────

    void El_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Element visuals are Borders whose Tag holds the element Id, and a Tag with no matching
        // element ends the handler.
        if (sender is not Border b) return;
        string id = b.Tag?.ToString() ?? "";
        var el = _elements.FirstOrDefault(x => x.Id == id);
        if (el == null) return;

        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // resizer handle?
        string? resDir = null;
        // Resizer handles carry tags containing "_resizer_", and the direction is the text after
        // the last underscore (a tag ending "_resizer_se" gives "se"), which the move handler
        // tests letter by letter.
        if (e.OriginalSource is Border src &&
            (src.Tag?.ToString()?.Contains("_resizer_") ?? false))
            resDir = src.Tag.ToString()!.Split('_').Last();

        // Shift-click only toggles membership and starts no drag or resize.
        if (shift)
        { ToggleInSelection(el); e.Handled = true; return; }

        // Pressing an element that is already in a group keeps the whole group selected, so the
        // group can be dragged together.
        if (!_selection.Contains(el)) SelectElement(el);
        // A locked element can still be selected but is never moved or resized from here.
        if (el.Locked) { e.Handled = true; return; }

        // Resizing needs exactly one selected element; with a group, pressing a handle falls
        // through to a group drag.
        if (resDir != null && _selection.Count == 1)
        {
            _isResizing = true; _isDragging = false;
            _resizeDir = resDir;
            _resizeStartW = el.W; _resizeStartH = el.H;
            _resizeStartX = el.X; _resizeStartY = el.Y;
        }
        else
        {
            // Locked members are left out of the snapshot, so they stay in place while the rest of
            // the group moves.
            _isDragging = true; _isResizing = false;
            // snapshot all selected element positions for group move
            _dragOrigins = _selection
                .Where(x => !x.Locked)
                .ToDictionary(x => x.Id, x => (x.X, x.Y));
        }

        // The undo snapshot waits for real movement, so a plain click adds no undo entry.
        _pendingUndoPush = true;
        _dragStart = e.GetPosition(DesignCanvas);
        _dragElX = el.X; _dragElY = el.Y;
        // Capture keeps move and up events coming to this element when a fast drag leaves its
        // bounds.
        b.CaptureMouse();
        e.Handled = true;
    }

    void DesignCanvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only presses on the bare canvas clear the selection; element presses are marked handled
        // in El_MouseDown.
        if (e.Source == DesignCanvas)
            SelectElement(null);
    }

    void DesignCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_selectedEl == null) return;
        Point pos = e.GetPosition(DesignCanvas);
        // Offsets are always taken from the press point rather than added up per event, so each
        // position is recomputed from its origin and snapping does not drift.
        double dx = pos.X - _dragStart.X, dy = pos.Y - _dragStart.Y;

        // Movement of more than one unit on either axis counts as a real edit, and the flag makes
        // the push happen once per gesture.
        if ((_isDragging || _isResizing) && _pendingUndoPush)
            if (Math.Abs(dx) > 1 || Math.Abs(dy) > 1) { PushUndo(); _pendingUndoPush = false; }

        if (_isDragging)
        {
            if (_dragOrigins != null && _dragOrigins.Count > 0)
            {
                foreach (var el in _elements)
                    if (_dragOrigins.TryGetValue(el.Id, out var o))
                    {
                        // Positions are clamped at zero before snapping; an origin X of 10 with dx
                        // −25 gives max(0, −15) = 0.
                        el.X = Snap(Math.Max(0, o.Item1 + dx));
                        el.Y = Snap(Math.Max(0, o.Item2 + dy));
                        MoveElement(el);
                    }
                // The position fields show the primary element even during a group move.
                UpdateXYProps(_selectedEl.X, _selectedEl.Y);
            }
        }
        else if (_isResizing)
        {
            double nw = _resizeStartW, nh = _resizeStartH, nx = _resizeStartX, ny = _resizeStartY;
            // East and south edges just grow by the offset, with a minimum of 40 wide and 20 high.
            if (_resizeDir!.Contains("e")) nw = Snap(Math.Max(40, _resizeStartW + dx));
            if (_resizeDir.Contains("s")) nh = Snap(Math.Max(20, _resizeStartH + dy));
            if (_resizeDir.Contains("w"))
            {
                double maxDx = _resizeStartW - 40;         // genişlik minimumuna ulaşma
                // The west edge moves X and width in opposite directions so the right edge stays
                // put; with X 100, W 150 and dx 200, dx is capped at 110, giving W 40 and X 210.
                double clampedDx = Snap(Math.Min(dx, maxDx));
                nw = _resizeStartW - clampedDx;
                nx = _resizeStartX + clampedDx;
            }
            if (_resizeDir.Contains("n"))
            {
                // Same rule for the north edge, with the 20 minimum height keeping the bottom edge
                // fixed.
                double maxDy = _resizeStartH - 20;
                double clampedDy = Snap(Math.Min(dy, maxDy));
                nh = _resizeStartH - clampedDy;
                ny = _resizeStartY + clampedDy;
            }
            _selectedEl.X = nx; _selectedEl.Y = ny;
            _selectedEl.W = nw; _selectedEl.H = nh;

            // The element is rendered again for its new size before its position is set.
            RenderElement(_selectedEl);
            MoveElement(_selectedEl);
            UpdateXYProps(_selectedEl.X, _selectedEl.Y);
        }
    }

    void DesignCanvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends both drag and resize; the handler does not know which Border holds capture, so it
        // scans the canvas for it.
        if (_isDragging || _isResizing)
        {
            _isDragging = false;
            _isResizing = false;
            _dragOrigins = null;

            // Primary element'in capture'ını serbest bırak
            foreach (Border b in DesignCanvas.Children.OfType<Border>())
                if (b.IsMouseCaptured) { b.ReleaseMouseCapture(); break; }
        }
    }

    void El_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends only a drag; a resize is finished by the canvas handler.
        if (_isDragging)
        {
            _isDragging = false;
            _dragOrigins = null;
            if (sender is Border b) b.ReleaseMouseCapture();
        }
    }

    // ── Move / Render ───────────────────────────────────────────

    void MoveElement(FormElement el)
    {
        // The element's Border and its badge are found by Tag; the badge sits 120 left of the
        // right edge and 16 above the top, so X 50, W 200, Y 30 puts it at (130, 14).
        var visual = DesignCanvas.Children.OfType<Border>()
            .FirstOrDefault(b => b.Tag?.ToString() == el.Id);
        if (visual != null)
        {
            Canvas.SetLeft(visual, el.X);
            Canvas.SetTop(visual, el.Y);
        }
        var badge = DesignCanvas.Children.OfType<Border>()
            .FirstOrDefault(b => b.Tag?.ToString() == el.Id + "_badge");
        if (badge != null)
        {
            Canvas.SetLeft(badge, el.X + el.W - 120);
            Canvas.SetTop(badge, el.Y - 16);
        }
    }

    // ── Selection ───────────────────────────────────────────────

    void SelectElement(FormElement? el)
    {
        // Replaces the whole selection with one element, and null clears it.
        _selection.Clear();
        if (el != null) _selection.Add(el);
        _selectedEl = el;
        UpdateSelectionVisuals();
        BuildPropertiesPanel(el);
    }

    void ToggleInSelection(FormElement el)
    {
        if (_selection.Contains(el)) _selection.Remove(el);
        else _selection.Add(el);
        // The last member becomes the primary element, or null once the toggle has emptied the
        // selection.
        _selectedEl = _selection.LastOrDefault();
        UpdateSelectionVisuals();
        if (_selection.Count > 1) BuildMultiPanel();
        else BuildPropertiesPanel(_selectedEl);   // always fires when count==1 or 0
    }

    void SelectAll()
    {
        _selection.Clear();
        _selection.AddRange(_elements);
        _selectedEl = _selection.LastOrDefault();
        UpdateSelectionVisuals();
        if (_selection.Count > 1) BuildMultiPanel();
        else BuildPropertiesPanel(_selectedEl);   // always fires when count==1 or 0
    }

    void UpdateSelectionVisuals()
    {
        // Only Borders whose Tag matches an element Id are styled, which skips badges and other
        // canvas children.
        foreach (Border b in DesignCanvas.Children.OfType<Border>()
            .Where(b => _elements.Any(e => e.Id == b.Tag?.ToString())))
        {
            var el = _elements.FirstOrDefault(e => e.Id == b.Tag?.ToString());
            bool sel = el != null && _selection.Contains(el);
            // Selected wins over locked, so a locked element shows the selection colour while
            // selected.
            var col = sel ? Color.FromRgb(108, 99, 255)
                     : (el != null && el.Locked) ? Color.FromRgb(224, 138, 62)
                     : Color.FromRgb(204, 204, 204);
            b.BorderBrush = new SolidColorBrush(col);
            b.BorderThickness = new Thickness(sel ? 2 : 1);

            // resizer'ları göster/gizle
            if (b.Child is Grid g)
                foreach (Border child in g.Children.OfType<Border>())
                    if (child.Tag?.ToString()?.Contains("_resizer_") == true)
                        child.Visibility = sel && _selection.Count == 1
                            ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // ── Layer ordering ──────────────────────────────────────────

    void BringToFront()
    {
        PushUndo();
        // A copy is taken because the selection list is filled again after the canvas rebuild.
        var ordered = _selection.ToList();
        // Removing and appending moves each selected element to the end of `_elements` in its
        // selection order, and the canvas is rebuilt from that order.
        foreach (var el in ordered) { _elements.Remove(el); _elements.Add(el); }
        RebuildCanvas();
        // re-select after rebuild
        _selection.AddRange(ordered);
        _selectedEl = ordered.Count > 0 ? ordered[^1] : null;
        UpdateSelectionVisuals();
        if (_selection.Count > 1) BuildMultiPanel();
        else BuildPropertiesPanel(_selectedEl);
    }

    void SendToBack()
    {
        PushUndo();
        var ordered = _selection.ToList();
        // Going backwards while inserting at index 0 keeps selection order at the front; selection
        // [A,B] in [X,A,Y,B] gives [B,X,A,Y] and then [A,B,X,Y].
        for (int i = ordered.Count - 1; i >= 0; i--)
        { _elements.Remove(ordered[i]); _elements.Insert(0, ordered[i]); }
        RebuildCanvas();
        _selection.AddRange(ordered);
        _selectedEl = ordered.Count > 0 ? ordered[^1] : null;
        UpdateSelectionVisuals();
        if (_selection.Count > 1) BuildMultiPanel();
        else BuildPropertiesPanel(_selectedEl);
    }

    void ToggleLockSelection()
    {
        if (_selection.Count == 0) return;
        PushUndo();
        // If any selected element is unlocked, all become locked; they are unlocked only when all
        // were locked.
        bool anyUnlocked = _selection.Any(x => !x.Locked);
        foreach (var el in _selection) el.Locked = anyUnlocked;
        UpdateSelectionVisuals();
        if (_selection.Count > 1) BuildMultiPanel();
        else BuildPropertiesPanel(_selectedEl);
    }

    // ── Multi-Align & Distribute ─────────────────────────────────

    void AlignMulti(string mode)
    {
        // With fewer than two elements, alignment falls back to AlignSelected.
        if (_selection.Count < 2) { AlignSelected(mode); return; }
        PushUndo();
        // Targets come from the group's bounding box; for "right" with right edges at 120 and 200,
        // an element of width 50 gets X 150.
        double minX = _selection.Min(e => e.X), maxX = _selection.Max(e => e.X + e.W);
        double minY = _selection.Min(e => e.Y), maxY = _selection.Max(e => e.Y + e.H);
        foreach (var el in _selection)
        {
            switch (mode)
            {
                case "left": el.X = minX; break;
                case "right": el.X = maxX - el.W; break;
                case "hcenter": el.X = (minX + maxX) / 2 - el.W / 2; break;
                case "top": el.Y = minY; break;
                case "bottom": el.Y = maxY - el.H; break;
                case "vcenter": el.Y = (minY + maxY) / 2 - el.H / 2; break;
            }
            // Both axes are snapped for every element, even the axis the mode leaves alone or when
            // the mode matches no case.
            el.X = Snap(el.X); el.Y = Snap(el.Y); MoveElement(el);
        }
    }

    void DistributeMulti(bool horizontal)
    {
        // At least three are needed because the two outer elements stay fixed.
        if (_selection.Count < 3) return;
        PushUndo();
        var sorted = horizontal
            ? _selection.OrderBy(e => e.X + e.W / 2).ToList()
            : _selection.OrderBy(e => e.Y + e.H / 2).ToList();
        // The outer centres are kept and the inner centres are spaced evenly between them; centres
        // 0 and 100 with three elements give an interval of 50 and a middle centre at 50.
        double first = horizontal ? sorted[0].X + sorted[0].W / 2 : sorted[0].Y + sorted[0].H / 2;
        double last = horizontal ? sorted[^1].X + sorted[^1].W / 2 : sorted[^1].Y + sorted[^1].H / 2;
        double interval = (last - first) / (sorted.Count - 1);
        for (int i = 1; i < sorted.Count - 1; i++)
        {
            double target = first + interval * i;
            if (horizontal) sorted[i].X = Snap(target - sorted[i].W / 2);
            else sorted[i].Y = Snap(target - sorted[i].H / 2);
            MoveElement(sorted[i]);
        }
    }

    // ── Panel ───────────────────────────────────────────────────

    void BuildMultiPanel()
    {
        // The panel is rebuilt from scratch on each call, so counts and the lock label show the
        // current state.
        PropertiesPanel.Children.Clear();
        TxtNoSelection.Visibility = Visibility.Collapsed;
        PropertiesPanel.Children.Add(new TextBlock { Text = $"◈ {_selection.Count} öğe seçili", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)), Margin = new Thickness(0, 4, 0, 2) });
        PropertiesPanel.Children.Add(new TextBlock { Text = "Shift+tık ile ekle/çıkar", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164)), Margin = new Thickness(0, 0, 0, 4) });

        void Section(string t) => PropertiesPanel.Children.Add(new TextBlock
        { Text = t, FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(136, 146, 164)), Margin = new Thickness(0, 10, 0, 4) });

        Section("↔ BİRBİRİNE HİZALA");
        var alignRow = new WrapPanel();
        alignRow.Children.Add(CreateToolButton("⇤", "Sola", () => AlignMulti("left"), 30));
        alignRow.Children.Add(CreateToolButton("⇔", "Yatay ortala", () => AlignMulti("hcenter"), 30));
        alignRow.Children.Add(CreateToolButton("⇥", "Sağa", () => AlignMulti("right"), 30));
        alignRow.Children.Add(CreateToolButton("⤒", "Üste", () => AlignMulti("top"), 30));
        alignRow.Children.Add(CreateToolButton("↕", "Dikey ortala", () => AlignMulti("vcenter"), 30));
        alignRow.Children.Add(CreateToolButton("⤓", "Alta", () => AlignMulti("bottom"), 30));
        PropertiesPanel.Children.Add(alignRow);

        Section("⇹ EŞİT DAĞIT (3+ öğe)");
        var distRow = new WrapPanel();
        distRow.Children.Add(CreateToolButton("↔ Yatay", "Yatay eşit dağıt", () => DistributeMulti(true), 78));
        distRow.Children.Add(CreateToolButton("↕ Dikey", "Dikey eşit dağıt", () => DistributeMulti(false), 78));
        PropertiesPanel.Children.Add(distRow);

        Section("⬍ KATMAN / KİLİT");
        var layerRow = new WrapPanel();
        layerRow.Children.Add(CreateToolButton("Öne Al", "En öne getir", BringToFront, 66));
        layerRow.Children.Add(CreateToolButton("Arkaya", "En arkaya gönder", SendToBack, 66));
        // The label follows the same any-unlocked rule as ToggleLockSelection.
        layerRow.Children.Add(CreateToolButton(_selection.Any(x => !x.Locked) ? "🔒 Kilitle" : "🔓 Aç", "Kilitle / kilidi aç", ToggleLockSelection, 86));
        PropertiesPanel.Children.Add(layerRow);

        // Delete
        var del = new Button { Content = "🗑 Seçilenleri Sil", Style = (Style)FindResource("TbBtnDanger"), Margin = new Thickness(0, 12, 0, 0) };
        // Delete acts on the whole selection, not only the primary element.
        del.Click += (_, _) => DeleteSelection();
        PropertiesPanel.Children.Add(del);
    }

    #endregion
}
