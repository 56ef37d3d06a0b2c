/*
 * Builds and configures the application's main Avalonia window and holds the fields that its other
 * partial members share, from log buffers and selection sets to form controls and run state. The
 * constructor runs in a fixed order. Settings load first, because language, theme, window size,
 * journal width, fonts and sizes all come from them. Then the markup is initialized, runner events
 * are hooked, the wiring and legend builders run, and the window is moved off screen if needed.
 * Startup work waits for the Opened event, and screenshots are taken only after that work
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenveTix.Core;
using FenveTix.Views;

namespace FenveTix
{
    public partial class MainWindow : Window
    {
        private readonly Settings _settings;
        private readonly Runner _runner = new();
        private readonly StringBuilder _logAll = new();
        private const int LogAllLimit = 16_000_000;
        private const int LogLimit = 5_000;
        private const int PageLines = 100;
        private readonly List<int> _pageLines = new();
        private readonly List<int> _pageRuns = new();
        private readonly List<(Run Run, Hue Hue)> _logRuns = new();
        private int _logShown;
        private bool _scrollPosted;
        private readonly Ansi _ansi = new();
        private bool _wide;
        private double _journalWidth = 470;
        private List<string> _remoteNames = new();
        private string _branchPick = "";
        /// <summary>
        /// The null! initializer only silences the nullable warning. These fields hold null until
        /// they are assigned, and any access before that throws NullReferenceException.
        /// </summary>
        private ListBox _branchList = null!;
        private StackPanel _branchCard = null!;
        private Border _underway = null!;
        private TextBox _newBranch = null!;
        private TextBox _stashMessage = null!;
        private List<BranchRow> _branchRows = new();
        private List<GitRef> _refs = new();
        private readonly Dictionary<Key, System.Action> _keys = new();
        private System.Action _ctrlEnter = null!;
        private string _selected = "";
        /// <summary>
        /// The ordinal comparer matches keys on exact characters, so entries that differ only in
        /// letter case are kept as separate members; the same holds for the other ordinal sets and
        /// maps below.
        /// </summary>
        private readonly HashSet<string> _marked = new(StringComparer.Ordinal);
        private string _stageFilter = "all";
        private string _browse = "";
        private string _diffMode = "work";
        private string _quick = "";
        private readonly Dictionary<string, string> _outOfProfile = new(StringComparer.Ordinal);
        private ListBox? _files;
        private TextBlock? _panelStatus;
        private TextBlock? _crumbs;
        private Grid? _flow;
        private Panel? _diffBody;
        private StackPanel? _diffHead;
        private TextBox? _subject;
        private TextBox? _scope;
        private TextBox? _series;
        private TextBox? _version;
        private CheckBox? _tagBox;
        private CheckBox? _onlyMarked;
        private CheckBox? _amend;
        private StackPanel? _commitTypeRow;
        private TextBlock? _preview;
        private TextBlock? _guard;
        private StackPanel? _modeRow;
        private List<FileRow> _rows = new();
        private int _diffAsk;
        private CommandHistory _commands;
        private readonly Queue<(string, string, string)> _queued = new();
        private int _recall = -1;
        private string _typed = "";
        /// <summary>
        /// This is a PowerShell prelude that switches console output and $OutputEncoding to UTF-8
        /// and asks for ANSI color rendering. The last assignment sits in a try with an empty
        /// catch, so any error it raises is swallowed rather than stopping the script.
        /// </summary>
        private const string PsStart = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n$OutputEncoding = [System.Text.Encoding]::UTF8\ntry { $PSStyle.OutputRendering = 'ANSI' } catch {}\n";
        private string? _foldersAt;
        private string _foldersPick = "";
        private string _foldersQuick = "";
        private List<(string, string, string)>? _places;
        private ListBox? _folderList;
        private TextBlock? _folderCrumbs;
        private TextBlock? _folderStatus;
        private WrapPanel? _placeRow;
        /// <summary>
        /// These are four column widths in Avalonia's grid syntax: 24, 84 and 112 are fixed sizes,
        /// and the star column takes whatever space remains.
        /// </summary>
        private const string FolderColumns = "24,*,84,112";
        private string? _commit;
        private string _historyFile = "";
        private string _historyView = "graph";
        private int _historyAsked;
        private bool _historyAll = true;
        private string _historyFind = "";
        private ListBox? _commits;
        private StackPanel? _commitDetails;
        private StackPanel? _historyTabs;
        private TextBox? _refField;
        private List<GitCommit> _historyCommits = new();
        private List<CommitRow> _commitRows = new();
        private int _commitAsk;
        private TextBox? _markedSubject;
        private Button? _markedCommit;
        private int _markedDone;
        private int _markedClean;
        private int _markedStopped;
        private bool _marking;
        private bool _markedHalt;
        private StackPanel? _profileBox;
        private Grid? _planTiles;
        private ListBox? _planList;
        private CheckBox? _dryRun;
        private JsonObject? _plan;
        private readonly List<ProjectItem> _projects = new();
        private ProjectItem _project;
        private GitState _state;
        private string _repoKind = "missing";
        private string _repoTop = "";
        /// <summary>Live state of every layer, so the project pills can agree with it.</summary>
        private Dictionary<string, GitState> _layerStates = new();
        private JsonObject _tools;
        private DispatcherTimer? _refreshTimer;
        private bool _refreshing;
        private bool _refreshAgain;
        private ListBox? _projectList;
        private StackPanel? _record;
        private TextBox? _cloneUrl;
        private Dictionary<string, JsonObject> _batchStatus = new();
        /// <summary>
        /// There are seven columns, and only the second, the star, stretches; every other width is
        /// fixed.
        /// </summary>
        private const string ProjectColumns = "26,*,88,84,32,84,62";
        private TextBox? _recSource, _recMirror, _recDocs, _recBranch;
        private string? _runName = "";
        private DateTime _started;
        /// <summary>
        /// The timer ticks once per second; only its interval is set here, and starting and
        /// stopping are left to the code that uses it.
        /// </summary>
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly Queue<Step> _steps = new();
        private Step? _step;
        private readonly StringBuilder _quietOutput = new();
        private bool _asking;
        private readonly List<Control> _starters = new();
        private bool _closeAfterRun;
        private bool _closeAsking;
        private readonly Dictionary<string, (Border Border, TextBlock Label)> _badges = new();
        private ListBox? _findings, _reports;
        private StackPanel? _checks;
        private JsonObject _safety;
        private string _sheet = "";
        private readonly HashSet<string> _markedProjects = new(StringComparer.Ordinal);
        private ListBox? _sideList;
        private TextBlock? _sideBadge;
        private Button? _rootButton;
        private readonly Dictionary<string, (Border Border, TextBlock Count)> _sidePills = new(StringComparer.Ordinal);
        private string _sideIds = "";
        private bool _sideFilling;
        /// <summary>
        /// The last column is Auto, so it sizes to its content, while the star column fills the
        /// rest.
        /// </summary>
        private const string SideColumns = "22,*,Auto";
        private bool _sideOverOpen;
        private bool _sideOver;
        private string _rootPath = "";
        private string _rootShipped = "";
        private string _registryFile = "";
        private bool _rootChosenHere;
        private ListBox? _remoteList;
        private StackPanel? _access;
        private string _platform = "github", _urlType = "ssh";
        private TextBox? _remoteName, _owner, _repoName, _server, _sshPort;
        private TextBlock? _builtUrl;
        private Panel? _platformRow, _urlTypeRow;
        private JsonObject _authReport;
        private string _url = "";
        private TextBox? _forgejoUrl, _forgejoLogin, _forgejoToken;

        public MainWindow()
        {
            _settings = Settings.Load();
            Lang.Set(_settings.LanguageInUse);
            // Apply the theme before building the UI.
            if (Avalonia.Application.Current is not null) Avalonia.Application.Current.RequestedThemeVariant = App.Variant(_settings.Look);
            InitializeComponent();
            // The saved size is restored only when both dimensions reach the window's minimums. If
            // either one falls short, the size from the markup stays.
            if (_settings.Width >= MinWidth && _settings.Height >= MinHeight)
            { Width = _settings.Width; Height = _settings.Height; }
            // Only overwrite the journal width for the old 470 default.
            if (_settings.JournalWidth == 470) _settings.JournalWidth = 400;
            // The journal column is applied only if its width is at least RightZone.MinWidth, and
            // it is capped so the left zone keeps its minimum plus 60 spare. For example, with
            // Width 1000 and LeftZone.MinWidth 600, the cap is max(RightZone.MinWidth, 340), so a
            // width of 400 shrinks to 340 when RightZone.MinWidth is 340 or less. Width here is
            // the restored size if it was accepted above, otherwise the markup default.
            if (_settings.JournalWidth >= RightZone.MinWidth)
                Zones.ColumnDefinitions[2].Width = new GridLength(Math.Min(_settings.JournalWidth,
                    Math.Max(RightZone.MinWidth, Width - LeftZone.MinWidth - 60)));
            // The "vault" style class is set only for the vault look; Set also removes it for any
            // other look.
            Classes.Set("vault", _settings.Look == "vault");
            App.SetFonts(_settings.UiFont, _settings.LogFont);
            App.SetSizes(_settings.UiShift, _settings.LogSize);
            // The pixel grid follows the render scaling and is re-applied whenever ScalingChanged
            // fires, for instance when the window moves to a display with a different scale.
            PixelGrid.Apply(RenderScaling);
            ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);
            var version = Paths.Version;
            // Without a known version, the title is just the product name and the footer reads
            // "version unknown". The footer also shows the current year.
            Title = version is null ? "FenveTix" : $"FenveTix v{version}";
            VersionText.Text = $"{(version is null ? "version unknown" : "v" + version)} • {DateTime.Now.Year}";
            _runner.Output += OnOutput;
            _runner.Finished += OnFinished;
            // Window errors reported through Guard.Told are appended to the log tagged "[GUI
            // ERROR]", and a fixed status line points to the logs.
            Guard.Told = m => { AppendLines(new[] { "[GUI ERROR] " + m }, false); SetStatus("Ошибка окна записана в logs."); };
            Wire();
            WireProject();
            WireSide();
            WireCommand();
            BuildLegend();
            // Walks always run off screen. Screenshot runs stay off screen unless
            // BRITEREL_SHOT_ON_SCREEN is exactly "1".
            var offScreen = Program.Walk || (Program.ShotFolder.Length > 0
                && System.Environment.GetEnvironmentVariable("BRITEREL_SHOT_ON_SCREEN") != "1");
            // Off-screen mode hides the window from the taskbar and does not take focus. It uses
            // manual placement so that the Position assignment is honored instead of a computed
            // startup location.
            if (offScreen)
            {
                ShowInTaskbar = false;
                ShowActivated = false;
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = OffScreen;
            }
            MarkTheme();
            MarkLanguage();
            ExplainButton.IsChecked = _settings.Explain;
            Lang.Walk(this);
            Closing += OnClosing;
            // Every activation of the window, including a return from another application,
            // requests a refresh through RefreshSoon(400).
            Activated += (_, _) => RefreshSoon(400);
            Opened += async (_, _) =>
            {
                // Keep the window off screen for walks and shots.
                if (offScreen) Position = OffScreen;
                // StartUp is awaited first, so screenshots capture the state after startup. Shots
                // run only when a shot folder was given.
                await StartUp();
                if (Program.ShotFolder.Length > 0) await TakeShots(Program.ShotFolder);
            };
        }
    }
}
