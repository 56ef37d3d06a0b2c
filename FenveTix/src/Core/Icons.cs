/*
 * Builds the window's icons as Avalonia Path shapes from path-data strings kept in two name-keyed
 * tables. Glyph looks a name up in the line table and parses it into a Geometry, falling back to
 * the neutral circle for any unknown name. Sign wraps that geometry in a stroked Path with the
 * "icon" class, the name as its Tag and rounded caps and joins, and passes the stroke property and
 * the theme key "TextMain" to Ink. Mark instead fills a shape from the second table and stretches
 * it uniformly to a square of the requested size, returning null when the name is absent. Every
 * call parses the string again and returns a new control, so no geometry object is shared between
 * shapes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace FenveTix.Core;

/// <summary>
/// Значки окна: линейные знаки по имени (сетка 10×10, обводка) и залитые знаки
/// площадок и программ. Рисунки - простые заглушки.
/// </summary>
public static class Icons
{
	/* неизвестное имя получает нейтральный кружок */
	private const string Neutral = "M1.5,5 A3.5,3.5 0 1 1 8.5,5 A3.5,3.5 0 1 1 1.5,5";

	/// <summary>
	/// Outline glyphs are drawn in 10×10 coordinates and stroked rather than filled, so open
	/// subpaths such as arrowheads draw correctly. Keys use the default ordinal, case-sensitive
	/// comparer, so "Folder" does not match "folder". A misspelled or missing key raises no error:
	/// Glyph quietly draws the neutral circle, and that circle is the only sign that an entry is
	/// missing.
	/// </summary>
	private static readonly Dictionary<string, string> Lines = new()
	{
		["arrow-right"] = "M1,5 L9,5 M6,2 L9,5 L6,8",
		["archive"] = "M0.5,1 L9.5,1 L9.5,3.5 L0.5,3.5 Z M1.5,3.5 L1.5,9 L8.5,9 L8.5,3.5 M4,5.5 L6,5.5",
		["book-open-text"] = "M5,2 Q3,0.5 0.5,1 L0.5,8.5 Q3,8 5,9.5 Q7,8 9.5,8.5 L9.5,1 Q7,0.5 5,2 Z M5,2 L5,9.5 M2,3.5 L3.5,3.5 M6.5,3.5 L8,3.5 M2,5.5 L3.5,5.5 M6.5,5.5 L8,5.5",
		["chevron-left"] = "M6.5,1.5 L3,5 L6.5,8.5",
		["chevron-right"] = "M3.5,1.5 L7,5 L3.5,8.5",
		["cloud-download"] = "M2.5,7 Q0.5,7 0.5,5 Q0.5,3 2.5,3 Q3,0.5 5.5,0.5 Q8.5,0.5 8.5,3.5 Q9.5,4 9.5,5.5 Q9.5,7 8,7 M5,4.5 L5,9.5 M3.5,8 L5,9.5 L6.5,8",
		["cloud-sync"] = "M2.5,7 Q0.5,7 0.5,5 Q0.5,3 2.5,3 Q3,0.5 5.5,0.5 Q8.5,0.5 8.5,3.5 Q9.5,4 9.5,5.5 Q9.5,7 8,7 M3,6 L7,6 L6,5 M7,8.5 L3,8.5 L4,9.5",
		["copy"] = "M3.5,3.5 L9,3.5 L9,9 L3.5,9 Z M1,6.5 L1,1 L6.5,1",
		["corner-left-up"] = "M9,8.5 L5,8.5 Q3,8.5 3,6.5 L3,1.5 M0.5,4 L3,1.5 L5.5,4",
		["cpu"] = "M2,2 L8,2 L8,8 L2,8 Z M4,4 L6,4 L6,6 L4,6 Z M4,0.5 L4,2 M6,0.5 L6,2 M4,8 L4,9.5 M6,8 L6,9.5 M0.5,4 L2,4 M0.5,6 L2,6 M8,4 L9.5,4 M8,6 L9.5,6",
		["eraser"] = "M6,1 L9.5,4.5 L5,9 L2.5,9 L0.5,7 Z M3.5,3.5 L7,7 M5,9 L9.5,9",
		["file-diff"] = "M2,0.5 L6,0.5 L8.5,3 L8.5,9.5 L2,9.5 Z M6,0.5 L6,3 L8.5,3 M5.2,3.5 L5.2,6.5 M3.7,5 L6.7,5 M3.7,8 L6.7,8",
		["file-text"] = "M2,0.5 L6,0.5 L8.5,3 L8.5,9.5 L2,9.5 Z M6,0.5 L6,3 L8.5,3 M3.5,5.5 L7,5.5 M3.5,7.5 L7,7.5",
		["folder"] = "M0.5,2 L3.5,2 L4.5,3 L9.5,3 L9.5,8.5 L0.5,8.5 Z",
		["folder-code"] = "M0.5,2 L3.5,2 L4.5,3 L9.5,3 L9.5,8.5 L0.5,8.5 Z M4,4.5 L3,5.75 L4,7 M6,4.5 L7,5.75 L6,7",
		["folder-git"] = "M0.5,2 L3.5,2 L4.5,3 L9.5,3 L9.5,8.5 L0.5,8.5 Z M2.5,5.75 L4,5.75 M6,5.75 L7.5,5.75 M4,5.75 A1,1 0 1 1 6,5.75 A1,1 0 1 1 4,5.75",
		["folder-git-2"] = "M0.5,2 L3.5,2 L4.5,3 L9.5,3 L9.5,8.5 L0.5,8.5 Z M4,8.5 L4,4.5 M4,7 Q4,5.5 6.5,5.5",
		["folder-input"] = "M0.5,4 L0.5,2 L3.5,2 L4.5,3 L9.5,3 L9.5,8.5 L0.5,8.5 L0.5,7.5 M0,5.75 L5.5,5.75 M4,4.25 L5.5,5.75 L4,7.25",
		["folder-open"] = "M0.5,8.5 L0.5,2 L3.5,2 L4.5,3 L8,3 L8,4.5 M0.5,8.5 L2,4.5 L9.5,4.5 L8,8.5 Z",
		["folders"] = "M2,1 L4.5,1 L5.5,2 L9.5,2 L9.5,7 L2,7 Z M0.5,3 L0.5,9 L8,9",
		["git-branch"] = "M2.5,1 L2.5,9 M7.5,1 L7.5,3 Q7.5,6 2.5,7",
		["git-commit-vertical"] = "M5,0.5 L5,3 M5,7 L5,9.5 M3,5 A2,2 0 1 1 7,5 A2,2 0 1 1 3,5",
		["git-graph"] = "M2.5,1 L2.5,9 M2.5,6 Q7.5,6 7.5,1 M7.5,9 L7.5,7",
		["git-merge-conflict"] = "M2.5,1 L2.5,9 M2.5,3 Q7.5,3 7.5,9 M6,0.5 L9,3.5 M9,0.5 L6,3.5",
		["graduation-cap"] = "M0.5,3.5 L5,1.5 L9.5,3.5 L5,5.5 Z M2.5,4.5 L2.5,7 Q5,9 7.5,7 L7.5,4.5 M9.5,3.5 L9.5,6.5",
		["hard-drive"] = "M0.5,5.5 L9.5,5.5 L9.5,9 L0.5,9 Z M0.5,5.5 L2.5,1 L7.5,1 L9.5,5.5 M7,7.25 L7.5,7.25",
		["history"] = "M1,5 A4,4 0 1 0 2.2,2.2 M2.2,0.5 L2.2,2.2 L0.5,2.2 M5,3 L5,5 L6.5,6.5",
		["info"] = "M0.5,5 A4.5,4.5 0 1 1 9.5,5 A4.5,4.5 0 1 1 0.5,5 M5,4.5 L5,7.5 M5,2.75 L5,3",
		["layers"] = "M5,0.5 L9.5,3 L5,5.5 L0.5,3 Z M0.5,5 L5,7.5 L9.5,5 M0.5,7 L5,9.5 L9.5,7",
		["lightbulb"] = "M3.5,7 Q3.5,6 2.5,5 A3,3 0 1 1 7.5,5 Q6.5,6 6.5,7 Z M3.5,8.5 L6.5,8.5 M4,9.5 L6,9.5",
		["list-checks"] = "M0.5,2 L1.5,3 L3,1 M0.5,7 L1.5,8 L3,6 M4.5,2 L9.5,2 M4.5,7 L9.5,7",
		["maximize-2"] = "M6,1 L9,1 L9,4 M9,1 L5.5,4.5 M4,9 L1,9 L1,6 M1,9 L4.5,5.5",
		["message-square-text"] = "M0.5,0.5 L9.5,0.5 L9.5,7 L3,7 L0.5,9.5 Z M2.5,3 L7.5,3 M2.5,5 L6,5",
		["minimize-2"] = "M5.5,1 L5.5,4.5 L9,4.5 M5.5,4.5 L9,1 M4.5,9 L4.5,5.5 L1,5.5 M4.5,5.5 L1,9",
		["pin"] = "M3,0.5 L7,0.5 M4,0.5 L3.5,5 L2,6 L8,6 L6.5,5 L6,0.5 M5,6 L5,9.5",
		["play"] = "M3,1.5 L8.5,5 L3,8.5 Z",
		["refresh-cw"] = "M8.5,5 A3.5,3.5 0 1 1 7.5,2.5 M8,0.5 L8,3 L5.5,3",
		["scan-search"] = "M0.5,3 L0.5,0.5 L3,0.5 M7,0.5 L9.5,0.5 L9.5,3 M9.5,7 L9.5,9.5 L7,9.5 M3,9.5 L0.5,9.5 L0.5,7 M3,4.5 A1.5,1.5 0 1 1 6,4.5 A1.5,1.5 0 1 1 3,4.5 M5.6,5.6 L7,7",
		["shield-check"] = "M5,0.5 L9,2 L9,5 Q9,8.5 5,9.5 Q1,8.5 1,5 L1,2 Z M3,5 L4.5,6.5 L7,3.5",
		["square"] = "M2,2 L8,2 L8,8 L2,8 Z",
		["square-terminal"] = "M0.5,0.5 L9.5,0.5 L9.5,9.5 L0.5,9.5 Z M2.5,3 L4.5,5 L2.5,7 M5.5,7 L7.5,7",
		["stethoscope"] = "M2,0.5 L2,4 Q2,6.5 4,6.5 Q6,6.5 6,4 L6,0.5 M4,6.5 L4,7.5 Q4,9.5 6,9.5 Q8,9.5 8,7.5 L8,6.5 M7,5.5 A1,1 0 1 1 9,5.5 A1,1 0 1 1 7,5.5",
		["sun"] = "M3,5 A2,2 0 1 1 7,5 A2,2 0 1 1 3,5 M5,0.5 L5,1.5 M5,8.5 L5,9.5 M0.5,5 L1.5,5 M8.5,5 L9.5,5 M1.8,1.8 L2.5,2.5 M7.5,7.5 L8.2,8.2 M1.8,8.2 L2.5,7.5 M7.5,2.5 L8.2,1.8",
		["tag"] = "M0.5,0.5 L5,0.5 L9.5,5 L5,9.5 L0.5,5 Z M2.5,2.5 L3,2.5",
		["x"] = "M2,2 L8,8 M8,2 L2,8",
	};

	/// <summary>
	/// Filled marks are laid out on the same 10×10 grid, but Mark renders them with
	/// Stretch.Uniform. Their coordinates therefore set only the shape's proportions, and the drawn
	/// size comes from the size argument. For example, Mark("git", 16) scales the diamond to fit a
	/// 16×16 box. Unlike Glyph, a name missing from this table gives null, so callers must check
	/// the result before adding it to a panel.
	/// </summary>
	private static readonly Dictionary<string, string> Marks = new()
	{
		["codeberg"] = "M5,0.5 L9.5,9.5 L0.5,9.5 Z",
		["forgejo"] = "M1,9.5 L1,4 Q1,1 4,1 L9,1 L9,4 L4,4 L4,9.5 Z",
		["git"] = "M5,0.5 L9.5,5 L5,9.5 L0.5,5 Z",
		["gitea"] = "M0.5,2 L9.5,2 L8,9 L2,9 Z",
		["github"] = "M0.5,5 A4.5,4.5 0 1 1 9.5,5 A4.5,4.5 0 1 1 0.5,5 Z",
		["gitlab"] = "M5,9.5 L0.5,4 L2,0.5 L3.5,4 L6.5,4 L8,0.5 L9.5,4 Z",
		["vscodium"] = "M7,0.5 L9.5,1.5 L9.5,8.5 L7,9.5 L2,5.5 L0.5,7 L0.5,3 L2,4.5 Z",
	};

	/// <summary>Геометрия линейного знака по имени.</summary>
	public static Geometry Glyph(string name) =>
		Geometry.Parse(Lines.TryGetValue(name, out var data) ? data : Neutral);

	/// <summary>Линейный знак класса icon, обведённый основной краской текста.</summary>
	public static Path Sign(string name) =>
		new Path
		{
			Classes = { "icon" },
			Tag = name,
			Data = Glyph(name),
			StrokeThickness = 1.1,
			StrokeLineCap = PenLineCap.Round,
			StrokeJoin = PenLineJoin.Round,
			VerticalAlignment = VerticalAlignment.Center,
		}.Ink(Shape.StrokeProperty, "TextMain");

	/// <summary>Залитый знак площадки или программы заданного размера; null, если знака нет.</summary>
	public static Control? Mark(string name, double size) =>
		Marks.TryGetValue(name, out var data)
			? new Path
			{
				Data = Geometry.Parse(data),
				Width = size,
				Height = size,
				Stretch = Stretch.Uniform,
				VerticalAlignment = VerticalAlignment.Center,
			}.Ink(Shape.FillProperty, "TextMain")
			: null;
}
