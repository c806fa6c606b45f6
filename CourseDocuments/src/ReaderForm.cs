/*
 * Declares the instance state of the sealed reader form and the user32 functions it calls through
 * platform invoke. The state covers login, directory and file browsing, page display and
 * downloading, an embedded desktop surface, learning marks and notes, network, idle and
 * screen-capture protection. Mutable flags sit beside the readonly controls, and the generation
 * counters are plain ints. Every import binds a Win32 function by name, so its signature must
 * match the native one exactly.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CourseDocuments;

sealed partial class ReaderForm : Form
{
  /// <summary>
  /// Being const, this value is compiled into each place that reads it, so changing it means
  /// rebuilding rather than setting it at run time.
  /// </summary>
  const bool RemoteDevelopment = false;
  readonly DeviceIdentity device;
  readonly VaultApi api;
  readonly TextBox server;
  readonly TextBox username;
  readonly TextBox password;
  readonly Button login;
  readonly ReaderDirectoryRefresh refresh;
  readonly ToolTip directoryToolTip;
  readonly SplitContainer directorySplit;
  readonly ReaderDirectoryTree documents;
  readonly List<DocumentItem> readableDocuments;
  readonly Panel loginPanel;
  readonly Label loginMessage;
  readonly Label accountLabel;
  readonly Button logout;
  TableLayoutPanel? readerShell;
  bool positioningPages;
  int priorityPage;
  readonly ContinuousPages pages;
  readonly Label emptyState;
  readonly ReadingCanvas canvas;
  readonly Label pageLabel;
  readonly Label message;
  readonly Label protection;
  readonly System.Windows.Forms.Timer timer;
  string currentId = "";
  int currentPage;
  int pageCount;
  int currentVersion;
  int generation;
  bool loading;
  bool pendingPages;
  bool layingOutPages;
  bool checking;
  bool captureProtection;
  CancellationTokenSource? pageDownload;
  /// <summary>
  /// Starts at -1 rather than the int default of 0, the same starting value as lastPreloadPage
  /// below.
  /// </summary>
  int downloadingPage = -1;
  long slowPagesUntil;
  ReaderAccountStore savedAccounts = new();
  bool rememberReaderPassword;
  readonly System.Windows.Forms.Timer anomalyTimer;
  /// <summary>
  /// Both remote states start as the literal "normal", the same starting text used by the capture
  /// and display whitelist states further down.
  /// </summary>
  string remoteIncidentState = "normal";
  string remoteQueryState = "normal";
  bool priorWindowsRemote;
  readonly ReaderRemoteHistory remoteHistory;
  readonly Panel browserPanel;
  readonly Panel readingPanel;
  readonly ReaderFileGrid files;
  readonly TextBox fileSearch;
  readonly CheckBox includeCategories;
  readonly Label directoryTitle;
  readonly Label fileCount;
  readonly Label fileEmpty;
  readonly Label readingTitle;
  readonly Button backToFiles;
  DirectoryItem? currentDirectory;
  bool changingDirectory;
  readonly PictureBox courseCoverImage;
  readonly Label courseCoverPlaceholder;
  /// <summary>
  /// Ordinal comparison matches keys by exact character codes, case-sensitive and independent of
  /// culture, so "A1" and "a1" are two separate entries.
  /// </summary>
  readonly Dictionary<string, int> courseCoverRevisions = new(StringComparer.Ordinal);
  int coverGeneration;
  DesktopSurface? desktop;
  readonly Panel desktopViewport;
  readonly System.Windows.Forms.Timer desktopTimer;
  bool desktopReading;
  bool desktopDirty;
  bool desktopWorking;
  bool desktopClosing;
  bool desktopModal;
  bool desktopDialog;
  Rectangle desktopBounds = Rectangle.Empty;
  string desktopSnapshot = "";
  string desktopCover = "";
  Image? desktopCoverSource;
  LearningMark? desktopMark;
  PageAnchor? desktopAnchor;
  string desktopDoc = "";
  int desktopVersion;
  string? sessionAlertId;
  string? sessionAlertText;
  ReaderDiagnosticReport? diagnosticReport;
  bool diagnosticWorking;
  readonly System.Windows.Forms.Timer safetyTimer;
  bool checkingSafety;
  bool securityBlocked;
  readonly HtmlDocumentReader htmlReader;
  readonly System.Windows.Forms.Timer htmlTimer;
  int lastContextDismiss;
  PageAnchor? lastHtmlAnchor;
  PageAnchor? lastHtmlFurthest;
  bool pollingHtml;
  string htmlChunkKey = "";
  /// <summary>
  /// A HashSet drops duplicates, so adding the same page number twice leaves one entry and Add
  /// returns false the second time.
  /// </summary>
  readonly HashSet<int> htmlViews = [];
  /// <summary>
  /// The idle window is fixed here at 15 minutes when the form is constructed; changing it means
  /// editing this initializer.
  /// </summary>
  readonly ReaderIdleClock readerIdle = new(TimeSpan.FromMinutes(15));
  readonly System.Windows.Forms.Timer idleTimer;
  readonly Button bookmarkButton;
  readonly Button noteButton;
  readonly Button marksButton;
  readonly Button allMarksButton;
  readonly Button restartReading;
  readonly Panel learningDrawer;
  readonly TextBox markSearch;
  readonly CheckBox currentMarksOnly;
  readonly DataGridView markList;
  readonly TextBox markDetails;
  readonly Label learningStatus;
  readonly ComboBox markKindFilter;
  readonly Label markEmpty;
  readonly Panel markDetailsArea;
  readonly TableLayoutPanel markDetailsPreview;
  readonly TableLayoutPanel markDrawerLayout;
  bool populatingLearningMarks;
  bool layingOutMarkDrawer;
  readonly Panel noteEditor;
  readonly TextBox noteTitle;
  readonly TextBox noteText;
  readonly ComboBox noteCategory;
  readonly ComboBox noteColor;
  readonly Button saveNote;
  readonly Button cancelNote;
  readonly Button locateMark;
  readonly Button editMark;
  readonly Button relocateMark;
  readonly Button deleteMark;
  readonly System.Windows.Forms.Timer learningTimer;
  readonly System.Windows.Forms.Timer highlightTimer;
  /// <summary>
  /// Uses the default string comparer, which for string keys is also ordinal and case-sensitive.
  /// </summary>
  readonly Dictionary<string, PendingLearning> learningPending = [];
  LearningState learningState = new();
  bool learningAvailable;
  bool syncingLearning;
  bool learningClosing;
  Task? learningSyncTask;
  LearningMark? selectedLearningMark;
  string? editorId;
  string? editorDocumentId;
  string? relocatingId;
  int editorVersion;
  PageAnchor? editorAnchor;
  string editorKind = "";
  string editorBaseline = "";
  long learningRefreshRevision;
  ContextMenuStrip? markContext;
  Form? floatingNote;
  TextBox? floatingText;
  ComboBox? floatingColor;
  Button? floatingSave;
  Func<string>? floatingSnapshot;
  string floatingBaseline = "";
  bool floatingSaving;
  bool floatingClosing;
  long rateAlertUntil;
  NetworkReadingTarget? networkTarget;
  bool networkSuspended;
  long nextNetworkCheck;
  int networkRetryDelay;
  string? desktopNavigationId;
  string? desktopNavigationDocument;
  PageAnchor? desktopNavigationViewport;
  Panel? notePopupHost;
  DesktopSurface? notePopupWeb;
  NoteOutsideClickFilter? noteOutsideFilter;
  string? notePopupSession;
  string? notePopupBadgeRequest;
  Point notePopupAnchor;
  Point notePopupOwnerOrigin;
  bool notePopupEditing;
  bool notePopupSaving;
  bool notePopupSuppressed;
  int notePopupGeneration;
  int notePopupHeight;
  ReaderOpeningTrace? openingTrace;
  int[]? pageSourceWidths;
  int preloadDirection;
  int lastPreloadPage = -1;
  readonly HashSet<int> pendingPageViews = [];
  /// <summary>
  /// Ordinal keys like courseCoverRevisions; the long values are stored per key with no unit shown
  /// here.
  /// </summary>
  readonly Dictionary<string, long> pageWarmUntil = new(StringComparer.Ordinal);
  string pageWarmToken = "";
  bool warmingFirstPage;
  readonly ReaderPageZoom pageZoom;
  int desktopPageMaxWidth;
  readonly ReaderProgressStore readingProgress = new();
  string progressAccount = "";
  Panel? readingContextHost;
  DesktopSurface? readingContextWeb;
  NoteOutsideClickFilter? readingContextOutside;
  string? readingContextSession;
  string readingContextDocument = "";
  string readingContextAccount = "";
  int readingContextVersion;
  PageAnchor? readingContextAnchor;
  PageAnchor? readingContextViewport;
  Point readingContextOrigin;
  readonly System.Windows.Forms.Timer screenTimer;
  bool screenReady;
  bool screenInterrupted;
  ReaderScreenBlock screenBlock = ReaderScreenBlock.None;
  ReaderScreenBlock screenNotifiedBlock = ReaderScreenBlock.None;
  string? captureFailure;
  /// <summary>
  /// Initialized to an empty array rather than null, so it can be enumerated or its Length read
  /// before anything assigns it.
  /// </summary>
  CaptureTool[] captureRunning = [];
  string captureWhitelistState = "normal";
  string displayWhitelistState = "normal";
  string? protectionAlertId;
  string? protectionAlertText;
  /// <summary>
  /// SetLastError lets Marshal.GetLastWin32Error report why the call failed; the affinity argument
  /// is the Win32 display-affinity value controlling whether the window's pixels appear in screen
  /// captures.
  /// </summary>
  [DllImport("user32.dll", SetLastError = true)]
  static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
  /// <summary>
  /// Reads the window's current display affinity into the out parameter and returns false if the
  /// query fails, so the out value is only meaningful on true.
  /// </summary>
  [DllImport("user32.dll", SetLastError = true)]
  static extern bool GetWindowDisplayAffinity(IntPtr window, out uint affinity);
  /// <summary>
  /// Releases the mouse capture held by a window of the calling thread.
  /// </summary>
  [DllImport("user32.dll")]
  static extern bool ReleaseCapture();
  [DllImport("user32.dll")]
  static extern IntPtr SendMessage(IntPtr hwnd, int msg, nint wparam, nint lparam);
  [DllImport("user32.dll")]
  static extern bool ShowScrollBar(IntPtr hwnd, int bar, bool show);
  [DllImport("user32.dll")]
  static extern bool GetLastInputInfo(ref LastInputInfo info);
  [DllImport("user32.dll")]
  static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")]
  static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
}
