/*
 * Draws a scrollable grid of selectable tiles over a list of items and tracks one selected index.
 * Tile size depends on whether the list is live, and the column count, tile rectangles and scroll
 * range are all derived from that size, the client width and the scroll bar's value. Reset must be
 * called with a list before keys or clicks do anything useful. Keys, clicks and the wheel funnel
 * through SelectAt or ScrollTo, which keep the selection in range and the scroll value clamped,
 * then repaint. Painting walks only the rows in view and asks the host's delegates and artwork
 * store how each tile looks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The browser's tile grid: wide channel tiles for live TV, poster tiles for films and series.
/// </summary>
internal sealed class Gallery : Control {
    const int Gap = 10;
    readonly VScrollBar bar = new VScrollBar { Dock = DockStyle.Right };
    List<Item> items = new List<Item>();
    bool live;
    int selected = -1;

    /// <summary>
    /// Both delegates default to returning false, so a host can leave them unset and get no locks
    /// or stars.
    /// </summary>
    public Func<Item, bool> Locked = delegate { return false; }, Starred = delegate { return false; };
    public ArtworkStore Art;
    /// <summary>
    /// Selection fires when the current item changes, Activate on Enter and FullActivate on a
    /// double click.
    /// </summary>
    public event Action Selection, Activate, FullActivate;
    /// <summary>
    /// Null both before the first Reset and when the list is empty, since selected is then -1.
    /// </summary>
    public Item Current { get { return selected >= 0 && selected < items.Count ? items[selected] : null; } }

    public Gallery() {
        DoubleBuffered = true; TabStop = true; BackColor = Color.FromArgb(23, 21, 25);
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        bar.Scroll += delegate { Invalidate(); };
        Controls.Add(bar);
    }
    Size Tile { get { return live ? new Size(230, 96) : new Size(150, 262); } }
    /// <summary>
    /// With a client width of 1000 and a 17-pixel bar, posters give (1000 - 17 - 10) / 160 = 6
    /// columns and live tiles 973 / 240 = 4; a very narrow control still gets one.
    /// </summary>
    int Columns { get { return Math.Max(1, (ClientSize.Width - bar.Width - Gap) / (Tile.Width + Gap)); } }
    int Offset { get { return bar.Value; } }
    Rectangle TileBounds(int index) {
        // Position is row-major: with 6 poster columns, index 7 sits at x = 10 + 1 * 160 = 170 and
        // y = 10 + 1 * 272 - Offset, so rectangles are in view coordinates.
        return new Rectangle(Gap + index % Columns * (Tile.Width + Gap), Gap + index / Columns * (Tile.Height + Gap) - Offset, Tile.Width, Tile.Height);
    }

    /// <summary>
    /// Shows these items from the top with the first one selected.
    /// </summary>
    public void Reset(List<Item> items, bool live) {
        // The list is held, not copied, so later changes to it by the caller show on the next
        // repaint.
        this.items = items; this.live = live; selected = items.Count > 0 ? 0 : -1;
        // Arrange runs first so the scroll range fits the new list before the value is reset to
        // the top.
        Arrange(); bar.Value = 0; Invalidate();
        if (Selection != null) Selection();
    }
    public void SelectAt(int index) {
        if (items.Count == 0) return;
        // Out-of-range indexes from arrow and page keys are clamped here, so callers can step past
        // either end freely.
        index = Math.Max(0, Math.Min(items.Count - 1, index));
        // Reselecting the current tile neither scrolls nor raises Selection.
        if (index == selected) return;
        selected = index;
        // Scrolls just far enough that the whole tile is in view.
        Rectangle tile = TileBounds(index);
        // Scrolling up lands the tile's top one gap below the view's top; scrolling down leaves
        // one gap under its bottom.
        if (tile.Top < 0) ScrollTo(Offset + tile.Top - Gap);
        else if (tile.Bottom > ClientSize.Height) ScrollTo(Offset + tile.Bottom + Gap - ClientSize.Height);
        Invalidate();
        if (Selection != null) Selection();
    }
    void Arrange() {
        // Rows round up, so 13 items in 6 columns make 3 rows.
        int rows = (items.Count + Columns - 1) / Columns;
        bar.LargeChange = Math.Max(1, ClientSize.Height);
        bar.SmallChange = Tile.Height / 3;
        // For 3 poster rows this is 10 + 3 * 272 - 1 = 825; with a 500-pixel view, ScrollTo lets
        // the value reach at most 825 - 500 + 1 = 326.
        bar.Maximum = Math.Max(0, Gap + rows * (Tile.Height + Gap) - 1);
        // Re-clamps the current position after a resize or a new list shrinks the range.
        ScrollTo(Offset);
    }
    /// <summary>
    /// A scroll bar's value can only reach Maximum - LargeChange + 1; when the content is shorter
    /// than the view that is negative, and the value is held at 0.
    /// </summary>
    void ScrollTo(int value) { bar.Value = Math.Max(0, Math.Min(bar.Maximum - bar.LargeChange + 1, value)); Invalidate(); }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }
    /// <summary>
    /// Claiming these keys keeps arrows and Enter from being taken for focus movement or a default
    /// button before OnKeyDown sees them.
    /// </summary>
    protected override bool IsInputKey(Keys key) {
        switch (key & Keys.KeyCode) {
        case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End: case Keys.Return: return true;
        }
        return base.IsInputKey(key);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // A page is as many whole rows as fit in the view, at least one.
        int page = Columns * Math.Max(1, ClientSize.Height / (Tile.Height + Gap));
        switch (e.KeyCode) {
        case Keys.Left: SelectAt(selected - 1); break;
        case Keys.Right: SelectAt(selected + 1); break;
        case Keys.Up: SelectAt(selected - Columns); break;
        case Keys.Down: SelectAt(selected + Columns); break;
        case Keys.PageUp: SelectAt(selected - page); break;
        case Keys.PageDown: SelectAt(selected + page); break;
        case Keys.Home: SelectAt(0); break;
        case Keys.End: SelectAt(items.Count - 1); break;
        case Keys.Return: if (Current != null && Activate != null) Activate(); break;
        // Other keys return without marking the event handled, so they still reach the host.
        default: return;
        }
        e.Handled = true;
    }
    int IndexAt(Point point) {
        // A linear search over every tile, so a click in the gaps or below the last tile finds
        // nothing.
        for (int i = 0; i < items.Count; i++) if (TileBounds(i).Contains(point)) return i;
        return -1;
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        // Focus is taken even when the click misses every tile, so keys work afterwards.
        base.OnMouseDown(e); Focus();
        int index = IndexAt(e.Location);
        if (index >= 0) SelectAt(index);
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        base.OnMouseDoubleClick(e);
        if (IndexAt(e.Location) >= 0 && FullActivate != null) FullActivate();
    }
    /// <summary>
    /// One wheel notch reports a delta of 120 and scrolls by one SmallChange, a third of a tile;
    /// rolling away from the user gives a positive delta and moves toward the top.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ScrollTo(Offset - e.Delta * bar.SmallChange / 120); }
    /// <summary>
    /// Repaints so the focus outline around the selected tile appears or disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        // Painting starts at the first row in view, so a long list costs no more than a short one.
        for (int i = Math.Max(0, (Offset - Gap) / (Tile.Height + Gap)) * Columns; i < items.Count; i++) {
            Rectangle tile = TileBounds(i);
            // Tiles run in row order, so the first one whose top is below the view ends the loop.
            if (tile.Top > ClientSize.Height) break;
            Item item = items[i];
            using (var back = new SolidBrush(i == selected ? Window.Accent : Window.PanelColor)) g.FillRectangle(back, tile);
            // Live tiles put the picture on the left, posters above the name.
            Rectangle picture = live ? new Rectangle(tile.X + 6, tile.Y + 6, 84, tile.Height - 12) : new Rectangle(tile.X + 4, tile.Y + 4, tile.Width - 8, tile.Width * 3 / 2 - 8);
            Rectangle name = live ? new Rectangle(picture.Right + 6, tile.Y, tile.Right - picture.Right - 10, tile.Height) : new Rectangle(tile.X + 4, picture.Bottom, tile.Width - 8, tile.Bottom - picture.Bottom);
            // Locked items never show artwork, and only live tiles fall back to the logo when an
            // item has no artwork address.
            Image image = Art == null || Locked(item) ? null : Art.Get(item.Art ?? (live ? item.Logo : null));
            if (image != null) {
                // The picture keeps its proportions inside its box.
                float scale = Math.Min((float)picture.Width / image.Width, (float)picture.Height / image.Height);
                int w = (int)(image.Width * scale), h = (int)(image.Height * scale);
                g.DrawImage(image, picture.X + (picture.Width - w) / 2, picture.Y + (picture.Height - h) / 2, w, h);
            }
            TextRenderer.DrawText(g, item.Name, Font, name, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | (live ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter));
            if (Starred(item)) TextRenderer.DrawText(g, "★", Font, new Point(tile.Right - 22, tile.Y + 4), Color.Gold);
            // The white outline marks the selection only while the grid has focus.
            if (i == selected && Focused) using (var pen = new Pen(Color.White, 2)) g.DrawRectangle(pen, tile.X + 1, tile.Y + 1, tile.Width - 3, tile.Height - 3);
        }
    }
}
