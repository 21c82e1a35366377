/*
 * Hosts a local web page in WebView2 and links it to the desktop: the page sends JSON messages
 * that switch capture, the minimap overlay and the chest markers on and off, and the form replies
 * with state messages through Send. Startup creates the WebView2 environment, retrying once on two
 * HRESULTs, maps a virtual host to the web folder and keeps navigation pinned to Page. While
 * capture is active, Ctrl+Alt hotkeys arrive in WndProc, and WinEvent hooks for foreground changes
 * and Alt+Tab switching call RefreshOverlays. RefreshOverlays shows the overlays only while the
 * foreground window belongs to a process whose executable name has the prefix checked in
 * ForegroundFortnite. Marker frames are validated, spread over two ChestMarkerWindow instances and
 * placed relative to the game window's client area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RotaDoTesouro {
sealed class Dashboard : Form {
    /// <summary>
    /// The only URL that navigation may reach, the only message source OnWebMessage accepts, and
    /// the only page Send posts to.
    /// </summary>
    internal const string Page = "https://rota-do-tesouro.local/index.html";
    /// <summary>
    /// WM_HOTKEY, and the ids passed to RegisterHotKey that WndProc reads back from WParam.
    /// </summary>
    private const int HotkeyMessage = 0x0312, MapKey = 1, ChestKey = 2, MarkerKey = 3;
    /// <summary>
    /// MOD_ALT | MOD_CONTROL | MOD_NOREPEAT, so holding a combination down fires it only once.
    /// </summary>
    private const uint CtrlAltNoRepeat = 0x4003;
    /// <summary>
    /// Opened in the default browser when startup fails and the user agrees.
    /// </summary>
    private const string Website = "https://app-home.example/";
    /// <summary>
    /// Overlay images must start with exactly this prefix; the rest is decoded as base64.
    /// </summary>
    private const string MapPrefix = "data:image/jpeg;base64,";
    /// <summary>
    /// WinEvent ids: foreground window changed, Alt+Tab switching started, and Alt+Tab switching
    /// ended.
    /// </summary>
    private const uint ForegroundEvent = 0x0003, SwitchStartEvent = 0x0014, SwitchEndEvent = 0x0015;
    /// <summary>
    /// The two HRESULTs for which startup waits and tries once more before reporting an error.
    /// </summary>
    private const int InvalidWebViewState = unchecked((int)0x8007139F), ProfileInUse = unchecked((int)0x80070020);
    private readonly WebView2 view = new WebView2();
    private readonly MinimapWindow overlay = new MinimapWindow();
    /// <summary>
    /// UpdateMarkersInView accepts at most as many points as there are windows here, so each point
    /// can get its own window.
    /// </summary>
    private readonly ChestMarkerWindow[] chestMarkers = { new ChestMarkerWindow(), new ChestMarkerWindow() };
    private readonly string webFolder;
    private readonly string profile;
    /// <summary>
    /// MaxJsonLength also serves as the raw character limit in OnWebMessage; the low recursion
    /// limit allows only shallow messages such as a list of point objects.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 96 * 1000, RecursionLimit = 4 };
    /// <summary>
    /// The delegate is kept in a field so it stays alive while the native hooks hold a pointer to
    /// it.
    /// </summary>
    private readonly WinEventProc onWindowEvent;
    /// <summary>
    /// Capture state set by the page; hotkeys, overlays and markers only work while it is true.
    /// </summary>
    private bool active;
    /// <summary>
    /// These flags record which registrations succeeded, so only those are unregistered and each is
    /// reported to the page.
    /// </summary>
    private bool mapHotkey;
    private bool chestHotkey;
    private bool markerHotkey;
    /// <summary>
    /// Starts as true; when the page turns it off, the map hotkey and the overlay are disabled.
    /// </summary>
    private bool mappingAllowed = true;
    private bool overlayEnabled;
    private bool markerEnabled;
    /// <summary>
    /// True between the Alt+Tab start and end events; while it is set, RefreshOverlays treats no
    /// game window as selected.
    /// </summary>
    private bool switching;
    /// <summary>
    /// Both hooks are shared by the overlay and the markers, and they are removed only when both
    /// features are off.
    /// </summary>
    private nint foregroundHook;
    private nint switchHook;
    /// <summary>
    /// The game window the markers are attached to; when it changes, the existing markers are
    /// cleared.
    /// </summary>
    private nint markerGameWindow;
    /// <summary>
    /// Chosen when the overlay is enabled; its WorkingArea and corner position the overlay.
    /// </summary>
    private Screen overlayScreen;
    private string corner = "bottom-right";

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback,
        uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint window, out WindowRect rectangle);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint window, ref Point point);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref int length);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    private delegate void WinEventProc(nint hook, uint eventType, nint window, int objectId, int childId,
        uint eventThread, uint time);

    [StructLayout(LayoutKind.Sequential)]
    struct WindowRect {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    /// <summary>
    /// Only sets up the form and the WebView control; the WebView2 startup runs from the Shown
    /// event, once the form exists as a message box owner.
    /// </summary>
    internal Dashboard(string webFolder, string profile) {
        this.webFolder = webFolder;
        this.profile = profile;
        // The method group is bound once so every SetWinEventHook call receives the same delegate
        // instance.
        onWindowEvent = OnWindowEvent;
        Text = "Rota do Tesouro";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1050, 750);
        MinimumSize = new Size(440, 520);
        BackColor = Color.FromArgb(29, 23, 18);
        view.DefaultBackgroundColor = BackColor;
        view.Dock = DockStyle.Fill;
        view.AllowExternalDrop = false;
        Controls.Add(view);
        Shown += Initialize;
    }

    /// <summary>
    /// stage records the current step so any error report can name it; the IsDisposed checks after
    /// each await stop work if the form was closed in the meantime.
    /// </summary>
    async void Initialize(object sender, EventArgs args) {
        string stage = "Verificação dos arquivos";
        try {
            // Without index.html the page cannot load, so the user is told to extract the whole
            // archive and the form closes.
            if (!File.Exists(Path.Combine(webFolder, "index.html"))) {
                ShowStartupError("Extraia todos os arquivos do ZIP na mesma pasta e abra Rota do Tesouro.exe.");
                return;
            }
            // This browser flag keeps page timers running at full rate while the window is in the
            // background.
            CoreWebView2EnvironmentOptions options =
                new CoreWebView2EnvironmentOptions("--disable-background-timer-throttling");
            CoreWebView2Environment environment = null;
            // On attempt 0, either retryable HRESULT waits 1.2 s and loops. On attempt 1 the
            // exception filter no longer matches, so the second failure falls through to the outer
            // COMException handler. Success leaves through break.
            for (int attempt = 0;; ++attempt) {
                try {
                    stage = "Inicialização do WebView2";
                    // A null browser folder uses the installed Evergreen runtime; profile is the
                    // user data folder.
                    environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
                    if (IsDisposed) return;
                    stage = "Abertura da janela do WebView2";
                    await view.EnsureCoreWebView2Async(environment);
                    if (IsDisposed) return;
                    break;
                } catch (COMException failure) when (attempt == 0 && (failure.HResult == InvalidWebViewState
                        || failure.HResult == ProfileInUse)) {
                    await Task.Delay(1200);
                    if (IsDisposed) return;
                }
            }
            stage = "Carregamento da página do app";
            CoreWebView2 core = view.CoreWebView2;
            // Serves webFolder under the virtual host; Deny means other origins cannot load these
            // files.
            core.SetVirtualHostNameToFolderMapping("rota-do-tesouro.local", webFolder,
                CoreWebView2HostResourceAccessKind.Deny);
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // Any navigation whose URI is not exactly Page is cancelled, so a link to another
            // file, or Page with a query string appended, does not load.
            core.NavigationStarting += static (object source, CoreWebView2NavigationStartingEventArgs navigation) =>
                navigation.Cancel = navigation.Uri != Page;
            // Marking the request handled without giving a new window suppresses every popup.
            core.NewWindowRequested += static (object source, CoreWebView2NewWindowRequestedEventArgs navigation) =>
                navigation.Handled = true;
            core.WebMessageReceived += OnWebMessage;
            core.Navigate(Page);
        } catch (WebView2RuntimeNotFoundException failure) {
            ShowStartupError(StartupDetails(
                "Instale o Microsoft Edge WebView2 Runtime (Evergreen) e abra o app novamente.", stage,
                failure.HResult));
        } catch (COMException failure) {
            ShowStartupError(DescribeStartupError(stage, failure.HResult));
        } catch (Exception failure) {
            ShowStartupError(StartupDetails("Falha ao abrir a Rota do Tesouro (" + failure.GetType().Name + ").",
                stage, failure.HResult));
        }
    }

    /// <summary>
    /// The signed HRESULT is cast to uint so the cases can be written as hex literals; for example,
    /// -2147024864 becomes 0x80070020 and gets the "data in use" advice.
    /// </summary>
    internal static string DescribeStartupError(string stage, int code) {
        string advice;
        switch (unchecked((uint)code)) {
            case 0x80070020u:
            case 0x8007139Fu:
                advice = "O WebView2 encontrou dados em uso. Reinicie o Windows e abra o app novamente.";
                break;
            case 0x80070005u:
                advice = "O Windows negou acesso durante a abertura. Verifique as permissões do WebView2 e da pasta de dados do app.";
                break;
            case 0x80070050u:
                advice = "Um arquivo está impedindo a criação da pasta de dados do app. Envie o código abaixo para identificar o arquivo.";
                break;
            case 0x80004005u:
            case 0x80070002u:
                advice = "O WebView2 falhou durante a abertura. Instale ou atualize o Microsoft Edge WebView2 Runtime (Evergreen).";
                break;
            default:
                advice = "O Windows interrompeu a abertura do app. Envie o código abaixo para identificar a causa.";
                break;
        }
        return StartupDetails(advice, stage, code);
    }

    /// <summary>
    /// Formats the code as eight hex digits; for example, -2147024891 is shown as 0x80070005.
    /// </summary>
    static string StartupDetails(string advice, string stage, int code) {
        return advice + "\n\nEtapa · " + stage + "\nCódigo do Windows · 0x"
            + unchecked((uint)code).ToString("X8");
    }

    /// <summary>
    /// The default button is No. Yes opens Website through the shell, and if the shell fails the
    /// address is shown instead. The form closes after either answer.
    /// </summary>
    void ShowStartupError(string message) {
        if (IsDisposed) return;
        if (MessageBox.Show(this, message + "\n\nAbrir a Rota do Tesouro no navegador?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2)
                == DialogResult.Yes) {
            try {
                Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true });
            } catch (Win32Exception) {
                MessageBox.Show(this, "Abra este endereço no navegador.\n\n" + Website, Text);
            }
        }
        Close();
    }

    /// <summary>
    /// Messages from any source other than Page are dropped. Oversized or malformed JSON makes the
    /// handler return, and unknown or missing types are ignored.
    /// </summary>
    void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
        if (args.Source != Page) return;
        Dictionary<string, object> message;
        string raw;
        try {
            raw = args.WebMessageAsJson;
            // The character count is checked before deserializing, so an oversized message is
            // never parsed.
            if (raw.Length > json.MaxJsonLength) return;
            message = json.Deserialize<Dictionary<string, object>>(raw);
        } catch (ArgumentException) {
            return;
        } catch (InvalidOperationException) {
            return;
        }
        if (message == null) return;
        object type;
        if (!message.TryGetValue("type", out type)) return;
        switch (type as string) {
            case "capture-state":
                object activeRaw;
                // Only a literal boolean true turns capture on; a missing value or the string
                // "true" turns capture off.
                SetCaptureActive(message.TryGetValue("active", out activeRaw) && true.Equals(activeRaw));
                break;
            case "toggle-overlay":
                // A toggle from the page uses the dashboard's screen, while the hotkey in WndProc
                // uses the screen under the cursor.
                ToggleOverlay(Screen.FromControl(this));
                break;
            case "toggle-marker":
                ToggleMarker();
                break;
            case "set-marker":
                object markerEnabledRaw;
                if (message.TryGetValue("enabled", out markerEnabledRaw) && markerEnabledRaw is bool)
                    SetMarkerEnabled((bool)markerEnabledRaw);
                break;
            case "mapping-enabled":
                object enabled;
                if (message.TryGetValue("enabled", out enabled) && enabled is bool)
                    SetMappingAllowed((bool)enabled);
                break;
            case "overlay-position":
                object selected;
                if (message.TryGetValue("corner", out selected) && MinimapWindow.ValidCorner(selected as string)) {
                    corner = (string)selected;
                    // An overlay that is already showing moves to the new corner right away;
                    // otherwise the corner is used the next time it opens.
                    if (overlay.IsOpen) overlay.ShowAt(overlayScreen.WorkingArea, corner);
                }
                break;
            case "overlay-frame":
                // Frames that arrive while the overlay is closed are discarded without decoding.
                if (!overlay.IsOpen) break;
                UpdateOverlay(message);
                break;
            case "marker-frame":
                UpdateMarker(message);
                break;
        }
    }

    /// <summary>
    /// Repeated calls with the same value do nothing. Turning capture on registers the three
    /// hotkeys, with the map key only if mapping is allowed, and reports which succeeded; a
    /// combination already taken elsewhere is reported as false. Turning capture off unregisters
    /// the hotkeys and hides everything, and RefreshOverlays sends the final states.
    /// </summary>
    void SetCaptureActive(bool enabled) {
        if (active == enabled) return;
        active = enabled;
        if (active) {
            mapHotkey = mappingAllowed && RegisterHotKey(Handle, MapKey, CtrlAltNoRepeat, (uint)Keys.M);
            chestHotkey = RegisterHotKey(Handle, ChestKey, CtrlAltNoRepeat, (uint)Keys.B);
            markerHotkey = RegisterHotKey(Handle, MarkerKey, CtrlAltNoRepeat, (uint)Keys.P);
            ReportHotkeys();
            return;
        }
        UnregisterHotkeys();
        ReportHotkeys();
        DisableOverlays();
        RefreshOverlays();
    }

    void UnregisterHotkeys() {
        if (mapHotkey) UnregisterHotKey(Handle, MapKey);
        if (chestHotkey) UnregisterHotKey(Handle, ChestKey);
        if (markerHotkey) UnregisterHotKey(Handle, MarkerKey);
        mapHotkey = chestHotkey = markerHotkey = false;
    }

    void ReportHotkeys() {
        Send(new { type = "hotkeys", map = mapHotkey, chest = chestHotkey, marker = markerHotkey });
    }

    /// <summary>
    /// Enabling registers the map hotkey only while capture is active. Disabling also turns the
    /// overlay off and removes the hooks if the marker is off too. The page hears about hotkeys
    /// only while capture is active.
    /// </summary>
    void SetMappingAllowed(bool allowed) {
        if (mappingAllowed == allowed) return;
        mappingAllowed = allowed;
        if (allowed) {
            mapHotkey = active && RegisterHotKey(Handle, MapKey, CtrlAltNoRepeat, (uint)Keys.M);
        } else {
            if (mapHotkey) UnregisterHotKey(Handle, MapKey);
            mapHotkey = false;
            overlayEnabled = false;
            StopHooksIfUnused();
            RefreshOverlays();
        }
        if (active) ReportHotkeys();
    }

    /// <summary>
    /// Enabling needs capture active, mapping allowed and working hooks; if the hooks cannot be
    /// installed, the overlay stays off. Either way, RefreshOverlays reports the resulting state.
    /// </summary>
    void ToggleOverlay(Screen screen) {
        if (!active || !mappingAllowed) return;
        if (overlayEnabled) {
            overlayEnabled = false;
            StopHooksIfUnused();
        } else if (StartOverlayHooks()) {
            overlayScreen = screen;
            overlayEnabled = true;
        }
        RefreshOverlays();
    }

    void ToggleMarker() {
        SetMarkerEnabled(!markerEnabled);
    }

    /// <summary>
    /// Needs capture to be active. Enabling succeeds only if the hooks are in place, so
    /// markerEnabled records whether StartOverlayHooks worked.
    /// </summary>
    void SetMarkerEnabled(bool enabled) {
        if (!active || markerEnabled == enabled) return;
        if (!enabled) {
            markerEnabled = false;
            StopHooksIfUnused();
        } else {
            markerEnabled = StartOverlayHooks();
        }
        RefreshOverlays();
    }

    /// <summary>
    /// A nonzero foregroundHook means the hooks already exist. Process and thread ids of 0 watch
    /// every process, and flags 0 (out of context) deliver callbacks to this thread's message loop.
    /// A failed switch hook only means switching is never set.
    /// </summary>
    bool StartOverlayHooks() {
        if (foregroundHook != IntPtr.Zero) return true;
        foregroundHook = SetWinEventHook(ForegroundEvent, ForegroundEvent, IntPtr.Zero, onWindowEvent, 0, 0,
            0);
        if (foregroundHook == IntPtr.Zero) return false;
        switchHook = SetWinEventHook(SwitchStartEvent, SwitchEndEvent, IntPtr.Zero, onWindowEvent, 0, 0, 0);
        return true;
    }

    /// <summary>
    /// Runs only once both features are off. It also resets switching, so a missed Alt+Tab end
    /// event cannot hide the overlays later.
    /// </summary>
    void StopHooksIfUnused() {
        if (overlayEnabled || markerEnabled) return;
        if (foregroundHook != IntPtr.Zero) UnhookWinEvent(foregroundHook);
        if (switchHook != IntPtr.Zero) UnhookWinEvent(switchHook);
        foregroundHook = switchHook = IntPtr.Zero;
        switching = false;
    }

    /// <summary>
    /// Used when capture stops and when the form closes; it turns both features off and removes
    /// every visible window.
    /// </summary>
    void DisableOverlays() {
        overlayEnabled = markerEnabled = false;
        StopHooksIfUnused();
        overlay.HideOverlay();
        ClearMarkers();
        markerGameWindow = IntPtr.Zero;
    }

    void OnWindowEvent(nint hook, uint eventType, nint window, int objectId, int childId, uint eventThread, uint time) {
        // Ignores events that arrive after both features are off; otherwise it tracks Alt+Tab
        // state and refreshes on every event.
        if (!overlayEnabled && !markerEnabled) return;
        if (eventType == SwitchStartEvent) switching = true;
        if (eventType == SwitchEndEvent) switching = false;
        RefreshOverlays();
    }

    /// <summary>
    /// selected is the game window only when it is in the foreground, capture is active, no Alt+Tab
    /// switch is in progress and a feature is on. When the game loses focus, next becomes zero and
    /// the markers are cleared; the page then receives both states.
    /// </summary>
    void RefreshOverlays() {
        nint selected = active && !switching && (overlayEnabled || markerEnabled)
            ? ForegroundFortnite() : IntPtr.Zero;
        bool visible = overlayEnabled && selected != IntPtr.Zero;
        if (visible && !overlay.IsOpen) overlay.ShowAt(overlayScreen.WorkingArea, corner);
        if (!visible) overlay.HideOverlay();
        nint next = markerEnabled ? selected : IntPtr.Zero;
        if (markerGameWindow != next) {
            ClearMarkers();
            markerGameWindow = next;
        }
        Send(new { type = "overlay-state", active = overlayEnabled, visible = overlay.IsOpen });
        Send(new { type = "marker-state", active = markerEnabled, attached = markerGameWindow != IntPtr.Zero });
    }

    /// <summary>
    /// Returns the foreground window when the file name of its process's executable starts with the
    /// game prefix, and zero if any lookup fails. The process handle is opened with limited query
    /// access and is always closed in finally.
    /// </summary>
    static nint ForegroundFortnite() {
        nint window = GetForegroundWindow();
        uint processId;
        if (window == IntPtr.Zero || GetWindowThreadProcessId(window, out processId) == 0) return IntPtr.Zero;
        nint process = OpenProcess(0x1000, false, processId);
        if (process == IntPtr.Zero) return IntPtr.Zero;
        try {
            StringBuilder path = new StringBuilder(512);
            // length goes in as the buffer capacity and comes back as the number of characters
            // written.
            int length = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref length)
                && Path.GetFileName(path.ToString()).StartsWith("FortniteClient-", StringComparison.OrdinalIgnoreCase)
                ? window : IntPtr.Zero;
        } finally {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Markers appear only while their attached window is still in the foreground. A clear flag or
    /// an empty client area removes them.
    /// </summary>
    void UpdateMarker(Dictionary<string, object> message) {
        if (markerGameWindow == IntPtr.Zero || GetForegroundWindow() != markerGameWindow) {
            ClearMarkers();
            return;
        }
        object clear;
        if (message.TryGetValue("clear", out clear) && true.Equals(clear)) {
            ClearMarkers();
            return;
        }
        WindowRect rectangle;
        Point origin = Point.Empty;
        // The client rectangle always starts at 0,0, so Right and Bottom are its width and height.
        // For example, a 1920x1080 client area at screen point 0,0 gives the view rectangle
        // 0,0,1920,1080.
        if (!GetClientRect(markerGameWindow, out rectangle)
                || !ClientToScreen(markerGameWindow, ref origin) || rectangle.Right <= 0 || rectangle.Bottom <= 0) {
            ClearMarkers();
            return;
        }
        UpdateMarkersInView(message, new Rectangle(origin, new Size(rectangle.Right, rectangle.Bottom)));
    }

    /// <summary>
    /// Points use thousandths of the view. A point needs an id, an x from 0 to 1000, a distance
    /// from 0 to 5000, an opacity from 1 to 255 and an id not already used; a point that fails
    /// these checks is skipped. A window already showing the same id is reused so that marker stays
    /// in place.
    /// </summary>
    void UpdateMarkersInView(Dictionary<string, object> message, Rectangle view) {
        object rawPoints;
        IList points = message.TryGetValue("points", out rawPoints) ? rawPoints as IList : null;
        List<MarkerSample> samples = new List<MarkerSample>(2);
        // More than two points is treated the same as none, and every marker fades.
        if (points != null && points.Count <= chestMarkers.Length) {
            foreach (object raw in points) {
                Dictionary<string, object> data = raw as Dictionary<string, object>;
                MarkerSample sample = new MarkerSample();
                if (data != null
                        && ReadInt(data, "id", 0, int.MaxValue, out sample.Id)
                        && ReadInt(data, "x", 0, 1000, out sample.X)
                        && ReadInt(data, "distance", 0, 5000, out sample.Distance)
                        && ReadInt(data, "opacity", 1, 255, out sample.Opacity)
                        && !samples.Exists(delegate (MarkerSample point) { return point.Id == sample.Id; })) {
                    // A missing or out-of-range y defaults to 430, that is 43% of the view height.
                    if (!ReadInt(data, "y", 0, 1000, out sample.Y)) sample.Y = 430;
                    if (!ReadInt(data, "number", 0, 99, out sample.Number)) sample.Number = 0;
                    if (!ReadInt(data, "level", -1, 1, out sample.Level)) sample.Level = 0;
                    if (!ReadInt(data, "side", -1, 1, out sample.Side)) sample.Side = 0;
                    object fixedRaw;
                    object visual;
                    sample.Fixed = data.TryGetValue("fixed", out fixedRaw) && true.Equals(fixedRaw);
                    sample.Visual = data.TryGetValue("visual", out visual) && true.Equals(visual);
                    sample.Window = Array.Find(chestMarkers,
                        delegate (ChestMarkerWindow window) { return window.TargetId == sample.Id; });
                    samples.Add(sample);
                }
            }
        }
        if (samples.Count == 0) {
            foreach (ChestMarkerWindow marker in chestMarkers) marker.Fade();
            return;
        }
        // A sample without a window first takes a window with no target that no other sample
        // holds, and otherwise any window no sample holds. With at most two samples and two
        // windows, one is always free.
        foreach (MarkerSample sample in samples) {
            if (sample.Window == null) {
                sample.Window = Array.Find(chestMarkers,
                        delegate (ChestMarkerWindow window) {
                            return window.TargetId < 0 && !samples.Exists(
                                delegate (MarkerSample point) { return point.Window == window; });
                        })
                    ?? Array.Find(chestMarkers,
                        delegate (ChestMarkerWindow window) {
                            return !samples.Exists(
                                delegate (MarkerSample point) { return point.Window == window; });
                        });
            }
        }

        // Two markers count as stacked when they are less than 63 px apart horizontally and 41 px
        // apart vertically. For example, in a 1920x1080 view, x 500 and 520 gives 38.4 px and y
        // 430 and 440 gives 10.8 px, so they are stacked.
        bool stacked = samples.Count == 2 && Math.Abs(samples[0].X - samples[1].X) * (view.Width / 1000.0) < 63
            && Math.Abs(samples[0].Y - samples[1].Y) * (view.Height / 1000.0) < 41;
        foreach (MarkerSample sample in samples) {
            // When the markers are stacked, a non-visual marker moves up 41 px if the other marker
            // is visual, or if it uses the second window when neither is visual. Two visual
            // markers are not moved.
            int vertical = stacked && !sample.Visual && (samples.Exists(
                    delegate (MarkerSample point) { return point.Visual; })
                    || sample.Window == chestMarkers[1]) ? -41 : 0;
            // Opacity has already been checked to be between 1 and 255, so the byte cast keeps its
            // value.
            sample.Window.SetTarget(view, sample.Id, sample.X / 1000.0, sample.Distance, (byte)sample.Opacity, vertical,
                sample.Y / 1000.0, sample.Fixed, sample.Visual, sample.Number, sample.Level, sample.Side);
        }
        // Windows not used in this frame fade out rather than clearing at once.
        foreach (ChestMarkerWindow marker in chestMarkers)
            if (!samples.Exists(delegate (MarkerSample point) { return point.Window == marker; })) marker.Fade();
    }

    void ClearMarkers() {
        foreach (ChestMarkerWindow marker in chestMarkers) marker.Clear();
    }

    /// <summary>
    /// JavaScriptSerializer returns int only for whole numbers that fit in an int, so values like
    /// 12.5 or strings fail. result is 0 whenever false is returned for a missing or wrongly typed
    /// value.
    /// </summary>
    static bool ReadInt(Dictionary<string, object> message, string key, int min, int max, out int result) {
        result = 0;
        object raw;
        if (!message.TryGetValue(key, out raw) || !(raw is int)) return false;
        result = (int)raw;
        return result >= min && result <= max;
    }

    /// <summary>
    /// A non-negative integer count is required. showCount is true unless it is literally false. A
    /// missing image updates only the count. An image must carry the prefix, decode from base64 and
    /// be exactly MapSize square, and invalid data leaves the previous frame in place.
    /// </summary>
    void UpdateOverlay(Dictionary<string, object> message) {
        object countRaw;
        if (!message.TryGetValue("count", out countRaw) || !(countRaw is int) || (int)countRaw < 0) return;
        object imageRaw;
        message.TryGetValue("image", out imageRaw);
        object showCountRaw;
        bool showCount = !message.TryGetValue("showCount", out showCountRaw) || !false.Equals(showCountRaw);
        string image = imageRaw as string;
        if (image == null) {
            overlay.SetFrame(null, (int)countRaw, showCount, null);
            return;
        }
        if (!image.StartsWith(MapPrefix, StringComparison.Ordinal)) return;
        try {
            using (MemoryStream stream = new MemoryStream(
                Convert.FromBase64String(image.Substring(MapPrefix.Length))))
            using (Image picture = Image.FromStream(stream))
                if (picture.Width == MinimapWindow.MapSize && picture.Height == MinimapWindow.MapSize)
                    overlay.SetFrame(new Bitmap(picture), (int)countRaw, showCount, ReadMapLocation(message));
        } catch (FormatException) {
        } catch (ArgumentException) { }
    }

    /// <summary>
    /// Gives a location only when x and y are integers and span is a positive integer; otherwise
    /// null.
    /// </summary>
    static MapLocation? ReadMapLocation(Dictionary<string, object> message) {
        object raw;
        if (!message.TryGetValue("location", out raw)) return null;
        Dictionary<string, object> location = raw as Dictionary<string, object>;
        object x, y, span;
        return location != null
            && location.TryGetValue("x", out x) && x is int
            && location.TryGetValue("y", out y) && y is int
            && location.TryGetValue("span", out span) && span is int && (int)span > 0
            ? new MapLocation((int)x, (int)y, (int)span) : null;
    }

    /// <summary>
    /// Before WebView2 has started, or while another URL is loaded, messages are dropped.
    /// </summary>
    void Send(object message) {
        if (view.CoreWebView2 != null && view.CoreWebView2.Source == Page)
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
    }

    protected override void WndProc(ref Message message) {
        // Hotkeys are handled only while capture is active; other ids and all other messages go to
        // the base handler.
        if (message.Msg == HotkeyMessage && active) {
            switch (message.WParam.ToInt32()) {
                case MapKey:
                    ToggleOverlay(Screen.FromPoint(Cursor.Position));
                    return;
                case ChestKey:
                    Send(new { type = "mark-chest" });
                    return;
                case MarkerKey:
                    ToggleMarker();
                    return;
            }
        }
        base.WndProc(ref message);
    }

    protected override void OnFormClosed(FormClosedEventArgs args) {
        // Hotkeys are unregistered while the window handle is still valid; then the hooks are
        // removed and the overlay windows are disposed.
        UnregisterHotkeys();
        DisableOverlays();
        overlay.Dispose();
        foreach (ChestMarkerWindow marker in chestMarkers) marker.Dispose();
        base.OnFormClosed(args);
    }

    /// <summary>
    /// One validated point from a marker frame, together with the marker window assigned to show
    /// it.
    /// </summary>
    sealed class MarkerSample {
        internal int Id;
        internal int X;
        internal int Y;
        internal int Distance;
        internal int Opacity;
        internal int Number;
        internal int Level;
        internal int Side;
        internal bool Fixed;
        internal bool Visual;
        internal ChestMarkerWindow Window;
    }
}
}
