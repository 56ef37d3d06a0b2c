using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using FenveTix.Core;

namespace FenveTix.Views;

/// <summary>
/// Строка графа истории без пикселей: свой столбец (Node), линии сверху (Top) и
/// снизу (Bottom) парами (с какой дорожки, в какую), ширина в столбцах (Width),
/// HEAD — кружок с пустотой внутри, слияние — с точкой внутри.
/// </summary>
public sealed class GraphRow
{
    public List<(int From, int To)> Top { get; } = new();
    public List<(int From, int To)> Bottom { get; } = new();
    public int Node, Width;
    public bool Head, Merge;
}

public static class GraphLayout
{
    /// <summary>
    /// Раскладывает коммиты по дорожкам: коммит встаёт на дорожку, где его ждали,
    /// первый предок продолжает её, остальные предки находят свою или берут свободную.
    /// </summary>
    public static List<GraphRow> Lay(IReadOnlyList<GitCommit> commits, string head)
    {
        var rows = new List<GraphRow>(commits.Count);
        // Each entry is the hash that lane is waiting for; null is a free slot that can be reused.
        var lanes = new List<string?>();
        foreach (var commit in commits)
        {
            var row = new GraphRow { Head = commit.Hash == head, Merge = commit.Parents.Length > 1 };
            var mine = Enumerable.Range(0, lanes.Count)
                .Where(i => lanes[i] == commit.Hash).ToList();
            // If no lane was waiting, as for a branch tip, the commit takes the first free lane or
            // a new one.
            var col = mine.Count > 0 ? mine[0] : Free(lanes);
            // A new column is appended as null so the Top loop skips it; the node has no line from
            // above.
            if (col == lanes.Count) lanes.Add(null);
            row.Node = col;

            // верх: дорожки, где ждали этот коммит, сходятся в его кружок
            for (var i = 0; i < lanes.Count; i++)
                if (lanes[i] is not null) row.Top.Add((i, mine.Contains(i) ? col : i));
            // Several lanes waiting on the same commit merge into its column, and the extra lanes
            // are freed.
            foreach (var dup in mine.Skip(1)) lanes[dup] = null;
            lanes[col] = commit.Parents.Length > 0 ? commit.Parents[0] : null;

            // первый предок идёт со своего столбца, остальные находят или берут дорожку
            var bottoms = new List<int>();
            if (commit.Parents.Length > 0) bottoms.Add(col);
            foreach (var parent in commit.Parents.Skip(1))
            {
                var at = lanes.IndexOf(parent);
                if (at < 0)
                {
                    // A new lane for a later parent is searched for only to the right of the node,
                    // so a merge branches rightwards.
                    at = Free(lanes, col + 1);
                    if (at == lanes.Count) lanes.Add(parent); else lanes[at] = parent;
                }
                // A lane already waiting for this parent keeps passing straight down beside the
                // line from the node.
                else row.Bottom.Add((at, at));
                bottoms.Add(at);
            }
            for (var i = 0; i < lanes.Count; i++)
            {
                if (lanes[i] is null) continue;
                // Lines from the node fan out to each parent lane; every other waiting lane passes
                // straight down.
                row.Bottom.Add(bottoms.Contains(i) ? (col, i) : (i, i));
            }
            while (lanes.Count > 0 && lanes[^1] is null) lanes.RemoveAt(lanes.Count - 1);

            // Width covers the node and every line end; DefaultIfEmpty gives (0,0), so an empty
            // list adds 1, no more than col + 1.
            row.Width = Math.Max(col + 1, Math.Max(
                row.Top.DefaultIfEmpty().Max(t => Math.Max(t.From, t.To) + 1),
                row.Bottom.DefaultIfEmpty().Max(b => Math.Max(b.From, b.To) + 1)));
            rows.Add(row);
        }
        return rows;
    }

    private static int Free(List<string?> lanes, int from = 0)
    {
        for (var i = from; i < lanes.Count; i++) if (lanes[i] is null) return i;
        return lanes.Count;
    }
}

/// <summary>
/// Ячейка строки: линии от верхней границы до середины и от середины до нижней,
/// кружок поверх.
/// </summary>
public sealed class GraphCell : Control
{
    private static readonly string[] Inks = { "LaneA", "LaneB", "LaneC", "LaneD", "LaneE", "LaneF" };
    public const double Lane = 14, Pad = 9;
    private readonly GraphRow _row;

    public GraphCell(GraphRow row, int width)
    {
        _row = row;
        // At least one lane wide; with Pad 9 and Lane 14, three lanes give 18 + 42 = 60.
        Width = Pad * 2 + Math.Max(1, width) * Lane;
        Height = 28;
        ClipToBounds = false;
    }

    /// <summary>
    /// The six colours repeat, so lane 7 shares its colour with lane 1.
    /// </summary>
    private static IBrush Ink(int lane) => App.Ink(Inks[lane % Inks.Length]);
    private static double X(int lane) => Pad + lane * Lane + Lane / 2;

    public override void Render(DrawingContext context)
    {
        var height = Bounds.Height;
        var middle = height / 2;
        foreach (var (from, to) in _row.Top)
            Line(context, from, to, 0, middle,
                from); // линия сверху красится своей дорожкой
        foreach (var (from, to) in _row.Bottom)
            Line(context, from, to, middle, height,
                from == _row.Node && from != to ? to : from);

        var center = new Point(X(_row.Node), middle);
        var ink = Ink(_row.Node);
        if (_row.Head)
        {
            // The HEAD ring is filled with the list background so lines behind it are hidden.
            context.DrawEllipse(App.Ink("ListBg"), new Pen(ink, 2.6), center, 5.5, 5.5);
            return;
        }
        context.DrawEllipse(ink, null, center, 4.6, 4.6);
        if (_row.Merge) context.DrawEllipse(App.Ink("ListBg"), null, center, 1.8, 1.8);
    }

    private static void Line(DrawingContext context, int from, int to, double y1, double y2, int colourLane)
    {
        var pen = new Pen(Ink(colourLane), 1.8, lineCap: PenLineCap.Round);
        var x1 = X(from);
        var x2 = X(to);
        if (Math.Abs(x1 - x2) < 0.1)
        {
            context.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
            return;
        }
        // перелом между строками — изгиб, не ступенька
        var geometry = new StreamGeometry();
        using (var path = geometry.Open())
        {
            path.BeginFigure(new Point(x1, y1), false);
            var mid = (y1 + y2) / 2;
            // Both control points sit at mid height, so the curve leaves and enters vertically and
            // meets the straight segments without a kink.
            path.CubicBezierTo(new Point(x1, mid), new Point(x2, mid), new Point(x2, y2));
            path.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geometry);
    }
}
