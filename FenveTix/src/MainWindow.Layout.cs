/*
 * Builds the whole main window in code: a header band, then a shell with a section row, a layer
 * card, the page and terminal zones, a sheet overlay and a status bar. Each named control is
 * created through Register, which stores it in a field and records it in one NameScope. That scope
 * is attached to the window and completed only after the last control is built. Theme-dependent
 * values go through Resource so they follow resource changes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using FenveTix.Views;
using Path = Avalonia.Controls.Shapes.Path;

namespace FenveTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every field starts as null! and gets its control in InitializeComponent, so none may be read
    /// before that call.
    /// </summary>
    private Button TitleButton = null!;
    private TextBlock VersionText = null!;
    private FitRow ToolRow = null!;
    private ToggleButton ExplainButton = null!;
    private ToggleButton LangRu = null!;
    private ToggleButton LangEn = null!;
    private ToggleButton ThemeButton = null!;
    private MenuItem ThemeVault = null!;
    private MenuItem ThemeCode = null!;
    private MenuItem ThemeDark = null!;
    private MenuItem ThemeLight = null!;
    private ToggleButton SheetSettings = null!;
    private ToggleButton SheetAbout = null!;
    private Grid Shell = null!;
    private Grid SectionRow = null!;
    private StackPanel LayerRow = null!;
    private TextBlock LayerPath = null!;
    private Button OpenFolderButton = null!;
    private Button OpenCodeButton = null!;
    private Button OpenTerminalButton = null!;
    private Grid Zones = null!;
    private Grid LeftZone = null!;
    private Border SideGap = null!;
    private Button SideOpenButton = null!;
    private Panel PageHost = null!;
    private TextBlock PageNote = null!;
    private Border SideFrame = null!;
    private DockPanel SideHost = null!;
    private Grid OpsRow = null!;
    private Border RightZone = null!;
    private StackPanel RiskLegend = null!;
    private Button LogsButton = null!;
    private Button CopyLogButton = null!;
    private Button ClearLogButton = null!;
    private Button WideLogButton = null!;
    private ScrollViewer LogScroll = null!;
    private StackPanel LogPages = null!;
    private Grid ActivityRow = null!;
    private Ellipse ActivityDot = null!;
    private TextBlock ActivityText = null!;
    private Border TemplateNote = null!;
    private TextBlock TemplateText = null!;
    private ToggleButton ShellGit = null!;
    private ToggleButton ShellPs = null!;
    private ToggleButton ShellCmd = null!;
    private TextBox CommandBox = null!;
    private Button CommandHistoryButton = null!;
    private Button CommandRunButton = null!;
    private Border SheetHost = null!;
    private ScrollViewer SheetScroll = null!;
    private StackPanel SheetBody = null!;
    private Button SheetClose = null!;
    private Grid StateRow = null!;
    private TextBlock CrumbText = null!;
    private StackPanel CoachRow = null!;
    private TextBlock CoachText = null!;
    private TextBlock StatusText = null!;
    private TextBlock ClockText = null!;
    private Button StopButton = null!;

    /// <summary>
    /// The name is set on the element and used as the scope key, so both always match; returning
    /// the element lets the field be assigned in the same expression.
    /// </summary>
    private static T Register<T>(NameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    private static void Resource(Control target, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable keeps the property tracking the key, so a theme that
        // replaces "AppBg" restyles the window instead of keeping the first value.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static Path IconPath(string tag)
    {
        // The Path gets no geometry here; only the "icon" class and a Tag such as "folder-open"
        // are set.
        return new Path { Classes = { "icon" }, Tag = tag };
    }

    /// <summary>
    /// Zones uses "*,9,400": the page area fills the rest (at least 700), a 9-pixel splitter sits
    /// between, and the terminal starts at 400. SheetHost spans Shell rows 1–2 and is added after
    /// them, so when shown it covers the layer card and the zones.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Title = "FenveTix";
        Width = 1600;
        Height = 900;
        MinWidth = 1280;
        MinHeight = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Resource(this, BackgroundProperty, "AppBg");
        Resource(this, ForegroundProperty, "TextMain");
        Resource(this, FontFamilyProperty, "FontUi");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FenveTix/Assets/app.ico")));
        Resource(this, FontSizeProperty, "FontBase");

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;

        // header band
        var headband = new Border { Classes = { "headband" } };
        Grid.SetRow(headband, 0);
        root.Children.Add(headband);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        headband.Child = header;

        TitleButton = Register(scope, "TitleButton", new Button { Classes = { "brand" } });
        Grid.SetColumn(TitleButton, 0);
        AutomationProperties.SetAutomationId(TitleButton, "title_about");
        ToolTip.SetTip(TitleButton, "О программе: версия, папки, лицензия.");
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        brand.Children.Add(new TextBlock
        {
            Text = "FENVETIX",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        VersionText = Register(scope, "VersionText", new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center });
        brand.Children.Add(VersionText);
        TitleButton.Content = brand;
        header.Children.Add(TitleButton);

        ToolRow = Register(scope, "ToolRow", new FitRow
        {
            Spacing = 6,
            Margin = new Thickness(16, 0, 16, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(ToolRow, 1);
        header.Children.Add(ToolRow);

        var switches = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(switches, 2);
        header.Children.Add(switches);

        ExplainButton = Register(scope, "ExplainButton", new ToggleButton { Classes = { "switch" }, Margin = new Thickness(0, 0, 8, 0) });
        AutomationProperties.SetAutomationId(ExplainButton, "explain");
        ToolTip.SetTip(ExplainButton, "Объяснять команды: под каждой командой в терминале - строка простыми словами: что она сделала и как её отменить. Выключите, когда станет привычно.");
        var explainContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        explainContent.Children.Add(IconPath("graduation-cap"));
        explainContent.Children.Add(new TextBlock { Text = "ОБЪЯСНЯТЬ" });
        ExplainButton.Content = explainContent;
        switches.Children.Add(ExplainButton);

        LangRu = Register(scope, "LangRu", new ToggleButton { Classes = { "switch" }, Content = "RU", Margin = new Thickness(0, 0, 4, 0) });
        ToolTip.SetTip(LangRu, "Язык окна: русский.");
        switches.Children.Add(LangRu);

        LangEn = Register(scope, "LangEn", new ToggleButton { Classes = { "switch" }, Content = "EN", Margin = new Thickness(0, 0, 8, 0) });
        ToolTip.SetTip(LangEn, "Язык окна: английский.");
        switches.Children.Add(LangEn);

        ThemeButton = Register(scope, "ThemeButton", new ToggleButton { Classes = { "switch", "icon" }, Margin = new Thickness(0) });
        ToolTip.SetTip(ThemeButton, "Тема: Briterel Vault Dark (по умолчанию), Briterel Code Dark, Briterel Dark или Briterel Light.");
        var themeMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        ThemeVault = Register(scope, "ThemeVault", new MenuItem { Header = "Briterel Vault Dark", ToggleType = MenuItemToggleType.Radio });
        themeMenu.Items.Add(ThemeVault);
        ThemeCode = Register(scope, "ThemeCode", new MenuItem { Header = "Briterel Code Dark", ToggleType = MenuItemToggleType.Radio });
        themeMenu.Items.Add(ThemeCode);
        ThemeDark = Register(scope, "ThemeDark", new MenuItem { Header = "Briterel Dark", ToggleType = MenuItemToggleType.Radio });
        themeMenu.Items.Add(ThemeDark);
        ThemeLight = Register(scope, "ThemeLight", new MenuItem { Header = "Briterel Light", ToggleType = MenuItemToggleType.Radio });
        themeMenu.Items.Add(ThemeLight);
        ThemeButton.Flyout = themeMenu;
        ThemeButton.Content = IconPath("sun");
        switches.Children.Add(ThemeButton);

        SheetSettings = Register(scope, "SheetSettings", new ToggleButton { Classes = { "switch" }, Content = "SETTINGS", Margin = new Thickness(8, 0, 4, 0) });
        AutomationProperties.SetAutomationId(SheetSettings, "sheet_settings");
        ToolTip.SetTip(SheetSettings, "Настройки окна: шрифты и размеры, подтверждение опасных команд, где лежат настройки и журналы.");
        switches.Children.Add(SheetSettings);

        SheetAbout = Register(scope, "SheetAbout", new ToggleButton { Classes = { "switch" }, Content = "ABOUT", Margin = new Thickness(0) });
        AutomationProperties.SetAutomationId(SheetAbout, "sheet_about");
        ToolTip.SetTip(SheetAbout, "О программе: версия, папки, лицензия.");
        switches.Children.Add(SheetAbout);

        // shell
        Shell = Register(scope, "Shell", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(10, 8, 10, 8),
            Focusable = true
        });
        Grid.SetRow(Shell, 1);
        root.Children.Add(Shell);

        SectionRow = Register(scope, "SectionRow", new Grid { Margin = new Thickness(0, 0, 0, 7) });
        Grid.SetRow(SectionRow, 0);
        Shell.Children.Add(SectionRow);

        var layerCard = new Border { Classes = { "card" }, Padding = new Thickness(9, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(layerCard, 1);
        Shell.Children.Add(layerCard);

        var layerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        layerCard.Child = layerGrid;

        LayerRow = Register(scope, "LayerRow", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(LayerRow, 0);
        layerGrid.Children.Add(LayerRow);

        LayerPath = Register(scope, "LayerPath", new TextBlock
        {
            Classes = { "caption" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 10, 0)
        });
        Grid.SetColumn(LayerPath, 1);
        layerGrid.Children.Add(LayerPath);

        var layerTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(layerTools, 2);
        layerGrid.Children.Add(layerTools);

        OpenFolderButton = Register(scope, "OpenFolderButton", new Button { Classes = { "tool" }, Content = IconPath("folder-open") });
        AutomationProperties.SetAutomationId(OpenFolderButton, "open_folder");
        ToolTip.SetTip(OpenFolderButton, "Открыть папку слоя в Проводнике.");
        layerTools.Children.Add(OpenFolderButton);

        OpenCodeButton = Register(scope, "OpenCodeButton", new Button { Classes = { "tool" }, Content = IconPath("file-text") });
        AutomationProperties.SetAutomationId(OpenCodeButton, "open_code");
        ToolTip.SetTip(OpenCodeButton, "Открыть слой в VS Code (путь к Code.exe - ОБСЛУЖИВАНИЕ).");
        layerTools.Children.Add(OpenCodeButton);

        OpenTerminalButton = Register(scope, "OpenTerminalButton", new Button { Classes = { "tool" }, Content = IconPath("square-terminal") });
        AutomationProperties.SetAutomationId(OpenTerminalButton, "open_terminal");
        ToolTip.SetTip(OpenTerminalButton, "Внешний терминал в корне репозитория слоя, сразу git status.");
        layerTools.Children.Add(OpenTerminalButton);

        // zones
        Zones = Register(scope, "Zones", new Grid { ColumnDefinitions = new ColumnDefinitions("*,9,400") });
        Grid.SetRow(Zones, 2);
        Shell.Children.Add(Zones);

        LeftZone = Register(scope, "LeftZone", new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            MinWidth = 700
        });
        Grid.SetColumn(LeftZone, 0);
        Zones.Children.Add(LeftZone);

        SideGap = Register(scope, "SideGap", new Border { Width = 20, IsVisible = false });
        Grid.SetRow(SideGap, 0);
        Grid.SetColumn(SideGap, 0);
        SideOpenButton = Register(scope, "SideOpenButton", new Button
        {
            Classes = { "crumb" },
            Width = 20,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 0, 0),
            Content = IconPath("chevron-right")
        });
        AutomationProperties.SetAutomationId(SideOpenButton, "side_open");
        ToolTip.SetTip(SideOpenButton, "Показать колонку проектов.");
        SideGap.Child = SideOpenButton;
        LeftZone.Children.Add(SideGap);

        var pageFrame = new Border { Classes = { "frame" }, Padding = new Thickness(0) };
        Grid.SetRow(pageFrame, 0);
        Grid.SetColumn(pageFrame, 1);
        var pagePanel = new Panel();
        PageHost = Register(scope, "PageHost", new Panel { Margin = new Thickness(12, 10, 12, 12) });
        pagePanel.Children.Add(PageHost);
        PageNote = Register(scope, "PageNote", new TextBlock
        {
            Classes = { "note" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            IsVisible = false
        });
        pagePanel.Children.Add(PageNote);
        pageFrame.Child = pagePanel;
        LeftZone.Children.Add(pageFrame);

        SideFrame = Register(scope, "SideFrame", new Border
        {
            Classes = { "frame" },
            Padding = new Thickness(0),
            Width = 210,
            Margin = new Thickness(0, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        });
        Grid.SetRow(SideFrame, 0);
        Grid.SetColumn(SideFrame, 0);
        SideHost = Register(scope, "SideHost", new DockPanel());
        SideFrame.Child = SideHost;
        LeftZone.Children.Add(SideFrame);

        var opsBar = new Border { Classes = { "card", "opsbar" }, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(8, 7, 8, 7) };
        Grid.SetRow(opsBar, 1);
        Grid.SetColumnSpan(opsBar, 2);
        OpsRow = Register(scope, "OpsRow", new Grid());
        opsBar.Child = OpsRow;
        LeftZone.Children.Add(opsBar);

        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        Zones.Children.Add(splitter);

        // terminal
        RightZone = Register(scope, "RightZone", new Border { Classes = { "card" }, Padding = new Thickness(9, 7, 8, 8), MinWidth = 400 });
        Grid.SetColumn(RightZone, 2);
        Zones.Children.Add(RightZone);

        var terminal = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto") };
        RightZone.Child = terminal;

        var terminalHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetRow(terminalHeader, 0);
        terminal.Children.Add(terminalHeader);

        var terminalTitle = new TextBlock { Classes = { "cardtitle" }, Text = "ТЕРМИНАЛ", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(terminalTitle, 0);
        terminalHeader.Children.Add(terminalTitle);

        var legendRow = new FitRow
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
            ClipToBounds = true
        };
        Grid.SetColumn(legendRow, 1);
        RiskLegend = Register(scope, "RiskLegend", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 });
        legendRow.Children.Add(RiskLegend);
        terminalHeader.Children.Add(legendRow);

        var logTools = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(logTools, 2);
        terminalHeader.Children.Add(logTools);

        LogsButton = Register(scope, "LogsButton", new Button { Classes = { "tool" }, Margin = new Thickness(0, 0, 4, 0), Content = IconPath("file-text") });
        ToolTip.SetTip(LogsButton, "Открыть папку logs: отчёты зеркала, проверок и журнал окна.");
        logTools.Children.Add(LogsButton);

        CopyLogButton = Register(scope, "CopyLogButton", new Button { Classes = { "tool" }, Margin = new Thickness(0, 0, 4, 0), Content = IconPath("copy") });
        ToolTip.SetTip(CopyLogButton, "Весь текст терминала - в буфер обмена.");
        logTools.Children.Add(CopyLogButton);

        ClearLogButton = Register(scope, "ClearLogButton", new Button { Classes = { "tool" }, Margin = new Thickness(0, 0, 4, 0), Content = IconPath("eraser") });
        ToolTip.SetTip(ClearLogButton, "Очистить терминал. Журнал окна в logs остаётся.");
        logTools.Children.Add(ClearLogButton);

        WideLogButton = Register(scope, "WideLogButton", new Button { Classes = { "tool" }, Margin = new Thickness(0), Content = IconPath("maximize-2") });
        ToolTip.SetTip(WideLogButton, "Развернуть терминал на всё окно и вернуть обратно.");
        logTools.Children.Add(WideLogButton);

        var logBackground = new Border { Classes = { "listbg" }, CornerRadius = new CornerRadius(5) };
        Grid.SetRow(logBackground, 1);
        terminal.Children.Add(logBackground);

        LogScroll = Register(scope, "LogScroll", new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Grid.SetRow(LogScroll, 1);
        LogPages = Register(scope, "LogPages", new StackPanel { Margin = new Thickness(8, 6, 8, 6) });
        Resource(LogPages, TextElement.FontFamilyProperty, "FontGrid");
        Resource(LogPages, TextElement.FontSizeProperty, "FontLog");
        Resource(LogPages, TextElement.ForegroundProperty, "LogPlain");
        LogScroll.Content = LogPages;
        terminal.Children.Add(LogScroll);

        ActivityRow = Register(scope, "ActivityRow", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(9, 6, 8, 0),
            IsVisible = false
        });
        Grid.SetRow(ActivityRow, 2);
        ActivityDot = Register(scope, "ActivityDot", new Ellipse { Classes = { "livedot" }, Margin = new Thickness(0, 1, 8, 0) });
        Grid.SetColumn(ActivityDot, 0);
        ActivityRow.Children.Add(ActivityDot);
        ActivityText = Register(scope, "ActivityText", new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(ActivityText, 1);
        Resource(ActivityText, TextBlock.FontFamilyProperty, "FontGrid");
        Resource(ActivityText, TextBlock.FontSizeProperty, "FontLog");
        Resource(ActivityText, TextBlock.ForegroundProperty, "LogPlain");
        ActivityRow.Children.Add(ActivityText);
        terminal.Children.Add(ActivityRow);

        TemplateNote = Register(scope, "TemplateNote", new Border
        {
            Classes = { "templatenote" },
            Margin = new Thickness(0, 7, 0, 0),
            IsVisible = false
        });
        Grid.SetRow(TemplateNote, 3);
        var templateGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var templateIcon = IconPath("info");
        templateIcon.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(templateIcon, 0);
        templateGrid.Children.Add(templateIcon);
        TemplateText = Register(scope, "TemplateText", new TextBlock { TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(TemplateText, 1);
        templateGrid.Children.Add(TemplateText);
        TemplateNote.Child = templateGrid;
        terminal.Children.Add(TemplateNote);

        var commandRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 7, 0, 0)
        };
        Grid.SetRow(commandRow, 4);
        terminal.Children.Add(commandRow);

        ShellGit = Register(scope, "ShellGit", new ToggleButton { Classes = { "switch" }, Content = "GIT", Margin = new Thickness(0, 0, 4, 0) });
        Grid.SetColumn(ShellGit, 0);
        AutomationProperties.SetAutomationId(ShellGit, "command_shell_git");
        ToolTip.SetTip(ShellGit, "Строка - команда git: «status», «log --oneline» или целиком «git ...». Идёт в корне репозитория выбранного слоя.");
        commandRow.Children.Add(ShellGit);

        ShellPs = Register(scope, "ShellPs", new ToggleButton { Classes = { "switch" }, Content = "PS", Margin = new Thickness(0, 0, 4, 0) });
        Grid.SetColumn(ShellPs, 1);
        AutomationProperties.SetAutomationId(ShellPs, "command_shell_ps");
        ToolTip.SetTip(ShellPs, "PowerShell 7 программы (App\\BriterelPs.exe), в корне репозитория слоя.");
        commandRow.Children.Add(ShellPs);

        ShellCmd = Register(scope, "ShellCmd", new ToggleButton { Classes = { "switch" }, Content = "CMD", Margin = new Thickness(0, 0, 6, 0) });
        Grid.SetColumn(ShellCmd, 2);
        AutomationProperties.SetAutomationId(ShellCmd, "command_shell_cmd");
        ToolTip.SetTip(ShellCmd, "Командная строка Windows (cmd.exe) в кодировке UTF-8, в корне репозитория слоя.");
        commandRow.Children.Add(ShellCmd);

        CommandBox = Register(scope, "CommandBox", new TextBox
        {
            Classes = { "masks" },
            Height = 24,
            MinHeight = 24,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(CommandBox, 3);
        Resource(CommandBox, FontFamilyProperty, "FontGrid");
        AutomationProperties.SetAutomationId(CommandBox, "command_box");
        ToolTip.SetTip(CommandBox, "Команда: Enter запускает, стрелки - прежние команды. Опасные команды окно спросит.");
        commandRow.Children.Add(CommandBox);

        CommandHistoryButton = Register(scope, "CommandHistoryButton", new Button { Classes = { "tool" }, Margin = new Thickness(4, 0, 0, 0), Content = IconPath("history") });
        Grid.SetColumn(CommandHistoryButton, 4);
        AutomationProperties.SetAutomationId(CommandHistoryButton, "command_history");
        ToolTip.SetTip(CommandHistoryButton, "Прежние команды: закреплённые первыми. Команду можно взять, закрепить или убрать из списка.");
        commandRow.Children.Add(CommandHistoryButton);

        CommandRunButton = Register(scope, "CommandRunButton", new Button { Classes = { "tool" }, Margin = new Thickness(4, 0, 0, 0), Content = IconPath("play") });
        Grid.SetColumn(CommandRunButton, 5);
        AutomationProperties.SetAutomationId(CommandRunButton, "command_run");
        ToolTip.SetTip(CommandRunButton, "Выполнить команду (Enter). Пока идёт другая, команда ждёт своей очереди.");
        commandRow.Children.Add(CommandRunButton);

        // sheet
        SheetHost = Register(scope, "SheetHost", new Border { Classes = { "frame" }, IsVisible = false });
        Grid.SetRow(SheetHost, 1);
        Grid.SetRowSpan(SheetHost, 2);
        var sheetPanel = new Panel();
        SheetScroll = Register(scope, "SheetScroll", new ScrollViewer
        {
            Margin = new Thickness(22, 18, 22, 18),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        SheetBody = Register(scope, "SheetBody", new StackPanel
        {
            Spacing = 6,
            MaxWidth = 1120,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 24, 0)
        });
        SheetScroll.Content = SheetBody;
        sheetPanel.Children.Add(SheetScroll);
        SheetClose = Register(scope, "SheetClose", new Button
        {
            Classes = { "tool" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 12, 0),
            Content = IconPath("x")
        });
        ToolTip.SetTip(SheetClose, "Закрыть и вернуться к разделам (Esc).");
        sheetPanel.Children.Add(SheetClose);
        SheetHost.Child = sheetPanel;
        Shell.Children.Add(SheetHost);

        // status bar
        StateRow = Register(scope, "StateRow", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(2, 7, 0, 0),
            MinHeight = 24
        });
        Grid.SetRow(StateRow, 3);
        Shell.Children.Add(StateRow);

        CrumbText = Register(scope, "CrumbText", new TextBlock
        {
            Classes = { "status" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0)
        });
        Grid.SetColumn(CrumbText, 0);
        StateRow.Children.Add(CrumbText);

        CoachRow = Register(scope, "CoachRow", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(CoachRow, 1);
        var coachIcon = IconPath("lightbulb");
        coachIcon.Classes.Add("coach");
        CoachRow.Children.Add(coachIcon);
        CoachText = Register(scope, "CoachText", new TextBlock
        {
            Classes = { "coach" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        CoachRow.Children.Add(CoachText);
        StateRow.Children.Add(CoachRow);

        var stateRight = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(stateRight, 2);
        StateRow.Children.Add(stateRight);

        StatusText = Register(scope, "StatusText", new TextBlock
        {
            Classes = { "status" },
            Text = "Готово.",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 420
        });
        stateRight.Children.Add(StatusText);

        ClockText = Register(scope, "ClockText", new TextBlock { Classes = { "num", "fact", "idle" }, VerticalAlignment = VerticalAlignment.Center });
        stateRight.Children.Add(ClockText);

        StopButton = Register(scope, "StopButton", new Button { Classes = { "small", "burn" }, IsVisible = false });
        AutomationProperties.SetAutomationId(StopButton, "stop");
        ToolTip.SetTip(StopButton, "Остановить идущую команду вместе со всем, что она запустила.");
        var stopContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        stopContent.Children.Add(IconPath("square"));
        stopContent.Children.Add(new TextBlock { Text = "СТОП" });
        StopButton.Content = stopContent;
        stateRight.Children.Add(StopButton);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
