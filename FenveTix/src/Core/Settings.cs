using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace FenveTix.Core
{
    /// <summary>
    /// Visual preferences of the tool on disk: in <see cref="Paths.Config"/> for a released
    /// build, next to the executable otherwise.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// Default log font size; Load falls back to it when the saved size is outside 9 to 14.
        /// </summary>
        public const double UsualLogSize = 10.5;

        public const double SideRoom = 1550;

        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>Interface scale shift, in half steps from -1 to 2.</summary>
        public double UiShift { get; set; }
        public double JournalWidth { get; set; }
        public bool SideFolded { get; set; }

        public string Look { get; set; } = "vault";         // "vault" | "dark" | "codedark" | "light"
        public string Lang { get; set; } = "";              // "" | "ru" | "en"
        public string UiFont { get; set; } = "";
        public string LogFont { get; set; } = "";

        public double LogSize { get; set; } = UsualLogSize;

        public string Section { get; set; } = "changes";    // active management view
        public string Layer { get; set; } = "source";       // "source" | "mirror" | "docs"
        public string PanelMode { get; set; } = "changes";  // "changes" | "all"

        public bool Explain { get; set; } = true;

        public string CommitType { get; set; } = "docs";
        public string CommitScope { get; set; } = "";

        public string VersionSeries { get; set; } = "projection";
        public string VersionBump { get; set; } = "patch";

        /// <summary>Whether destructive Git commands have to be typed out before they run.</summary>
        public bool TypedConfirm { get; set; } = true;

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Computed on every access, so Load and Save always use the location for the current build
        /// kind.
        /// </summary>
        public static string FilePath => Paths.Released
            ? Path.Combine(Paths.Config, "window_settings.json")
            : Path.Combine(AppContext.BaseDirectory, "window_settings.json");

        /// <summary>The language actually shown: the saved choice, or Russian when the UI culture
        /// is Russian and English otherwise.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string LanguageInUse => Lang switch { "ru" => "ru", "en" => "en", _ =>
            string.Equals(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                          "ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en" };

        /// <summary>Reads the file written by <see cref="Save"/>; anything unreadable, missing
        /// or unknown yields the built-in defaults.</summary>
        public static Settings Load()
        {
            Settings result = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    // Names match case-insensitively. A file holding only the JSON literal null
                    // gives null here, which the next step replaces.
                    result = JsonSerializer.Deserialize<Settings>(
                        File.ReadAllText(FilePath, Encoding.UTF8), Json);
                }
            }
            catch { }
            result ??= new Settings();

            // Unknown choices from a hand-edited or older file are reset to their defaults.
            if (result.Look is not ("vault" or "dark" or "codedark" or "light")) result.Look = "vault";
            if (result.Section is not ("changes" or "history" or "service" or "branches" or "projects" or "sync" or "mirror"))
                result.Section = "changes";
            if (result.Layer is not ("source" or "mirror" or "docs")) result.Layer = "source";
            if (result.PanelMode is not ("changes" or "all")) result.PanelMode = "changes";
            if (result.VersionBump is not ("patch" or "minor" or "major")) result.VersionBump = "patch";
            // An explicit null in the JSON overrides the property initialisers, so each string is
            // restored here.
            result.Lang ??= "";
            result.UiFont ??= "";
            result.LogFont ??= "";
            result.CommitType ??= "docs";
            result.CommitScope ??= "";
            result.VersionSeries ??= "projection";

            // Snaps to half steps and then clamps: 0.7 becomes 1.4, rounds to 1, giving 0.5; 3
            // becomes 2.
            result.UiShift = System.Math.Clamp(System.Math.Round(result.UiShift * 2) / 2, -1, 2);

            // Written as a negation so that NaN, which fails both comparisons, is also replaced.
            if (!(result.LogSize >= 9 && result.LogSize <= 14)) result.LogSize = UsualLogSize;
            return result;
        }

        /// <summary>Writes atomically through a temporary neighbour so a power cut between
        /// the write and the flush never leaves a truncated JSON behind.</summary>
        public void Save()
        {
            // The temporary file sits in the same directory, so the move replaces the target by a
            // rename.
            var tmp = FilePath + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
                // Failures leave the previous file in place and are not reported to the caller.
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
