using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace FenveTix.Core;

/// <summary>
/// Привязка полей ввода к пикселям экрана: при дробном масштабе (125 %, 150 %)
/// высота и отступы поля, заданные в нём самом, округляются до целых пикселей
/// устройства, чтобы текст и рамка не расплывались. Масштаб задаёт окно через Apply.
/// </summary>
public static class PixelGrid
{
	private sealed class Usual
	{
		public double Height, MinHeight;
		public Thickness Padding;
	}

	private static double _scale = 1;

	/* исходные размеры в логических единицах: каждый новый масштаб считается от них, а не от округлённых */
	private static readonly ConditionalWeakTable<TextBox, Usual> Fields = new();

	/// <summary>Новый масштаб окна; уже отмеченные поля переснимаются под него.</summary>
	public static void Apply(double scale)
	{
		_scale = scale > 0 ? scale : 1;
		foreach (var (box, usual) in Fields)
		{
			Snap(box, usual);
		}
	}

	/// <summary>Отмечает поле и сразу подгоняет его к текущему масштабу.</summary>
	public static void Field(TextBox box)
	{
		if (!Fields.TryGetValue(box, out var usual))
		{
			usual = new Usual
			{
				Height = box.Height,
				MinHeight = box.MinHeight,
				Padding = box.Padding,
			};
			Fields.Add(box, usual);
		}
		box.UseLayoutRounding = true;
		Snap(box, usual);
	}

	private static void Snap(TextBox box, Usual usual)
	{
		box.Height = Round(usual.Height);
		box.MinHeight = Round(usual.MinHeight);
		box.Padding = Round(usual.Padding);
	}

	/* NaN (размер не задан) так и остаётся незаданным */
	private static double Round(double value) =>
		double.IsNaN(value) || double.IsInfinity(value) ? value : Math.Round(value * _scale) / _scale;

	private static Thickness Round(Thickness t) =>
		new(Round(t.Left), Round(t.Top), Round(t.Right), Round(t.Bottom));
}
