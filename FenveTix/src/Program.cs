using Avalonia;
using Avalonia.Media.Fonts;
using FenveTix.Core;

namespace FenveTix;

/// <summary>Точка входа: одно окно на папку программы, затем Avalonia.</summary>
public static class Program
{
    /// <summary>Прогон без человека (BRITEREL_WALK=1): окна держатся вне экрана и не забирают фокус.</summary>
    public static bool Walk => Environment.GetEnvironmentVariable("BRITEREL_WALK") == "1";

    /// <summary>Папка снимков (BRITEREL_SHOT); пусто - обычный запуск.</summary>
    public static string ShotFolder => Environment.GetEnvironmentVariable("BRITEREL_SHOT") ?? "";

    /// <summary>Avalonia с Inter и моноширинным JetBrains Mono (fonts:JetBrainsMono из Assets/fonts).</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont()
        .ConfigureFonts(fonts => fonts.AddFontCollection(new EmbeddedFontCollection(new Uri("fonts:JetBrainsMono"), new Uri("avares://FenveTix/Assets/fonts"))));

    [STAThread]
    public static void Main(string[] args)
    {
        // Второй запуск в той же папке программы только выводит вперёд уже открытое окно.
        if (!OneWindow.Claim("FenveTix"))
            return;
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception error)
        {
            Guard.StartFailed(error);
        }
    }
}
