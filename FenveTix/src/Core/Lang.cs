using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace FenveTix.Core;

/// <summary>
/// Перевод интерфейса с русского на английский и немецкий по словарю {config/i18n.json}: точные строки и шаблоны с {0}.
/// </summary>
public static class Lang
{
	public static string Code { get; private set; } = "ru";
	public static event Action? Changed;

	/// <summary>Меняет язык интерфейса; неизвестный код - русский.</summary>
	public static void Set(string code)
	{
		// Any code other than "en" or "de", null included, falls back to Russian.
		Code = code is "en" or "de" ? code : "ru";
		Changed?.Invoke();
	}

	public static string T(string text) => T(text, 0);
	private static string T(string text, int depth)
	{
		// In Russian the input is returned as is; a null input becomes an empty string.
		if (string.IsNullOrEmpty(text) || Code == "ru")
			return text ?? "";
		Load();
		if (Exact.TryGetValue(text, out var exact))
			return Code == "de" ? exact.De : exact.En;
		// The depth limit stops recursion through template arguments and line splits; after 4
		// levels only exact matches are tried.
		if (depth < 4)
		{
			foreach (var template in Templates)
			{
				var hit = template.Pattern.Match(text);
				if (!hit.Success)
					continue;
				/* аргументы шаблона переводятся тоже */
				var args = hit.Groups.Cast<Group>().Skip(1)
					.Select(g => (object)T(g.Value, depth + 1)).ToArray();
				// A translation with more {n} slots than the key has groups throws
				// FormatException; the original text is returned then.
				try
				{ return string.Format(Code == "de" ? template.De : template.En, args); }
				catch
				{
					// The first matching template decides; later, shorter templates are not tried
					// after a format failure.
					return text;
				}
			}
			/* многострочный текст переводится построчно */
			if (text.Contains('\n'))
				return string.Join("\n", text.Split('\n').Select(line => T(line, depth + 1)));
		}
		/* непереведённый русский текст пишется в файл из BRITEREL_I18N_MISSES */
		if (depth == 0 && Misses is not null && text.Any(IsCyrillic))
			try
			{ File.AppendAllText(Misses, text.Replace("\n", "⏎") + Environment.NewLine); }
			catch
			{
				/* запись пропусков необязательна */
			}
		return text;
	}

	/// <summary>
	/// The format is translated before filling, so the dictionary keys hold the {0} placeholders,
	/// not the values.
	/// </summary>
	public static string F(string format, params object[] args) => string.Format(T(format), args);

	/// <summary>
	/// Культура для чисел и дат: русская для русского языка, иначе инвариантная.
	/// </summary>
	public static CultureInfo Culture => Code == "ru" ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture;

	private static readonly Dictionary<string, (string En, string De)> Exact = [];
	private static readonly List<Template> Templates = [];
	private static bool _loaded;
	private static readonly string? Misses = Environment.GetEnvironmentVariable("BRITEREL_I18N_MISSES");

	/// <summary>
	/// Переводит свойство элемента, помня исходный русский текст, чтобы смена языка шла от оригинала, а не от прошлого перевода.
	/// </summary>
	private static string? Translate(AvaloniaObject owner, string property, string current)
	{
		var slot = Seen.GetOrCreateValue(owner);
		/* значение не менялось с прошлого перевода - исходником остаётся оригинал */
		var basis = slot.TryGetValue(property, out var seen) && seen.En == current ? seen.Src : current;
		/* впервые увиденный текст без кириллицы не трогается */
		if (!slot.ContainsKey(property) && !basis.Any(IsCyrillic))
			return null;
		var translated = T(basis);
		slot[property] = (basis, translated);
		return translated;
	}

	/// <summary>
	/// Covers the basic Russian letters А..я plus Ё and ё, which lie outside that range.
	/// </summary>
	private static bool IsCyrillic(char ch) => ch is >= 'А' and <= 'я' or 'Ё' or 'ё';
	/* исходник и перевод по свойствам каждого элемента */
	private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<string, (string Src, string En)>>
		Seen = new();

	/// <summary>
	/// Переводит тексты, заголовки меню, содержимое, подсказки ввода и всплывающие подсказки дерева элементов; пункты выпадающих списков пропускаются.
	/// </summary>
	public static void Walk(ILogical root)
	{
		foreach (var item in root.GetSelfAndLogicalDescendants())
		{
			// Dropdown items are skipped along with everything inside them.
			if (item is not Control control || control.FindLogicalAncestorOfType<ComboBoxItem>(false) is not null || control is ComboBoxItem)
				continue;
			switch (control)
			{
				case TextBlock block when block.Text is { } text && Translate(block, nameof(TextBlock.Text), text) is { } fixedText
					&& fixedText != text:
					block.Text = fixedText;
					break;
				case MenuItem menu when menu.Header is string header && Translate(menu, nameof(MenuItem.Header), header) is { } fixedHeader
					&& fixedHeader != header:
					menu.Header = fixedHeader;
					break;
				case ContentControl content when content.Content is string wording && Translate(content, nameof(ContentControl.Content), wording) is { } fixedWording
					&& fixedWording != wording:
					content.Content = fixedWording;
					break;
			}
			if (control is TextBox { PlaceholderText: { } placeholder } box && Translate(box, "Placeholder", placeholder) is { } fixedHint)
				box.PlaceholderText = fixedHint;
			if (control is ComboBox { PlaceholderText: { } holderTip } combo && Translate(combo, "Placeholder", holderTip) is { } fixedCombo)
				combo.PlaceholderText = fixedCombo;
			if (ToolTip.GetTip(control) is string tip && Translate(control, "Tip", tip) is { } fixedTip)
				ToolTip.SetTip(control, fixedTip);
		}
	}

	private static void Load()
	{
		if (_loaded)
			return;
		// Set before reading, so a missing or broken file is tried only once per run.
		_loaded = true;
		try
		{
			var path = Path.Combine(AppContext.BaseDirectory, "config", "i18n.json");
			if (!File.Exists(path))
				return;
			using var document = JsonDocument.Parse(File.ReadAllText(path));
			foreach (var pair in document.RootElement.EnumerateObject())
			{
				/* без английского остаётся ключ, без немецкого - английский */
				var en = pair.Value.TryGetProperty("en", out var e) ? e.GetString() ?? pair.Name : pair.Name;
				var de = pair.Value.TryGetProperty("de", out var d) ? d.GetString() ?? en : en;
				if (Regex.IsMatch(pair.Name, @"\{\d+\}"))
				{
					/* ключ с {n} становится шаблоном: первый аргумент жадный, остальные ленивые */
					var bits = Regex.Split(pair.Name, @"\{\d+\}").Select(Regex.Escape).ToArray();
					// Example: "Лог: {0} ({1})" becomes ^Лог:\ (.+)\ \((.+?)\)$.
					var pattern = "^" + bits[0];
					for (var i = 1; i < bits.Length; i++)
						pattern += (i == 1 ? "(.+)" : "(.+?)") + bits[i];
					pattern += "$";
					// Singleline lets .+ cross newlines, so one template can match a multi-line
					// text whole.
					Templates.Add(new Template(new Regex(pattern, RegexOptions.Singleline), en, de));
				}
				else
					Exact[pair.Name] = (en, de);
			}
			/* длинные шаблоны проверяются первыми */
			Templates.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
		}
		catch
		{
			/* словарь не прочитан - текст остаётся русским */
		}
	}

	private sealed record Template(Regex Pattern, string En, string De);
}
