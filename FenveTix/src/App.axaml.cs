/*
 * Sets up the application's resources and class-wide control behaviour, and exposes helpers that
 * rewrite theme, font and size resources at run time. After the XAML loads, Initialize fades the
 * rim brushes, then registers handlers for tooltips, icon paths and toggle dots. An icon path's
 * render transform has three parts: a centring translate, a scale, and a tail translate.
 * SettleIcon recomputes the tail on each layout pass, using Settled as a per-path cache. SetSizes
 * captures the baseline font sizes once and then applies shifts relative to that baseline.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.VisualTree;
using FenveTix.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace FenveTix;

public partial class App : Application
{
    /// <summary>
    /// Fraction of a rim brush's alpha that is kept. An alpha of 200 becomes 100.
    /// </summary>
    public const double RimKeeps = 0.5;
    private const double IconScale = 1.26;

    /// <summary>
    /// Brushes under these keys are replaced, under the same key, by their half-alpha copy.
    /// </summary>
    private static readonly string[] MutedInPlace =
    [
        "BorderSoft", "SwitchBorder", "SepInk", "WarnBorder", "RunBorder",
        "PinBorder", "QuietRim", "QuietRimOver",
    ];

    /// <summary>
    /// These brushes stay as they are; their half-alpha copy is added under the key plus "Rim", so
    /// GitNew yields GitNewRim.
    /// </summary>
    private static readonly string[] MutedTwins =
        ["Quasar", "BurnInk", "TextMuted", "GitStaged", "GitModified", "GitNew", "GitRenamed"];

    /// <summary>
    /// Baseline font sizes, null until the first SetSizes call fills it.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, double>? _usual;

    private static readonly string[] SizeKeys =
    [
        "FontBase", "FontPanel", "FontHeader", "FontButton", "FontHint",
        "FontSwitch", "FontCaption", "FontCrumb", "FontCount", "FontTitle",
        "FontBlock", "FontTip", "FontCard", "FontField", "FontFine", "FontBadge",
    ];

    public static ThemeVariant CodeDark { get; } = new("CodeDark", ThemeVariant.Dark);

    public static ThemeVariant VaultDark { get; } = new("VaultDark", ThemeVariant.Dark);

    /// <summary>
    /// Weak table, so an entry disappears along with its path. The presence of an entry also marks
    /// that the path's LayoutUpdated handler is already attached.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Path, Place> Settled = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Runs after loading, because the brushes it halves only exist once the XAML resources are
        // in place.
        MuteRims();
        ToolTip.TipProperty.Changed.AddClassHandler<Control>(static (control, _) =>
        {
            // Any control whose tip changes waits 1500 ms before showing it, but shows it at once
            // when moving from one tip to the next.
            control.SetValue(ToolTip.ShowDelayProperty, 1500);
            control.SetValue(ToolTip.BetweenShowDelayProperty, 0);
        });
        Control.LoadedEvent.AddClassHandler<Path>(static (path, _) =>
        {
            // A glyph is looked up by the Tag name only when Data is still empty, so explicitly
            // set geometry is kept.
            if (path.Data is null
                && path.Tag is string name
                && path.Classes.Contains("icon")
                && Icons.Glyph(name) is { } resolved)
            {
                path.Data = resolved;
            }
            CenterIcon(path);
            // The guard keeps a path that loads again from getting a second LayoutUpdated handler.
            if (path.Classes.Contains("icon") && !Settled.TryGetValue(path, out var _))
            {
                Settled.Add(path, new Place());
                path.LayoutUpdated += (_, _) => SettleIcon(path);
            }
        });
        Path.DataProperty.Changed.AddClassHandler<Path>(static (path, _) => CenterIcon(path));

        Control.LoadedEvent.AddClassHandler<Ellipse>(static (dot, _) =>
        {
            // Only an ellipse inside the toggle icon presenter is repainted with the Tangerine
            // brush of the active theme.
            if (dot.Parent is ContentControl
                { Name: "PART_ToggleIconPresenter" }
                && Application.Current?.TryGetResource("Tangerine", Application.Current.ActualThemeVariant, out var value) is true
                && value is IBrush brush)
            {
                dot.Fill = brush;
            }
        });
    }

    /// <summary>
    /// Halves the alpha of panel rims, dividers and tags in the application
    /// resources and in every theme dictionary.
    /// </summary>
    private void MuteRims()
    {
        // Builds a new brush rather than changing the old one. Math.Round rounds to even, so an
        // alpha of 255 gives 127.5, which becomes 128.
        ISolidColorBrush Half(ISolidColorBrush brush) => new SolidColorBrush(
            Color.FromArgb((byte)System.Math.Round(brush.Color.A * RimKeeps), brush.Color.R, brush.Color.G, brush.Color.B));

        void Mute(IResourceDictionary resources)
        {
            foreach (var key in MutedInPlace)
            {
                if (resources.TryGetValue(key, out var value) && value is ISolidColorBrush brush)
                {
                    resources[key] = Half(brush);
                }
            }
            // A rule cannot pair a colour with its own alpha, so the pair is here and
            // only here. A new Quasar consumer inherits the mute for as long as the
            // twin is derived below.
            foreach (var key in MutedTwins)
            {
                if (resources.TryGetValue(key, out var value) && value is ISolidColorBrush brush)
                {
                    resources[key + "Rim"] = Half(brush);
                }
            }
        }

        Mute(Resources);
        // Theme dictionaries are muted separately, because each theme variant may define its own
        // brushes; entries that are not dictionaries are skipped.
        foreach (var theme in Resources.ThemeDictionaries.Values.OfType<IResourceDictionary>())
        {
            Mute(theme);
        }
    }

    private static void CenterIcon(Path path)
    {
        if (!path.Classes.Contains("icon") || path.Data is not { } data)
        {
            return;
        }
        // Moves the geometry's centre to (5, 5). For example, bounds with X 2 and width 4 have a
        // centre of 4, so x is 1.
        var bounds = data.Bounds;
        var x = 5.0 - (bounds.X + bounds.Width / 2);
        var y = 5.0 - (bounds.Y + bounds.Height / 2);
        path.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        // Reuses the existing tail, so a settle offset survives a Data change; a new path starts
        // with a zero tail.
        var tail = path.RenderTransform is TransformGroup { Children.Count: 3 } group
            ? group.Children[2]
            : new TranslateTransform();
        path.RenderTransform = new TransformGroup
        {
            Children =
            {
                new TranslateTransform(x, y),
                new ScaleTransform(IconScale, IconScale),
                tail,
            },
        };
    }

    private static void SettleIcon(Path path)
    {
        // Works only on a registered, visible icon whose transform has the three-part shape that
        // CenterIcon builds.
        if (!Settled.TryGetValue(path, out var place)
            || path.RenderTransform is not TransformGroup { Children.Count: 3 } group
            || group.Children[2] is not TranslateTransform translate
            || !path.IsEffectivelyVisible)
        {
            return;
        }
        if (path.FindAncestorOfType<Button>() is not { } parent
            || TopLevel.GetTopLevel(path) is not { } level)
        {
            return;
        }
        var scale = level.RenderScaling;
        double offsetX = 0, offsetY = 0;
        // Adds up Bounds offsets from the path up to, but not including, the button, which gives
        // the path's position inside the button.
        for (Visual? node = path; node is not null && node != parent; node = node.GetVisualParent())
        {
            offsetX += node.Bounds.X;
            offsetY += node.Bounds.Y;
        }
        // A button counts as bare when it has no visible TextBlock with text.
        var bare = !parent.GetVisualDescendants()
            .OfType<TextBlock>()
            .Any(text => text.IsEffectivelyVisible && !string.IsNullOrEmpty(text.Text));
        // Everything that affects the result goes into one key, so repeated layout passes with
        // nothing changed return early.
        var at = $"{scale}|{parent.Bounds.Size}|{offsetX}|{offsetY}|{path.Bounds.Size}|{bare}";
        if (at == place.At)
        {
            return;
        }
        place.At = at;
        // Centres a bare icon in its button. With a button width of 32, offsetX of 4 and a path
        // width of 20, the result is 16 − 14 = 2. When text is present, the tail is reset to 0.
        translate.X = bare ? parent.Bounds.Width / 2 - (offsetX + path.Bounds.Width / 2) : 0;
        translate.Y = bare ? parent.Bounds.Height / 2 - (offsetY + path.Bounds.Height / 2) : 0;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Resources["ListOpacity"] = 1.0;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The guard and the main window are set up only under the classic desktop lifetime.
            Core.Guard.Install();
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Any unknown theme name falls back to the plain dark variant.
    /// </summary>
    public static ThemeVariant Variant(string theme) => theme switch
    {
        "light" => ThemeVariant.Light,
        "codedark" => CodeDark,
        "vault" => VaultDark,
        _ => ThemeVariant.Dark,
    };

    // On top of the active profile, so a proportion that only works within
    // one resolution range survives every scale.
    public static void SetSizes(double shift, double terminal)
    {
        var app = Current;
        if (app is null)
        {
            return;
        }
        // Captured on first use: these are overrides over ONE profile's numbers, so
        // re-reading the previous value as the base would compound one step per call.
        _usual ??= SizeKeys
            .Where(key => app.Resources.TryGetResource(key, null, out var value) && value is double)
            .ToDictionary(key => key, key => (double)app.Resources[key]!);
        // Each captured key becomes its baseline plus the shift, so a FontBase of 13 with a shift
        // of 2 gives 15. Keys with no double value at capture time are never written.
        foreach (var (key, usual) in _usual)
        {
            app.Resources[key] = usual + shift;
        }
        // The terminal size is absolute, not a shift from a baseline.
        app.Resources["FontLog"] = terminal;
    }

    /// <summary>
    /// Returns the resource when it is a double, and otherwise the given fallback.
    /// </summary>
    public static double SizeOf(string key, double usual) =>
        Current is { } app
        && app.Resources.TryGetResource(key, null, out var value)
        && value is double set
            ? set
            : usual;

    public static FontFamily Family(string name) => name switch
    {
        "" or "JetBrains Mono" => new FontFamily("fonts:JetBrainsMono#JetBrains Mono"),
        "Inter" => new FontFamily("fonts:Inter#Inter"),
        _ => new FontFamily(name),
    };

    public static void SetFonts(string window, string terminal)
    {
        var app = Current;
        if (app is null)
        {
            return;
        }
        app.Resources["FontUi"] = Family(window);
        app.Resources["FontGrid"] = Family(terminal);
    }

    /// <summary>
    /// Resolves against the active theme variant, and falls back to gray when the key is missing or
    /// is not a brush.
    /// </summary>
    public static IBrush Ink(string key) =>
        Current is { } app
        && app.TryGetResource(key, app.ActualThemeVariant, out var value)
        && value is IBrush brush
            ? brush
            : Brushes.Gray;
}
