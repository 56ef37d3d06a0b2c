/*
 * Builds the settings sheet, the about sheet and the project side column, and decides whether that
 * column is docked, folded or shown as an overlay. Each settings control writes its value into
 * _settings and saves it right away; the size chips also reapply sizes and refill the sheet.
 * BuildSide creates the column's controls and fields, and ShowSide does nothing until it has run.
 * ShowSide keeps the list in step with _projects, using _sideIds as a change key and _sideFilling
 * to mute the selection handler. ShowSideMode turns the window width, the saved fold flag and the
 * overlay flag into layout, and WireSide reruns it on every resize.
 */
using System;
using System.Linq;
using FenveTix.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using static FenveTix.Core.Lang;

namespace FenveTix;

public partial class MainWindow
{
    /// <summary>РАЗМЕРЫ / ОСТОРОЖНОСТЬ И ОБУЧЕНИЕ / ФАЙЛЫ.</summary>
    private void FillSettings()
    {
        SheetBody.Children.Add(new TextBlock
        {
            Classes = { "pagetitle" },
            Text = "SETTINGS",
            Margin = new Thickness(0, 0, 0, 10),
        });

        var sizes = new StackPanel { Spacing = 8 };
        var shifts = new StackPanel { Orientation = Orientation.Horizontal };
        // Each tuple becomes one chip. A chip is shown as checked when the saved UiShift is within
        // 0.01 of its value, so a stored 1 lights "крупнее".
        foreach (var (value, label) in new (double Value, string Label)[]
        {
            (-1, "мельче"), (0, "как обычно"), (1, "крупнее"), (2, "ещё крупнее"),
        })
        {
            // The foreach variable is new on each pass, so each lambda captures its own value. The
            // chip stores it, saves, applies both sizes together through App.SetSizes, and only
            // then calls FillSheet, so the redrawn sheet reads the updated settings.
            shifts.Children.Add(Chip(label,
                Math.Abs(_settings.UiShift - value) < 0.01, () =>
                {
                    _settings.UiShift = value;
                    _settings.Save();
                    App.SetSizes(_settings.UiShift, _settings.LogSize);
                    FillSheet();
                }));
        }
        var logs = new StackPanel { Orientation = Orientation.Horizontal };
        // Terminal font sizes are formatted with "0.#" under Lang.Culture, so at most one decimal
        // digit is shown.
        foreach (var value in new[] { 9.5, 10.5, 11.5, 12.5 })
        {
            logs.Children.Add(Chip(value.ToString("0.#", Lang.Culture),
                Math.Abs(_settings.LogSize - value) < 0.01, () =>
                {
                    _settings.LogSize = value;
                    _settings.Save();
                    App.SetSizes(_settings.UiShift, _settings.LogSize);
                    FillSheet();
                }));
        }
        sizes.Children.Add(Pair("текст окна", shifts));
        sizes.Children.Add(Pair("текст терминала", logs));
        SheetBody.Children.Add(Block("РАЗМЕРЫ", "Quasar", sizes));

        var safety = new StackPanel { Spacing = 6 };
        var typed = new CheckBox
        {
            Classes = { "tick" },
            Content = T("reset --hard подтверждать вводом слова RESET"),
            IsChecked = _settings.TypedConfirm,
        };
        // IsChecked is a nullable bool, so comparing with true turns an indeterminate state into
        // false before it is saved.
        typed.IsCheckedChanged += (_, _) =>
        {
            _settings.TypedConfirm = typed.IsChecked == true;
            _settings.Save();
        };
        var explain = new CheckBox
        {
            Classes = { "tick" },
            Content = T("под каждой командой - что она сделала и как её отменить (ОБЪЯСНЯТЬ)"),
            IsChecked = _settings.Explain,
        };
        // ExplainButton is given the same value so the toolbar toggle and this box never disagree
        // after a change here.
        explain.IsCheckedChanged += (_, _) =>
        {
            _settings.Explain = explain.IsChecked == true;
            ExplainButton.IsChecked = _settings.Explain;
            _settings.Save();
        };
        safety.Children.Add(typed);
        safety.Children.Add(explain);
        safety.Children.Add(Text("Опасные команды - вернуть файл, сбросить ветку, переписать последний коммит - окно всегда спрашивает: с командой целиком, тем, что сейчас не закоммичено, и способом отмены.", "note"));
        SheetBody.Children.Add(Block("ОСТОРОЖНОСТЬ И ОБУЧЕНИЕ", "BurnInk", safety));

        var files = new StackPanel { Spacing = 4 };
        files.Children.Add(Pair("настройки окна", Text(Settings.FilePath, "caption")));
        // An empty registry path is shown as "-" instead of a blank caption.
        files.Children.Add(Pair("реестр проектов", Text(_registryFile.Length > 0 ? _registryFile : "-", "caption")));
        files.Children.Add(Pair("профили зеркала", Text(System.IO.Path.Combine(Paths.Config, "projection_profiles.json"), "caption")));
        files.Children.Add(Pair("журнал окна и отчёты", Text(Paths.ProgramLogs, "caption")));
        files.Children.Add(Pair("консольная команда", Text(Paths.Door, "caption")));
        SheetBody.Children.Add(Block("ФАЙЛЫ", "CrumbInk", files));
    }

    /// <summary>
    /// Builds a label/value row: the name goes in the fixed 200-pixel column 0 by default, and the
    /// value is moved to the star column. MinHeight 26 keeps rows even when the value is a short
    /// caption.
    /// </summary>
    private static Grid Pair(string name, Control value)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("200,*"),
            MinHeight = 26,
        };
        grid.Children.Add(Text(name, "fieldname"));
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the address with its default handler. Any
    /// failure is shown in the status line instead of being thrown to the click handler.
    /// </summary>
    private void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetStatus(Lang.F("Ссылка не открылась: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Returns a 14×14 image from the brand assets. If loading fails, the exception is swallowed
    /// and the empty image keeps the same size, so the link row still lines up. High-quality
    /// interpolation softens the downscale of the larger mark files.
    /// </summary>
    private Control Brand(string file)
    {
        var image = new Image { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        try
        {
            image.Source = new Bitmap(AssetLoader.Open(new Uri("avares://FenveTix/Assets/brand/" + file)));
        }
        catch { }
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    private void FillAbout()
    {
        try
        {
            // Only Look equal to "light" picks the light logo; any other value uses the dark one.
            // If the asset fails to load, the logo is left out and the rest of the page is still
            // built.
            var logo = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri(
                    "avares://FenveTix/Assets/brand/logo-"
                    + (_settings.Look == "light" ? "light" : "dark") + "-1600.png"))),
                Height = 64,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 14),
            };
            SheetBody.Children.Add(logo);
        }
        catch { }

        // When Paths.Version is null, the title has no version suffix.
        SheetBody.Children.Add(new TextBlock
        {
            Classes = { "pagetitle" },
            Text = "FENVETIX " + (Paths.Version != null ? "v" + Paths.Version : ""),
        });

        // The local function Link below adds its rows into sites. Sites must be assigned before
        // the first Link call, because the function captures it.
        var sites = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
        Link(
            "PRIVEDOR.EXAMPLE",
            "https://privedor.example/",
            "Сайт Privedor - автора программы.",
            Brand("privedor-mark-64.png"));
        Link(
            "BRITEREL.EXAMPLE",
            "https://briterel.example/downloads/hub-manager",
            "Страница программы на сайте Briterel: все версии и загрузки.",
            Brand("briterel-mark-64.png"));
        Link(
            "GITHUB",
            "https://github.com/Privedor/hub-manager",
            "Репозиторий программы на GitHub: исходные тексты, релизы, обращения.",
            Icons.Mark("github", 14) ?? Sign("folder-git"));
        Link(
            "PAGES.PRIVEDOR.EXAMPLE",
            "https://pages.privedor.example/projects/hub-manager/",
            "Страница программы на сайте Privedor.",
            Brand("privedor-mark-64.png"));
        SheetBody.Children.Add(sites);

        SheetBody.Children.Add(Text(
            "Проект → чистая GIT-КОПИЯ → Git и сервер. Окно запускает настоящий git и показывает каждую команду целиком, с объяснением простыми словами: пользоваться и учиться одновременно. Свою работу - реестр, зеркало, проверки, Forgejo, учебную лабораторию - окно делает через консольную команду hub_cli.cmd: то же самое можно сделать без окна.",
            "note"));

        // Each row puts the badge in column 0 and the flat button in column 1. The tooltip carries
        // the longer description and the click opens the address.
        void Link(string site, string url, string tip, Control badge)
            {
                var row = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                        Margin = new Thickness(0, 2, 18, 2),
                    };
                badge.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(badge);
                var link = new Button
                {
                    Classes = { "flat" },
                    Content = site,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                ToolTip.SetTip(link, tip);
                link.Click += (_, _) => OpenUrl(url);
                Grid.SetColumn(link, 1);
                row.Children.Add(link);
                sites.Children.Add(row);
            }

        var details = new StackPanel { Spacing = 4, Margin = new Thickness(0, 12, 0, 0) };
        details.Children.Add(Pair("папка программы", Text(Paths.Root, "caption")));
        details.Children.Add(Pair("консольная команда", Text(Paths.Door + "  (hub_cli.cmd --help)", "caption")));
        // Shows how many operations Core.Canon.All holds at the moment the sheet is built.
        details.Children.Add(Pair("канон Git", Text(Lang.F("{0} операций - system_core\\core\\git_canon.py", Core.Canon.All.Count), "caption")));
        details.Children.Add(Pair("учебная лаборатория", Text(System.IO.Path.Combine(Paths.Root, "examples", "lab"), "caption")));
        details.Children.Add(Pair("лицензия", Text("Apache-2.0 · LICENSE, licenses\\", "caption")));
        details.Children.Add(Pair("значки", Text("Lucide (ISC), Simple Icons (CC0), JetBrains Mono (SIL OFL)", "caption")));
        SheetBody.Children.Add(details);
    }

    /// <summary>Колонка проектов с плашкой, РОДИТЕЛЬ и списком.</summary>
    private void BuildSide()
    {
        // _sideIds is reset to empty so the next ShowSide sees a different key and fills the new
        // list. With no projects the key stays empty and the list is left without a source.
        SideHost.Children.Clear();
        _sideIds = "";
        // The badge starts empty; ShowSide writes its "marked | total" text.
        _sideBadge = new TextBlock();
        var pill = new Border
        {
            Classes = { "pill" },
            Child = _sideBadge,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(pill, T("Отмечено | всего проектов в реестре."));
        _rootButton = new Button
        {
            Classes = { "tool" },
            Content = Sign("folder-open"),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_rootButton, "projects_root");
        _rootButton.Click += (_, _) => OpenRootMenu();
        ShowRootTip();

        var fold = new Button
        {
            Classes = { "tool" },
            Content = Sign("chevron-left"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(fold, T("Свернуть колонку проектов: странице - вся ширина."));
        AutomationProperties.SetAutomationId(fold, "side_fold");
        // Folding goes through OpenSide, so in a wide window the folded state is saved to the
        // settings.
        fold.Click += (_, _) => OpenSide(false);
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(10, 8, 6, 6),
        };
        head.Children.Add(Text("ПРОЕКТЫ", "cardtitle"));
        Grid.SetColumn(pill, 1);
        head.Children.Add(pill);
        Grid.SetColumn(_rootButton, 2);
        head.Children.Add(_rootButton);
        Grid.SetColumn(fold, 4);
        head.Children.Add(fold);

        // ALL adds every current project id to the marked set. It then forces a rebuild so every
        // row is drawn again with its mark.
        var all = Chip("ALL", false, () =>
            {
                foreach (var project in _projects)
                {
                    _markedProjects.Add(project.Id);
                }
                ShowSide(rebuild: true);
            }, "Отметить все проекты.");
        var clear = Chip("CLEAR", false, () =>
            {
                _markedProjects.Clear();
                ShowSide(rebuild: true);
            }, "Снять все отметки.");
        all.Margin = new Thickness(0, 0, 4, 0);
        // Resetting IsChecked after each click makes these chips act as one-shot buttons instead
        // of staying lit.
        all.Click += (_, _) => all.IsChecked = false;
        clear.Click += (_, _) => clear.IsChecked = false;
        var markRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 0, 8, 6),
        };
        markRow.Children.Add(all);
        markRow.Children.Add(clear);

        // The template returns an empty Panel for a null item, so no row builder is called without
        // a project.
        _sideList = Rows("side_projects");
        _sideList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ProjectItem>(
            (p, _) => p == null ? new Panel() : SideRow(p));
        _sideList.SelectionChanged += (_, _) =>
        {
            // Selection changes are ignored while ShowSide is filling the list, and when the
            // current project is chosen again, so neither reloads the page.
            if (_sideFilling || _sideList.SelectedItem is not ProjectItem item
                || item.Id == _project?.Id)
            {
                return;
            }
            if (_sideOver)                 // в наложении - выбрал и уйди
            {
                OpenSide(false);
            }
            SelectProject(item);
        };

        // Top parts are docked first and the commit block at the bottom. _sideList is added last
        // so it takes the space left between them.
        foreach (var part in new Control[] { head, markRow, new Border { Classes = { "hsep" }, Padding = new Thickness(0) } })
        {
            DockPanel.SetDock(part, Dock.Top);
            SideHost.Children.Add(part);
        }
        var commit = BuildMarkedCommit();
        DockPanel.SetDock(commit, Dock.Bottom);
        SideHost.Children.Add(commit);
        SideHost.Children.Add(_sideList);

        // The layout mode is set before the list is filled. Places are loaded only once, on the
        // first build.
        ShowSideMode();
        ShowSide();
        if (_places == null)
        {
            LoadPlaces();
        }
    }

    /// <summary>В широком окне колонка свёрнута или открыта по SideFolded;
    /// в узком (меньше 1550) она открывается наложением поверх страницы.</summary>
    private void ShowSideMode()
    {
        // OpenSide uses the same Settings.SideRoom threshold, so the folded state is saved and read
        // in the same mode.
        bool wide = ClientSize.Width >= Settings.SideRoom;
        // Leaving the overlay flag set would reopen the overlay the next time the window gets
        // narrow.
        if (wide)
        {
            _sideOverOpen = false;         // в широком окне бургером не пользуются
        }
        // Example: in a narrow window with _sideOverOpen true, open and _sideOver are true, so the
        // frame spans both columns at ZIndex 10 with no margin. In a wide window with SideFolded
        // false, the frame is docked in one column with an 8-pixel right margin and SideGap is
        // hidden.
        bool open = wide ? !_settings.SideFolded : _sideOverOpen;
        _sideOver = open && !wide;
        // SideGap stays visible whenever the page needs the gap: with the column closed, or under
        // an overlay.
        SideGap.IsVisible = !open || _sideOver;
        SideFrame.IsVisible = open;
        Grid.SetColumnSpan(SideFrame, _sideOver ? 2 : 1);
        SideFrame.ZIndex = _sideOver ? 10 : 0;
        SideFrame.Margin = _sideOver ? new Thickness(0) : new Thickness(0, 0, 8, 0);
    }

    private void OpenSide(bool open)
    {
        // Only the wide mode writes to the settings. In a narrow window the overlay state lives in
        // _sideOverOpen and is not saved.
        if (ClientSize.Width >= Settings.SideRoom)
        {
            _settings.SideFolded = !open;
            _settings.Save();
        }
        else
        {
            _sideOverOpen = open;
        }
        ShowSideMode();
    }

    private void WireSide()
    {
        SideOpenButton.Click += (_, _) => OpenSide(true);
        // Every resize recomputes the mode, so crossing Settings.SideRoom switches between docked
        // and overlay layout.
        SizeChanged += (_, _) => ShowSideMode();

        // Клик в поле за колонкой гасит наложение; само событие дальше
        // идёт к странице.
        LeftZone.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!_sideOver)
            {
                return;
            }
            // Tunnel routing runs this check before page controls handle the press. The position
            // is taken relative to SideFrame, so any point outside its bounds counts as outside
            // the column.
            var p = e.GetPosition(SideFrame);
            if (p.X < 0 || p.Y < 0 || p.X > SideFrame.Bounds.Width || p.Y > SideFrame.Bounds.Height)
            {
                OpenSide(false);
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void ShowSide(bool rebuild = false)
    {
        if (_sideList == null)
        {
            return;
        }

        // The key joins id=name pairs with "|", for example "a=Alpha|b=Beta". Adding, removing,
        // reordering or renaming a project changes the key and triggers a refill.
        string ids = string.Join("|", _projects.Select(p => p.Id + "=" + p.Name));
        // Marks for projects no longer in _projects are dropped, so the badge never counts
        // projects that have gone.
        _markedProjects.IntersectWith(_projects.Select(p => p.Id));
        _sideFilling = true;       // ItemsSource сбрасывает выбор
        // The finally block clears _sideFilling even if an assignment throws; otherwise the
        // selection handler would stay muted.
        try
        {
            if (rebuild || ids != _sideIds)
            {
                _sideIds = ids;
                _sidePills.Clear();
                // The list gets a snapshot copy of _projects, so later changes to the collection
                // show up only through the next ShowSide.
                _sideList.ItemsSource = _projects.ToList();
            }
            // Selects the row of the current project, or clears the selection when there is none
            // or it is not in the list.
            _sideList.SelectedItem = _projects.FirstOrDefault(p => p.Id == _project?.Id);
        }
        finally
        {
            _sideFilling = false;
        }
        // Example: 2 marked out of 5 projects reads "2 | 5".
        _sideBadge.Text = $"{_markedProjects.Count} | {_projects.Count}";
        ShowSideCount();
    }
}
