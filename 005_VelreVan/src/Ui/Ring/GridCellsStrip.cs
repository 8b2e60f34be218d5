/*
 * Draws a row of equal-width cells, one per GridCell, each styled by its state, then an optional
 * vertical cursor line placed at the cursor seconds' share of the whole span (slot seconds times
 * cell count). Colors come from theme resources with Kit fallbacks, and the translucent fills are
 * made from the primary text color. All three inputs are fixed in the constructor, and OnRender
 * only reads them.
 */
using System.Windows;
using System.Windows.Media;
using Garvora.UI.Controls;
using VelreVan.Ring;
using VelreVan.Strings;

namespace VelreVan.Ui.Ring;

/// <summary>Per-call clock strip of the ring grid — color-coded cells and a progress cursor.</summary>
internal sealed class GridCellsStrip : FrameworkElement
{
    private readonly IReadOnlyList<GridCell> _cells;
    private readonly int _slotSec;
    private readonly double? _cursorSec;

    public GridCellsStrip(IReadOnlyList<GridCell> cells, int slotSec, double? cursorSec)
    {
        _cells = cells;
        _slotSec = slotSec;
        _cursorSec = cursorSec;
        SnapsToDevicePixels = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // With no cells, or before layout has given a width, nothing is drawn.
        if (_cells.Count == 0 || ActualWidth <= 0) return;
        Brush blue = TryFindResource("Garvora.Brand.Brand.Brush") as Brush ?? Kit.Blue;
        SolidColorBrush baseText = TryFindResource("Garvora.Brand.TextPrimary.Brush") as SolidColorBrush ?? Brushes.Gray;
        SolidColorBrush emptyFill = Alpha(baseText.Color, 0.18);
        SolidColorBrush futureFill = Alpha(baseText.Color, 0.05);
        Pen hatch = new(Alpha(baseText.Color, 0.5), 1);
        // Only a solid brand brush can be made translucent; any other brush type fills Past cells
        // at full strength.
        Brush onFill = blue is SolidColorBrush sc ? Alpha(sc.Color, 0.22) : blue;
        Pen onStroke = new(blue, 1.5);
        Brush amber = TryFindResource("Garvora.Brand.Info.Brush") as Brush ?? Kit.Amber;
        Pen cursor = new(amber, 2);
        var w = ActualWidth / _cells.Count;
        var h = ActualHeight;
        for (var i = 0; i < _cells.Count; i++)
        {
            // Each cell is inset 0.75 on both sides, leaving a 1.5 gap between neighbours, and
            // never gets narrower than 1. Example: width 300 with 10 cells gives w = 30, so cell 2
            // spans x 60.75 to 89.25.
            Rect r = new(i * w + 0.75, 0, Math.Max(1, w - 1.5), h);
            switch (_cells[i])
            {
                case GridCell.Soon:
                    dc.DrawRectangle(futureFill, null, r);
                    break;
                case GridCell.Empty:
                    dc.DrawRectangle(emptyFill, null, r);
                    break;
                case GridCell.Now:
                    dc.DrawRectangle(blue, null, r);
                    break;
                case GridCell.Past:
                    // The Past rectangle is shrunk by a further 0.75 per side so its 1.5-wide
                    // outline stays inside the cell.
                    dc.DrawRectangle(onFill, onStroke, new Rect(r.X + 0.75, 0.75, Math.Max(0.5, r.Width - 1.5), Math.Max(0.5, h - 1.5)));
                    break;
                case GridCell.Blocked:
                    dc.DrawRectangle(futureFill, null, r);
                    dc.PushClip(new RectangleGeometry(r));
                    // Diagonals are spaced 5 apart and start at -h so lines entering through the
                    // left edge also cover the bottom-left corner; the clip pushed above trims
                    // every overhang to the cell.
                    for (double d = -h; d < r.Width; d += 5)
                        dc.DrawLine(hatch, new Point(r.X + d, h), new Point(r.X + d + h, 0));
                    dc.Pop();
                    break;
                case GridCell.Answered:
                    dc.DrawRectangle(Kit.Green, null, r);
                    break;
            }
        }
        if (_cursorSec is { } sec && _slotSec > 0)
        {
            // Example: slotSec 60, 10 cells and sec 150 give 150 / 600 = 0.25, so the line sits a
            // quarter of the way across; values past either end are clamped to the edge. The
            // slotSec > 0 check keeps the divisor non-zero.
            var x = Math.Clamp(sec / (_slotSec * _cells.Count), 0, 1) * ActualWidth;
            dc.DrawLine(cursor, new Point(x, 0), new Point(x, h));
        }
    }

    private static SolidColorBrush Alpha(Color c, double a)
    {
        // The 0–1 opacity is scaled to a byte (0.18 gives 45), and freezing makes the brush
        // unmodifiable.
        SolidColorBrush b = new(Color.FromArgb((byte)(a * 255), c.R, c.G, c.B));
        b.Freeze();
        return b;
    }
}
