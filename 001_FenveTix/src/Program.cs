using Avalonia;
using FenveTix.Core;

namespace FenveTix;

/// <summary>Точка входа: одно окно на папку программы, затем Avalonia.</summary>
public static class Program
{
    /// <summary>Прогон без человека (BRITEREL_WALK=1): окна держатся вне экрана и не забирают фокус.</summary>
    public static bool Walk => Environment.GetEnvironmentVariable("BRITEREL_WALK") == "1";

    /// <summary>Папка снимков (BRITEREL_SHOT); пусто - обычный запуск.</summary>
    public static string ShotFolder => Environment.GetEnvironmentVariable("BRITEREL_SHOT") ?? "";

    [STAThread]
    public static void Main(string[] args)
    {
        // A second start in the same program folder only brings the running window forward.
        if (!OneWindow.Claim("FenveTix"))
            return;
        try
        {
            AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception error)
        {
            Guard.StartFailed(error);
        }
    }
}
