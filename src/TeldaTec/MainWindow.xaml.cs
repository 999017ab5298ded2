/*
 * Hosts the app's web front end in a WebView2 control inside a window with a custom title bar, and
 * connects the page to native code. The window clamps its size, adapts the title bar to its width,
 * and marks the title-bar buttons as click-through regions. Startup loads the WebView, installs
 * page-hardening and bridge scripts, and serves bundled files from a fixed virtual HTTPS host.
 * Page messages pass an origin check, then either update title-bar state or go to NativeBridge.
 * Title-bar actions post events back to the page. Renderer crashes trigger a throttled reload.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace TeldaTec;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The same options serialize
    /// requests, responses and pushed events.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private bool _updateCheckStarted;
    private DesktopBridgeOriginPolicy? _bridgeOriginPolicy;
    private bool _enforcingMinimumWindowSize;
    private const long RendererReloadIntervalMs = 60_000;
    /// <summary>
    /// This value makes the first crash's elapsed time huge, so the first reload is immediate.
    /// Using half of MinValue keeps TickCount64 minus it from overflowing.
    /// </summary>
    private long _lastRendererReloadTicks = long.MinValue / 2;
    /// <summary>
    /// True while a delayed reload is pending. Further crashes in that window add no second timer.
    /// </summary>
    private bool _rendererReloadScheduled;
    /// <summary>
    /// Set only from the page's identity message. It gates whether search may open and whether the
    /// search button shows.
    /// </summary>
    private bool _signedIn;

    public MainWindow()
    {
        // The title bar is set up before the first Resize so its colours and insets apply from the
        // start.
        InitializeComponent();
        ConfigureTitleBar();
        var appWindow = AppWindow;
        appWindow.SetIcon("Assets/AppIcon.ico");
        appWindow.Resize(new SizeInt32(960, 640));
        appWindow.Changed += OnAppWindowChanged;
        // The Changed handler only runs on later size changes, so the initial width is applied
        // here once.
        UpdateAdaptiveTitleBar(appWindow.Size.Width);
        Closed += (_, _) => DesktopUpdateService.OnNormalClose();
        Activated += OnFirstActivated;
        WebView.Loaded += OnWebViewLoaded;
    }

    private void ConfigureTitleBar()
    {
        // Without title-bar customization, the custom XAML bar is hidden and its row shrunk to
        // zero. The system title bar is used instead.
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            AppTitleBar.Visibility = Visibility.Collapsed;
            TitleBarRow.Height = new GridLength(0);
            return;
        }

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        var titleBar = AppWindow.TitleBar;
        // Tall height gives the caption buttons room beside the search box and the history and
        // profile controls.
        titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        var brand = Color.FromArgb(255, 47, 143, 91);
        var white = Microsoft.UI.Colors.White;
        var hover = Color.FromArgb(255, 38, 118, 75);
        var pressed = Color.FromArgb(255, 32, 95, 62);
        // The inactive colour is reused for the title text in OnWindowActivationChanged, so the
        // text and caption buttons dim together.
        var inactive = Color.FromArgb(255, 215, 235, 221);
        titleBar.BackgroundColor = brand;
        titleBar.ForegroundColor = white;
        titleBar.InactiveBackgroundColor = brand;
        titleBar.InactiveForegroundColor = inactive;
        titleBar.ButtonBackgroundColor = brand;
        titleBar.ButtonForegroundColor = white;
        titleBar.ButtonHoverBackgroundColor = hover;
        titleBar.ButtonHoverForegroundColor = white;
        titleBar.ButtonPressedBackgroundColor = pressed;
        titleBar.ButtonPressedForegroundColor = white;
        titleBar.ButtonInactiveBackgroundColor = brand;
        titleBar.ButtonInactiveForegroundColor = inactive;

        // Insets and click-through regions depend on the bar's laid-out size, so they are
        // recomputed on load and on every size change.
        AppTitleBar.Loaded += (_, _) =>
        {
            UpdateTitleBarInsets();
            UpdateTitleBarPassthroughRegions();
        };
        AppTitleBar.SizeChanged += (_, _) =>
        {
            UpdateTitleBarInsets();
            UpdateTitleBarPassthroughRegions();
        };
        Activated += OnWindowActivationChanged;
    }

    private void UpdateTitleBarInsets()
    {
        // The AppWindow insets are in physical pixels while XAML widths are in scaled units. For
        // example, a RightInset of 207 at scale 1.5 becomes a 138-unit column. With no XamlRoot
        // yet, a scale of 1 is assumed.
        var scale = AppTitleBar.XamlRoot?.RasterizationScale ?? 1;
        TitleBarLeftInset.Width = new GridLength(AppWindow.TitleBar.LeftInset / scale);
        TitleBarRightInset.Width = new GridLength(AppWindow.TitleBar.RightInset / scale);
    }

    private void UpdateTitleBarPassthroughRegions()
    {
        // Passthrough regions only matter when content fills the title bar, and the scale is
        // unknown until the bar is in a XamlRoot.
        if (!ExtendsContentIntoTitleBar || AppTitleBar.XamlRoot is null) return;
        var scale = AppTitleBar.XamlRoot.RasterizationScale;
        var controls = new FrameworkElement[] { HistoryBackButton, HistoryForwardButton, SearchButton, SearchBox, ProfileButton };
        var rects = controls
            .Where(control => control.Visibility == Visibility.Visible && control.ActualWidth > 0 && control.ActualHeight > 0)
            .Select(control =>
            {
                // TransformToVisual(null) gives window-relative bounds in scaled units.
                // Multiplying by the scale gives physical pixels: a button at X 100 and width 40
                // at scale 1.5 maps to X 150 and width 60.
                var bounds = control.TransformToVisual(null).TransformBounds(new Rect(0, 0, control.ActualWidth, control.ActualHeight));
                return new RectInt32(
                    (int)Math.Round(bounds.X * scale),
                    (int)Math.Round(bounds.Y * scale),
                    (int)Math.Round(bounds.Width * scale),
                    (int)Math.Round(bounds.Height * scale));
            })
            .ToArray();
        // The full set is replaced each call. Any control not listed here behaves as draggable
        // caption area.
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id).SetRegionRects(NonClientRegionKind.Passthrough, rects);
    }

    /// <summary>
    /// Defers the recompute to a later dispatcher callback instead of measuring inside the handler
    /// that just changed visibility or width.
    /// </summary>
    private void QueueTitleBarPassthroughUpdate() => DispatcherQueue.TryEnqueue(UpdateTitleBarPassthroughRegions);

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // While this handler is itself resizing, the flag makes a nested Changed call return early
        // and avoids a resize loop.
        if (!args.DidSizeChange || _enforcingMinimumWindowSize) return;
        var clamped = DesktopWindowLayoutPolicy.Clamp(sender.Size.Width, sender.Size.Height);
        // Resize only runs when DesktopWindowLayoutPolicy.Clamp changed a dimension. Either way
        // the title bar adapts to the clamped width.
        if (clamped != (sender.Size.Width, sender.Size.Height))
        {
            _enforcingMinimumWindowSize = true;
            sender.Resize(new SizeInt32(clamped.Width, clamped.Height));
            _enforcingMinimumWindowSize = false;
        }
        UpdateAdaptiveTitleBar(clamped.Width);
    }

    private void UpdateAdaptiveTitleBar(int width)
    {
        // The width is the AppWindow size in pixels, compared against the policy thresholds. The
        // name hides first, and the search box narrows from 340 to 220 below the compact width.
        ProfileName.Visibility = width < DesktopWindowLayoutPolicy.NarrowTitleBarWidth ? Visibility.Collapsed : Visibility.Visible;
        SearchBox.Width = width < DesktopWindowLayoutPolicy.CompactTitleBarWidth ? 220 : 340;
        QueueTitleBarPassthroughUpdate();
    }

    private void OnWindowActivationChanged(object sender, WindowActivatedEventArgs args)
    {
        var inactive = args.WindowActivationState == WindowActivationState.Deactivated;
        // The colour values match the inactive title-bar colour set in ConfigureTitleBar.
        TitleBarText.Foreground = new SolidColorBrush(inactive ? Color.FromArgb(255, 215, 235, 221) : Microsoft.UI.Colors.White);
    }
    private async void OnFirstActivated(object sender, WindowActivatedEventArgs args)
    {
        // The flag and the unsubscribe together keep later activations from starting a second
        // update check.
        if (_updateCheckStarted) return;
        _updateCheckStarted = true;
        Activated -= OnFirstActivated;                        // fire once

        // One-shot at app start only — never on a timer.
        await Task.Yield();
        await DesktopUpdateService.CheckAndDownloadAsync();
    }

    private async void OnWebViewLoaded(object sender, RoutedEventArgs args)
    {
        // Unsubscribing first means a later Loaded event, such as the control re-entering the
        // tree, cannot initialize the WebView twice. Startup failures are logged, not rethrown.
        WebView.Loaded -= OnWebViewLoaded;
        try
        {
            await InitializeWebViewAsync();
        }
        catch (Exception ex)
        {
            DevLog.Error("WebView startup", ex);
        }
    }

    private async Task InitializeWebViewAsync()
    {
        // A cache initialization failure is logged and startup continues without it.
        try { NativeBridge.InitializeCache(); } catch (Exception ex) { DevLog.Error("startup cache init", ex); }

        // An empty browser folder uses the installed WebView2 runtime. User data goes under
        // LocalPaths.WebView2Root.
        var environment = await CoreWebView2Environment.CreateWithOptionsAsync(string.Empty, LocalPaths.WebView2Root, null);
        await WebView.EnsureCoreWebView2Async(environment);

        var core = WebView.CoreWebView2!;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        core.Settings.IsReputationCheckingRequired = false;

        // This script runs in every new document before page scripts. It stubs print, blocks the
        // context menu, and blocks selection, copy, cut and Ctrl+A outside editable controls. It
        // stops media drag-out in the top frame only and swallows reload, devtools, view-source,
        // save, print, open, find and Alt+arrow history keys. Listeners use the capture phase so
        // they run before page handlers. A checkbox or submit input counts as non-editable, so
        // text selection starting there is blocked.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("""
            (() => {
              window.print = () => undefined;
              const editable = (node) => {
                const element = node instanceof Element ? node : node?.parentElement;
                if (!element) return false;
                const control = element.closest('input, textarea, select, [contenteditable="true"], [data-obmezo-allow-copy]');
                if (!control) return false;
                if (control.matches('input')) {
                  const type = (control.getAttribute('type') || 'text').toLowerCase();
                  return !['button', 'checkbox', 'color', 'file', 'hidden', 'image', 'radio', 'range', 'reset', 'submit'].includes(type);
                }
                return true;
              };

              document.addEventListener('contextmenu', event => event.preventDefault(), true);
              document.addEventListener('selectstart', event => {
                if (!editable(event.target)) event.preventDefault();
              }, true);
              document.addEventListener('copy', event => {
                if (!editable(event.target) && !editable(document.activeElement)) event.preventDefault();
              }, true);
              document.addEventListener('cut', event => {
                if (!editable(event.target) && !editable(document.activeElement)) event.preventDefault();
              }, true);
              document.addEventListener('dragstart', event => {
                const target = event.target instanceof Element ? event.target : null;
                // Keep package-frame drag/drop exercises functional. Only stop media/canvas
                // drag-out from the Obmezo document itself.
                if (window.top === window && target?.closest('img, video, canvas, [data-obmezo-protected-content]')) event.preventDefault();
              }, true);
              document.addEventListener('keydown', event => {
                const key = String(event.key || '').toUpperCase();
                const blocked = key === 'F5' || key === 'F12'
                  || (event.altKey && (key === 'ARROWLEFT' || key === 'ARROWRIGHT'))
                  || (event.ctrlKey && ['R', 'U', 'S', 'P', 'O', 'F'].includes(key))
                  || (event.ctrlKey && event.shiftKey && (key === 'I' || key === 'J'))
                  || (event.ctrlKey && key === 'A' && !editable(event.target) && !editable(document.activeElement));
                if (blocked) {
                  event.preventDefault();
                  event.stopImmediatePropagation();
                }
              }, true);
            })();
            """);

        var appUrl = await ResolveAppUrlAsync(core);
        var bridgeOriginPolicy = DesktopBridgeOriginPolicy.FromAppUrl(appUrl);
        // Cached lesson content is served from its own virtual host. If the app origin were that
        // host, cached files could reach the bridge.
        if (string.Equals(bridgeOriginPolicy.TrustedHost, LocalPaths.CacheVirtualHost, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The lesson-cache origin cannot host the Desktop bridge.");
        _bridgeOriginPolicy = bridgeOriginPolicy;
        // The shim is bound to the trusted origin and is installed before the first navigation, so
        // it is present in the app document.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(NativeBridge.CreateShimScript(bridgeOriginPolicy.TrustedOrigin));
        core.WebMessageReceived += OnWebMessageReceived;
        core.DownloadStarting += OnDownloadStarting;
        core.SetVirtualHostNameToFolderMapping(LocalPaths.CacheVirtualHost, LocalPaths.CacheTmpRoot, CoreWebView2HostResourceAccessKind.Allow);
        // Every navigation, including redirects and frame-less page changes, is cancelled unless
        // the policy accepts it as the app document.
        core.NavigationStarting += (_, args) =>
        {
            if (!bridgeOriginPolicy.IsTrustedAppDocument(args.Uri)) args.Cancel = true;
        };
        core.NewWindowRequested += (_, args) =>
        {
            // Marking the request handled without supplying a window means no popup or new window
            // opens.
            args.Handled = true;
        };
        // A WebView2 renderer crash must leave the installed desktop portal
        // recoverable without a manual restart or an immediate crash loop.
        core.ProcessFailed += OnProcessFailed;
        core.NavigationCompleted += OnInitialNavigationCompleted;
        // The source is set last, so the first navigation already runs under every handler and
        // mapping above.
        WebView.Source = new Uri(appUrl);
    }

    private static void OnInitialNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // This is a one-shot log of the first navigation result. Later navigations do not reach
        // this handler.
        sender.NavigationCompleted -= OnInitialNavigationCompleted;
        DevLog.Info(args.IsSuccess ? "WebView initial navigation completed." : $"WebView initial navigation failed ({args.WebErrorStatus}).");
    }

    private void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
    {
        DevLog.Info($"WebView process failed ({args.ProcessFailedKind}, {args.Reason}, exit {args.ExitCode}).");
        // Only renderer exits are recovered. Other failure kinds are just logged.
        if (args.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited || _rendererReloadScheduled) return;
        var elapsedMs = Environment.TickCount64 - _lastRendererReloadTicks;
        // Reloads are at most one per 60 seconds. For example, a last reload at 100,000 ms and a
        // crash at 130,000 ms give 30,000 ms remaining. The reload is then scheduled for that
        // delay, and crashes meanwhile return early.
        var remainingMs = RendererReloadIntervalMs - elapsedMs;
        if (remainingMs <= 0)
        {
            ReloadAfterRendererCrash(sender);
            return;
        }

        _rendererReloadScheduled = true;
        _ = Task.Delay(TimeSpan.FromMilliseconds(remainingMs))
            .ContinueWith(_ => DispatcherQueue.TryEnqueue(() =>
            {
                _rendererReloadScheduled = false;
                ReloadAfterRendererCrash(sender);
            }), TaskScheduler.Default);
    }

    private void ReloadAfterRendererCrash(CoreWebView2 core)
    {
        // The time is stamped before the Reload attempt, so a failing reload still starts the
        // throttle window.
        _lastRendererReloadTicks = Environment.TickCount64;
        try { core.Reload(); }
        catch (Exception ex) { DevLog.Error("WebView renderer recovery", ex); }
    }

    /// <summary>
    /// Bundles live at a fixed virtual HTTPS application origin and are served
    /// explicitly from the immutable catalog. The cache mapping remains
    /// separate. A DALSAVIK_WEB_URL override wins.
    /// </summary>
    private static Task<string> ResolveAppUrlAsync(CoreWebView2 core)
    {
        // A non-blank override replaces the bundled site entirely. No resource filter is then
        // registered.
        var dev = Environment.GetEnvironmentVariable("DALSAVIK_WEB_URL");
        if (!string.IsNullOrWhiteSpace(dev)) return Task.FromResult(dev);

        var webPath = Path.Combine(AppContext.BaseDirectory, "web");
        var resourceCatalog = new DesktopBundledWebResourceCatalog(webPath);
        // Every request to the fixed virtual host, from any context or source, is routed to the
        // catalog handler below.
        core.AddWebResourceRequestedFilter(
            "https://dalsavik.local/*",
            CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += async (_, args) =>
        {
            await RespondToBundledWebResourceAsync(core, resourceCatalog, args);
        };

        return Task.FromResult("https://dalsavik.local/index.html");
    }

    private static async Task RespondToBundledWebResourceAsync(
        CoreWebView2 core,
        DesktopBundledWebResourceCatalog resourceCatalog,
        CoreWebView2WebResourceRequestedEventArgs args)
    {
        // The deferral keeps the request open across the awaits. It is completed in finally on
        // every path, with or without a response.
        var deferral = args.GetDeferral();
        IRandomAccessStream? content = null;
        var responseAssigned = false;
        try
        {
            // The dispatcher is captured before any await so the continuation's thread can be
            // compared against it.
            var dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            var resolution = resourceCatalog.Resolve(
                args.Request.Uri,
                args.Request.Method,
                args.ResourceContext == CoreWebView2WebResourceContext.Document);
            // Returning with no response set lets WebView2 handle the request itself once the
            // deferral completes.
            if (!resolution.IsHandled)
            {
                // Leave unknown HTTPS subresources to normal WebView
                // processing instead of manufacturing a cross-app 404.
                return;
            }

            content = await OpenBundledResponseStreamAsync(resolution);
            // The response must be created on the WebView's UI thread. A thread hop becomes a
            // logged failure here instead of a WebView call from the wrong thread.
            if (dispatcherQueue is null || !dispatcherQueue.HasThreadAccess)
                throw new InvalidOperationException("Bundled Web response continuation left the WebView UI thread.");

            args.Response = core.Environment.CreateWebResourceResponse(
                content,
                resolution.StatusCode,
                resolution.ReasonPhrase,
                $"Content-Type: {resolution.ContentType}\r\n" +
                $"Content-Length: {resolution.ContentLength}\r\n" +
                $"Cache-Control: {resolution.CacheControl}\r\n" +
                "X-Content-Type-Options: nosniff");
            responseAssigned = true;
        }
        catch (Exception ex)
        {
            DevLog.Error("bundled Web resource response", ex);
        }
        finally
        {
            // Once assigned, the stream belongs to the response. Otherwise it is disposed here,
            // including when an exception occurs after opening it.
            if (!responseAssigned)
                content?.Dispose();
            try { deferral.Complete(); }
            catch (Exception ex) { DevLog.Error("bundled Web resource deferral completion", ex); }
        }
    }

    private static async Task<IRandomAccessStream> OpenBundledResponseStreamAsync(
        DesktopBundledWebResourceResolution resolution)
    {
        byte[] content;
        // Catalog entries are either files on disk, read fresh per request, or content held
        // inline.
        if (resolution.Asset is { } asset)
        {
            content = await File.ReadAllBytesAsync(asset.FullPath);
        }
        else
        {
            content = resolution.InlineContent;
        }

        if (content.Length != resolution.ContentLength)
        {
            // Never let the WebView validate an opened length against a stale header.
            throw new IOException("A bundled Web resource changed after the immutable catalog was created.");
        }

        var stream = new InMemoryRandomAccessStream();
        try
        {
            // DetachStream keeps disposal of the writer from closing the stream. The Seek back to
            // 0 makes the WebView read from the start, not from the end of the write.
            using var writer = new DataWriter(stream);
            writer.WriteBytes(content);
            await writer.StoreAsync();
            writer.DetachStream();
            stream.Seek(0);
            return stream;
        }
        catch
        {
            // On failure the half-built stream is disposed and the caller receives only the
            // exception.
            stream.Dispose();
            throw;
        }
    }

    private async void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Both the sending document and the WebView's current page must be the trusted app
        // document.
        if (_bridgeOriginPolicy is null || !_bridgeOriginPolicy.IsTrustedAppDocument(args.Source) || !_bridgeOriginPolicy.IsTrustedAppDocument(sender.Source))
        {
            DevLog.Info("bridge message rejected: untrusted document origin");
            return;
        }

        BridgeRequest? request = null;
        try
        {
            request = JsonSerializer.Deserialize<BridgeRequest>(args.WebMessageAsJson, JsonOptions);
            // Messages without an Id get no reply, because the page could not match one.
            if (request is null || string.IsNullOrEmpty(request.Id)) return;

            // Title-bar requests are handled by the native shell itself.
            if (request.Type == "titlebar:identity")
            {
                ApplyTitleBarIdentity(request.Payload);
                Respond(sender, new BridgeResponse(request.Id, true));
                return;
            }
            if (request.Type == "titlebar:search-results")
            {
                ApplySearchResults(request.Payload);
                Respond(sender, new BridgeResponse(request.Id, true));
                return;
            }
            if (request.Type == "titlebar:history-state")
            {
                ApplyHistoryState(request.Payload);
                Respond(sender, new BridgeResponse(request.Id, true));
                return;
            }
            if (request.Type == "titlebar:connectivity")
            {
                OfflineBadge.Visibility = DesktopConnectivityBadge.IsOffline(request.Payload) ? Visibility.Visible : Visibility.Collapsed;
                Respond(sender, new BridgeResponse(request.Id, true));
                return;
            }

            // Download progress is pushed back through the bridge as a keyed event.
            IProgress<LessonDownloadProgress>? progress = request.Type == "cacheLesson"
                ? new Progress<LessonDownloadProgress>(p => PostBridgeEvent(sender, "lesson-download-progress", p))
                : null;

            var data = await NativeBridge.HandleAsync(request.Type, request.Payload, progress);
            Respond(sender, new BridgeResponse(request.Id, true, data));
        }
        catch (Exception ex)
        {
            DevLog.Error($"bridge '{request?.Type}'", ex);
            // Failures after a valid Id reply with the exception message. A message that failed to
            // deserialize has no request and gets no reply.
            if (request is { Id.Length: > 0 })
            {
                Respond(sender, new BridgeResponse(request.Id, false, Error: ex.Message));
            }
        }
    }

    private static void Respond(CoreWebView2 core, BridgeResponse response) =>
        core.PostWebMessageAsJson(JsonSerializer.Serialize(response, JsonOptions));

    private void PostBridgeEvent(CoreWebView2 core, string type, object? data)
    {
        // The source is checked again at post time because the page may have navigated since the
        // request arrived.
        if (_bridgeOriginPolicy is null || !_bridgeOriginPolicy.IsTrustedSource(core.Source)) return;
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type, data }, JsonOptions));
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e) => SetSearchExpanded(true);

    private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Programmatic Text changes, such as the clear in SetSearchExpanded, are ignored. Only
        // typing queries the page.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        var query = sender.Text ?? string.Empty;
        // Blank input clears suggestions locally instead of sending an empty query.
        if (string.IsNullOrWhiteSpace(query)) { sender.ItemsSource = null; return; }
        PostTitleBarEvent("titlebar:search-query", new { query });
    }

    private void SearchBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // The placeholder entry has an empty LessonId, so choosing it falls through to a plain
        // text submit.
        if (args.ChosenSuggestion is TitleBarSearchResult result && !string.IsNullOrEmpty(result.LessonId))
            PostTitleBarEvent("titlebar:search-select", new { lessonId = result.LessonId, grade = result.Grade, subjectId = result.SubjectId, classId = result.ClassId });
        else
            PostTitleBarEvent("titlebar:search-submit", new { query = args.QueryText ?? string.Empty });
        SetSearchExpanded(false);
    }

    private void ApplySearchResults(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } value) return;
        var query = value.TryGetProperty("query", out var queryElement) && queryElement.ValueKind == JsonValueKind.String
            ? queryElement.GetString() ?? string.Empty : string.Empty;
        // Results are dropped if search is closed or the query no longer matches the box. Typing
        // "ab" then "abc" discards a late reply for "ab".
        if (SearchBox.Visibility != Visibility.Visible || !string.Equals(query, SearchBox.Text ?? string.Empty, StringComparison.Ordinal)) return;
        var raw = value.TryGetProperty("results", out var resultsElement) && resultsElement.ValueKind == JsonValueKind.Array
            ? JsonSerializer.Deserialize<List<TitleBarSearchResult>>(resultsElement, JsonOptions) ?? []
            : [];
        // An empty result list becomes one placeholder suggestion so the dropdown still shows
        // feedback.
        if (raw.Count == 0) raw.Add(new TitleBarSearchResult { Title = "Không tìm thấy bài học.", Context = string.Empty, LessonId = string.Empty });
        SearchBox.ItemsSource = raw;
    }

    private void SearchBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape) return;
        e.Handled = true;
        SetSearchExpanded(false);
    }

    private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (SearchBox.Visibility == Visibility.Visible) SetSearchExpanded(false);
    }

    private void SetSearchExpanded(bool expanded)
    {
        // Search cannot open while signed out. Closing shows the search button only when signed
        // in.
        if (expanded && !_signedIn) return;
        if (expanded)
        {
            SearchBox.ItemsSource = null; SearchBox.Text = string.Empty;
            SearchButton.Visibility = Visibility.Collapsed;
            SearchBox.Visibility = Visibility.Visible;
            SearchBox.Focus(FocusState.Programmatic);
        }
        else
        {
            SearchBox.ItemsSource = null;
            SearchBox.Visibility = Visibility.Collapsed;
            SearchButton.Visibility = _signedIn ? Visibility.Visible : Visibility.Collapsed;
        }
        QueueTitleBarPassthroughUpdate();
    }

    private void ProfileButton_Click(object sender, RoutedEventArgs e) => PostTitleBarEvent("titlebar:profile");

    private void HistoryBackButton_Click(object sender, RoutedEventArgs e) => PostTitleBarEvent("titlebar:history-back");

    private void HistoryForwardButton_Click(object sender, RoutedEventArgs e) => PostTitleBarEvent("titlebar:history-forward");

    private void ApplyHistoryState(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } value) return;
        // Only a JSON true enables a button. A missing or non-boolean value disables it, while a
        // non-object payload leaves both buttons unchanged.
        HistoryBackButton.IsEnabled = value.TryGetProperty("canGoBack", out var back) && back.ValueKind == JsonValueKind.True;
        HistoryForwardButton.IsEnabled = value.TryGetProperty("canGoForward", out var forward) && forward.ValueKind == JsonValueKind.True;
    }

    private void PostTitleBarEvent(string type, object? data = null)
    {
        var core = WebView.CoreWebView2;
        // Title-bar events are dropped before the WebView exists, before the policy is set, or
        // while a non-trusted page is shown.
        if (core is null || _bridgeOriginPolicy is null || !_bridgeOriginPolicy.IsTrustedSource(core.Source)) return;
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type, data }, JsonOptions));
    }

    private void ApplyTitleBarIdentity(JsonElement? payload)
    {
        var name = ReadString(payload, "name");
        // Signed-in is true only for a JSON true. A missing name clears the label.
        var signedIn = payload is { ValueKind: JsonValueKind.Object } value
            && value.TryGetProperty("signedIn", out var signed)
            && signed.ValueKind == JsonValueKind.True;

        ProfileName.Text = name ?? string.Empty;
        _signedIn = signedIn;
        ProfileButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // Collapsing search also re-applies the search button's visibility for the new signed-in
        // state.
        SetSearchExpanded(false);
    }

    /// <summary>
    /// Returns null unless the payload is an object holding the property as a JSON string.
    /// </summary>
    private static string? ReadString(JsonElement? payload, string property) =>
        payload is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty(property, out var element) &&
        element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    private void OnDownloadStarting(CoreWebView2 sender, CoreWebView2DownloadStartingEventArgs args)
    {
        // Every download is cancelled, and Handled suppresses WebView2's default download UI.
        args.Cancel = true;
        args.Handled = true;
    }
}
