using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Media;

namespace FenveTix.Core;

/// <summary>Тон строки лога; цвет тона даёт <see cref="LogTones.Key"/>.</summary>
public enum LogTone { Plain, Head, Good, Warn, Bad, Command, Explain, Muted }

/// <summary>
/// Вид куска лога: ключ цвета темы или свой цвет (Own), жирность и подчёркивание.
/// Сравнивается по значению, так что соседние куски одного вида сливаются в один Run.
/// </summary>
public readonly record struct Hue(string Key, Color? Own = null, bool Bold = false, bool Underline = false);

/// <summary>
/// Читает строки с кодами цвета SGR: куски с их видом и чистый текст. Состояние переходит из строки
/// в строку, пока его не сбросит Reset.
/// </summary>
public sealed class Ansi
{
	/// <summary>CSI (group 1 - parameters, group 2 - final), OSC up to BEL or ST, or a lone ESC.</summary>
	private static readonly Regex Escape = new("\x1b(?:\\[([0-?]*)[ -/]*([@-~])|\\][^\x07\x1b]*(?:\x07|\x1b\\\\)?|[@-Z\\\\^_]?)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>The eight basic colours map onto theme keys, so they follow the look.</summary>
	private static readonly string[] Keys = ["LogMuted", "LogBad", "LogGood", "LogWarn", "LogHead", "LogExplain", "LogHead", "TextMain"];

	/* null - цвет по умолчанию: тон строки */
	private string? _key;
	private Color? _own;
	private bool _bold, _underline;

	/// <summary>
	/// Куски строки по виду и чистый текст в {text}. Где цвет не задан кодом, берётся тон строки
	/// (строка "[ERR] " - красная).
	/// </summary>
	public List<(string Text, Hue Kind)> Read(string line, out string text)
	{
		var parts = new List<(string Text, string? Key, Color? Own, bool Bold, bool Underline)>();
		var plain = new StringBuilder();
		var at = 0;
		void Take(int end)
		{
			if (end <= at) return;
			var piece = line[at..end];
			parts.Add((piece, _key, _own, _bold, _underline));
			plain.Append(piece);
		}
		foreach (Match m in Escape.Matches(line))
		{
			Take(m.Index);
			at = m.Index + m.Length;
			// Only SGR ("m") changes the look; other sequences (erase line, cursor) are dropped.
			if (m.Groups[2].Value == "m") Apply(m.Groups[1].Value);
		}
		Take(line.Length);
		text = plain.ToString();
		var tone = LogTones.Key(LogTones.Of(text));
		return parts.Select(p => (p.Text, new Hue(p.Key ?? tone, p.Own, p.Bold, p.Underline))).ToList();
	}

	/// <summary>Сбрасывает цвет, жирность и подчёркивание.</summary>
	public void Reset()
	{
		_key = null;
		_own = null;
		_bold = _underline = false;
	}

	/// <summary>Кисть вида: свой цвет или цвет темы по ключу.</summary>
	public static IBrush Brush(Hue hue) => hue.Own is { } own ? new SolidColorBrush(own) : App.Ink(hue.Key);

	private void Apply(string parameters)
	{
		// An empty list means 0; an unreadable number counts as 0 too.
		int[] codes = parameters.Length == 0 ? [0] : parameters.Split(';').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
		for (var i = 0; i < codes.Length; i++)
		{
			var code = codes[i];
			switch (code)
			{
				case 0: Reset(); break;
				case 1: _bold = true; break;
				case 22: _bold = false; break;
				case 4: _underline = true; break;
				case 24: _underline = false; break;
				case >= 30 and <= 37: (_key, _own) = (Keys[code - 30], null); break;
				case >= 90 and <= 97: (_key, _own) = (Keys[code - 90], null); break;
				case 39: (_key, _own) = (null, null); break;
				case 38 or 48 or 58:
					// Background and underline colours are read past but not shown.
					var colour = Extended(codes, ref i);
					if (code == 38 && colour is { } c) (_key, _own) = c;
					break;
			}
		}
	}

	/// <summary>"5;n" (256 colours) or "2;r;g;b" after 38/48/58; moves {i} past what it read.</summary>
	private static (string? Key, Color? Own)? Extended(int[] codes, ref int i)
	{
		if (i + 2 < codes.Length && codes[i + 1] == 5)
		{
			var n = codes[i + 2];
			i += 2;
			if (n < 16) return (Keys[n % 8], null);
			if (n >= 232) { var grey = (byte)Math.Min(255, 8 + 10 * (n - 232)); return (null, Color.FromRgb(grey, grey, grey)); }
			byte Level(int v) => (byte)(v == 0 ? 0 : 55 + 40 * v);
			n = Math.Min(n, 231) - 16;
			return (null, Color.FromRgb(Level(n / 36), Level(n / 6 % 6), Level(n % 6)));
		}
		if (i + 4 < codes.Length && codes[i + 1] == 2)
		{
			var rgb = Color.FromRgb((byte)codes[i + 2], (byte)codes[i + 3], (byte)codes[i + 4]);
			i += 4;
			return (null, rgb);
		}
		return null;
	}
}
