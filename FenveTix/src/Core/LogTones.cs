/*
 * Gives each log line a tone from its prefix, which Key then turns into a colour resource key. Of
 * checks prefixes in a fixed order, and the first match wins.
 */
using System.Text.RegularExpressions;

namespace FenveTix.Core;

/// <summary>
/// Тон строки лога по её началу: заголовки, команды, пояснения, ошибки, успех и служебные строки GUI.
/// </summary>
public static class LogTones
{
	/// <summary>
	/// Matches "[ERR] " only with its trailing space, or "[GUI ERROR]" with none.
	/// </summary>
	private static readonly Regex Bad = new("^\\[ERR\\] |^\\[GUI ERROR\\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
	private static readonly Regex Good = new("^\\[OK\\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
	private static readonly Regex Muted = new("^\\[GUI\\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

	public static LogTone Of(string line)
	{
		// Only the end is trimmed, so the leading spaces of the "  ↳ " prefix still match; a blank
		// or whitespace-only line is Plain.
		var text = line.TrimEnd();
		if (text.Trim().Length == 0)
			return LogTone.Plain;
		if (text.StartsWith("===== ", StringComparison.Ordinal))
		{
			/* итог задачи в заголовке */
			if (text.StartsWith("===== OK:", StringComparison.Ordinal)) return LogTone.Good;
			if (text.StartsWith("===== FAILED:", StringComparison.Ordinal)) return LogTone.Bad;
			if (text.StartsWith("===== STOPPED:", StringComparison.Ordinal)) return LogTone.Warn;
			// Any other "===== " heading, such as "===== build", is Head.
			return LogTone.Head;
		}
		if (text.StartsWith("$ ", StringComparison.Ordinal) || text.StartsWith("› ", StringComparison.Ordinal))
			return LogTone.Command;
		/* пояснение к строке выше */
		if (text.StartsWith("  ↳ ", StringComparison.Ordinal))
			return LogTone.Explain;
		// These patterns are tried only after the heading, command and explanation prefixes, so "$
		// [ERR] x" is Command.
		if (Bad.IsMatch(text))
			return LogTone.Bad;
		if (Good.IsMatch(text))
			return LogTone.Good;
		if (Muted.IsMatch(text))
			return LogTone.Muted;
		return LogTone.Plain;
	}

	/// <summary>Ключ ресурса цвета для тона.</summary>
	public static string Key(LogTone tone) => tone switch
	{
		LogTone.Muted => "LogMuted",
		LogTone.Head => "LogHead",
		LogTone.Good => "LogGood",
		LogTone.Warn => "LogWarn",
		LogTone.Bad => "LogBad",
		LogTone.Command => "TextMain",
		LogTone.Explain => "LogExplain",
		_ => "LogPlain",
	};
}
