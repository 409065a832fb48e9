/*
 * Hosts the gallery site in an embedded WebView2 and routes every navigation. Site pages load in
 * place, other http(s) links open in the default browser, and the site's discord-login API request
 * is cancelled and handed to StartDiscordLoginAsync. A returned link is checked by
 * CompleteOAuthCallbackAsync against the attempt stored on disk. After the next successful site
 * navigation, an injected script posts the ticket and verifier from inside the page and reports
 * back through a web message. On success the stored attempt is deleted and the shell page opens
 * the requested page. Callbacks that arrive before the browser is ready are queued and replayed at
 * the end of initialization.
 */
using System.Buffers.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace WelroTor;

public partial class MainWindow : Window
{
    private const string SiteOrigin = "https://www.site-galerie.example";
    private const string ShellUrl   = SiteOrigin + "/shell.php";
    private static readonly Uri SiteBaseUri = new(SiteOrigin);

    private readonly ApiClient _api = new();
    /// <summary>
    /// Loaded and the retry button both call InitializeBrowserAsync, and this flag drops a second
    /// call while one is still awaiting.
    /// </summary>
    private bool   _isInitializing;
    /// <summary>
    /// Set only after the browser and its handlers are ready; until then HandleOAuthCallbackAsync
    /// stores the callback in _queuedOAuthCallback.
    /// </summary>
    private bool   _browserReady;
    private bool   _oauthInProgress;
    /// <summary>
    /// Keeps NavigationCompleted from injecting the redeem script more than once per ticket; it is
    /// reset when the script fails and when the redeem message arrives.
    /// </summary>
    private bool   _oauthRedeemStarted;
    /// <summary>
    /// Ticket from a validated return link that is waiting to be redeemed; a non-null value means a
    /// login is in flight.
    /// </summary>
    private string? _pendingTicket;
    private string? _queuedOAuthCallback;
    /// <summary>
    /// Kept so that a repeated return link carrying an already redeemed ticket is ignored.
    /// </summary>
    private string? _lastCompletedTicket;
    /// <summary>
    /// Page given to the shell after startup or login; BuildShellUrl replaces it with index.php if
    /// IsSafePagePath rejects it.
    /// </summary>
    private string _returnAfterOAuth = "index.php";
    /// <summary>
    /// Attempt read back from disk; it supplies the verifier sent with the ticket.
    /// </summary>
    private PendingOAuth? _pendingOAuth;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        => await InitializeBrowserAsync();

    private async Task InitializeBrowserAsync()
    {
        if (_isInitializing) return;
        _isInitializing = true;
        // Retry stays disabled for the whole attempt and is re-enabled in finally, whether startup
        // succeeded or failed.
        RetryButton.IsEnabled = false;
        InstallRuntimeButton.Visibility = Visibility.Collapsed;
        StartupErrorPanel.Visibility    = Visibility.Collapsed;

        try
        {
            // The browser profile lives in a per-user folder, so cookies and the site session
            // persist across runs.
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelroTor", "WebView2");
            Directory.CreateDirectory(userData);

            // A retry after a good start passes the environment the browser already has, since
            // another one would throw ArgumentException; the first run and a retry after a failed
            // one create it.
            CoreWebView2? existing = SiteBrowser.CoreWebView2;
            var env = existing?.Environment ?? await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await SiteBrowser.EnsureCoreWebView2Async(env);

            // Each handler is removed before it is added because a retry reruns this method on the
            // same control; otherwise handlers would be subscribed twice.
            SiteBrowser.CoreWebView2.NavigationStarting      -= Browser_NavigationStarting;
            SiteBrowser.CoreWebView2.NavigationStarting      += Browser_NavigationStarting;
            SiteBrowser.CoreWebView2.NewWindowRequested      -= Browser_NewWindowRequested;
            SiteBrowser.CoreWebView2.NewWindowRequested      += Browser_NewWindowRequested;
            SiteBrowser.CoreWebView2.FrameCreated            -= Browser_FrameCreated;
            SiteBrowser.CoreWebView2.FrameCreated            += Browser_FrameCreated;
            SiteBrowser.CoreWebView2.DocumentTitleChanged    -= Browser_DocumentTitleChanged;
            SiteBrowser.CoreWebView2.DocumentTitleChanged    += Browser_DocumentTitleChanged;
            SiteBrowser.CoreWebView2.WebMessageReceived      -= Browser_WebMessageReceived;
            SiteBrowser.CoreWebView2.WebMessageReceived      += Browser_WebMessageReceived;
            SiteBrowser.NavigationCompleted -= SiteBrowser_NavigationCompleted;
            SiteBrowser.NavigationCompleted += SiteBrowser_NavigationCompleted;

            SiteBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            SiteBrowser.CoreWebView2.Settings.IsStatusBarEnabled            = false;
            SiteBrowser.CoreWebView2.Settings.IsZoomControlEnabled          = true;
            // From here on, callbacks are handled directly instead of queued.
            _browserReady = true;

            // A callback from launch takes priority over one queued during startup, and only one
            // is used; both are cleared so a later retry does not replay either.
            string? queued = App.OAuthCallback ?? _queuedOAuthCallback;
            App.OAuthCallback    = null;
            _queuedOAuthCallback = null;
            if (!string.IsNullOrWhiteSpace(queued))
                await HandleOAuthCallbackAsync(queued);
            else
                SiteBrowser.CoreWebView2.Navigate(BuildShellUrl(_returnAfterOAuth));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing runtime is the only case that offers the install button next to Retry.
            StartupErrorMessage.Text        = "Le composant Microsoft Edge WebView2 est nécessaire pour afficher le site dans l’application. Installe-le, puis réessaie.";
            InstallRuntimeButton.Visibility = Visibility.Visible;
            StartupErrorPanel.Visibility    = Visibility.Visible;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or COMException)
        {
            // Other startup failures of these kinds show their message with Retry only.
            StartupErrorMessage.Text     = "Impossible de démarrer l’affichage du site : " + ex.Message;
            StartupErrorPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            RetryButton.IsEnabled = true;
            _isInitializing       = false;
        }
    }

    // ── Navigation — intercepte Discord OAuth ──────────────────────────────────

    private async void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        => await HandleNavigationStartingAsync(e);

    /// <summary>
    /// Every new iframe gets the same routing as the main frame, so discord-login requests and
    /// outside links inside frames are intercepted too.
    /// </summary>
    private void Browser_FrameCreated(object? sender, CoreWebView2FrameCreatedEventArgs e)
        => e.Frame.NavigationStarting += Browser_FrameNavigationStarting;

    private async void Browser_FrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        => await HandleNavigationStartingAsync(e);

    private async Task HandleNavigationStartingAsync(CoreWebView2NavigationStartingEventArgs e)
    {
        // Relative or unparsable URIs are let through unchanged.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri)) return;

        // Any request whose file name is api.php and whose action is discord-login, compared
        // case-insensitively, is cancelled before it is sent and started natively instead.
        if (TryReadQuery(uri, out var query)
            && Path.GetFileName(uri.AbsolutePath).Equals("api.php", StringComparison.OrdinalIgnoreCase)
            && query.TryGetValue("action", out var action)
            && action.Equals("discord-login", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            await StartDiscordLoginAsync(query);
            return;
        }

        // Pages on the site and its subdomains load in place.
        if (IsSiteUri(uri)) return;

        // Everything else is cancelled; OpenExternalAsync acts only on http and https, so other
        // schemes are simply dropped.
        e.Cancel = true;
        await OpenExternalAsync(uri);
    }

    private void Browser_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // No second WebView window is ever created: site links reuse the main view and other links
        // go to the default browser.
        e.Handled = true;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri)) return;
        if (IsSiteUri(uri))
            SiteBrowser.CoreWebView2.Navigate(uri.AbsoluteUri);
        else
            _ = OpenExternalAsync(uri);
    }

    private void Browser_DocumentTitleChanged(object? sender, object e)
    {
        var title = SiteBrowser.CoreWebView2.DocumentTitle;
        // For example, a page titled "Favoris" gives "Favoris — Obrovo x Quatemex"; a blank
        // title falls back to the bare name.
        Title = string.IsNullOrWhiteSpace(title) ? "Obrovo x Quatemex" : title + " — Obrovo x Quatemex";
    }

    // ── OAuth Discord ──────────────────────────────────────────────────────────

    private async Task StartDiscordLoginAsync(IReadOnlyDictionary<string, string> query)
    {
        // A second request while one is still being prepared is dropped.
        if (_oauthInProgress) return;
        _oauthInProgress = true;
        try
        {
            string access     = query.GetValueOrDefault("access", "");
            string returnPage = GetReturnPage(query, access);
            // The verifier stays on disk and is sent only by the redeem script; the site gets its
            // challenge, the URL-safe base64 of SHA-256 over the verifier's ASCII bytes.
            string verifier  = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // Stored first, so that a return link that starts a new process still finds it.
            await SavePendingLoginAsync(verifier, access, returnPage);
            // The site's own login runs in the default browser, which it sends back to
            // welrotor://auth?ticket=….
            await OpenExternalAsync(new Uri(SiteOrigin + "/api.php?action=discord-login&native=1&access=" +
                Uri.EscapeDataString(access) + "&challenge=" + Uri.EscapeDataString(challenge)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStartupError("Impossible de préparer la connexion Discord : " + ex.Message);
        }
        finally
        {
            _oauthInProgress = false;
        }
    }

    public async Task HandleOAuthCallbackAsync(string callback)
    {
        // Before the browser exists the callback is only stored, and InitializeBrowserAsync
        // replays it later.
        if (!_browserReady)
        {
            _queuedOAuthCallback = callback;
            return;
        }
        // A callback carrying the ticket already in progress is ignored, for example when the same
        // return link arrives twice before the redeem finishes.
        if (_pendingTicket is not null && callback.Contains(_pendingTicket, StringComparison.Ordinal))
            return;

        // CompleteOAuthCallbackAsync shows its own error on failure. On success it sets
        // _pendingTicket, and the shell navigation below then fires NavigationCompleted, which
        // starts the redeem.
        if (!await CompleteOAuthCallbackAsync(callback) || _pendingTicket is null) return;
        ActivateFromSecondaryLaunch();
        StartupErrorPanel.Visibility = Visibility.Collapsed;
        SiteBrowser.CoreWebView2.Navigate(BuildShellUrl(_returnAfterOAuth));
    }

    public void ActivateFromSecondaryLaunch()
    {
        // A minimized window is restored before it is activated.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Switching Topmost on and then off raises the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private async void SiteBrowser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Runs only while a login is pending and no redeem has started; any successful navigation
        // after a callback qualifies, normally the shell page opened by HandleOAuthCallbackAsync.
        if (!e.IsSuccess || _pendingTicket is null || _pendingOAuth is null || _oauthRedeemStarted) return;
        // The script must run on a site page so that its relative fetch and same-origin cookies
        // reach the site API.
        if (SiteBrowser.Source is not { IsAbsoluteUri: true } uri || !IsSiteUri(uri)) return;

        // Set before awaiting, so another NavigationCompleted during the script does not inject it
        // again.
        _oauthRedeemStarted = true;
        try
        {
            // JSON serialization escapes ticket and verifier into a JavaScript object literal,
            // which URLSearchParams turns into the form body ticket=…&verifier=….
            string requestData = JsonSerializer.Serialize(new { ticket = _pendingTicket, verifier = _pendingOAuth.Verifier });
            // The outcome is not read from the script's return value; it arrives as a web message
            // handled by Browser_WebMessageReceived. ok is true only for a 2xx response whose JSON
            // has ok === true, and a thrown fetch reports status 0.
            string script = "(async () => {\r\n" +
                           "    try {\r\n" +
                           "        const response = await fetch('/api.php?action=native-oauth-redeem', {\r\n" +
                           "            method: 'POST',\r\n" +
                           "            credentials: 'same-origin',\r\n" +
                           "            headers: { 'Content-Type': 'application/x-www-form-urlencoded;charset=UTF-8' },\r\n" +
                           "            body: new URLSearchParams(" + requestData + ")\r\n" +
                           "        });\r\n" +
                           "        const body = await response.text();\r\n" +
                           "        let result;\r\n" +
                           "        try { result = JSON.parse(body); } catch { result = null; }\r\n" +
                           "        window.chrome.webview.postMessage({\r\n" +
                           "            type: 'oauth-redeem',\r\n" +
                           "            ok: response.ok && result?.ok === true,\r\n" +
                           "            status: response.status,\r\n" +
                           "            body\r\n" +
                           "        });\r\n" +
                           "    } catch (error) {\r\n" +
                           "        window.chrome.webview.postMessage({\r\n" +
                           "            type: 'oauth-redeem',\r\n" +
                           "            ok: false,\r\n" +
                           "            status: 0,\r\n" +
                           "            body: String(error)\r\n" +
                           "        });\r\n" +
                           "    }\r\n" +
                           "})();";
            await SiteBrowser.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            // Clearing the flag lets a later navigation try the redeem again.
            _oauthRedeemStarted = false;
            ShowStartupError("Impossible de finaliser la connexion Discord : " + ex.Message);
        }
    }

    private async void Browser_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from pages outside the site are ignored.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? sourceUri) || !IsSiteUri(sourceUri)) return;

        try
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            if (root.GetProperty("type").GetString() != "oauth-redeem") return;

            // On failure the attempt is dropped from memory and the user must start the login
            // again from the site.
            if (!root.GetProperty("ok").GetBoolean())
            {
                string bodyText = root.GetProperty("body").GetString() ?? "";
                string error    = GetRedeemError(bodyText, root.GetProperty("status").GetInt32());
                ShowStartupError($"La connexion Discord n’a pas pu être transférée à l’application (HTTP {root.GetProperty("status").GetInt32()}) : {error}");
                _pendingTicket    = null;
                _pendingOAuth     = null;
                _oauthRedeemStarted = false;
                return;
            }

            // On success the return page comes from the stored attempt, defaulting to index.php.
            _returnAfterOAuth = _pendingOAuth?.ReturnPage ?? "index.php";
            await DeletePendingLoginAsync();
            // Remembered so that CompleteOAuthCallbackAsync rejects a replay of the same return
            // link.
            _lastCompletedTicket  = _pendingTicket;
            _pendingTicket        = null;
            _pendingOAuth         = null;
            _oauthRedeemStarted   = false;
            StartupErrorPanel.Visibility = Visibility.Collapsed;
            // Reloading the shell shows the requested page with the new session.
            SiteBrowser.CoreWebView2.Navigate(BuildShellUrl(_returnAfterOAuth));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException or COMException)
        {
            ShowStartupError("La réponse de connexion Discord est invalide : " + ex.Message);
        }
    }

    private static string GetRedeemError(string body, int status)
    {
        try
        {
            // A JSON body with a string "error" field wins, so {"error":"expired"} gives
            // "expired".
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                return error.GetString() ?? "Le serveur a refusé la connexion.";
        }
        catch (JsonException)
        {
            // La réponse peut être un message HTML/brut.
        }

        // Otherwise the status decides: 0 means the fetch itself failed and body holds its error
        // text, 404 or 405 point to the site API, and anything else gets the generic message.
        if (status == 0) return "La connexion au serveur a échoué : " + body;
        if (status is 404 or 405) return "L’API du site ne prend pas en charge le retour Discord de l’application. Mets api.php à jour sur l’hébergement.";
        return "L’API du site n’a pas confirmé l’ouverture de la session Discord. Mets api.php à jour sur l’hébergement, puis recommence.";
    }

    private async Task<bool> CompleteOAuthCallbackAsync(string callback)
    {
        // The return link must be absolute with host "auth"; its scheme is not checked here.
        if (!Uri.TryCreate(callback, UriKind.Absolute, out Uri? uri) ||
            !uri.Host.Equals("auth", StringComparison.OrdinalIgnoreCase))
        {
            ShowStartupError("Le retour de connexion Discord n’est pas valide.");
            return false;
        }

        // The ticket must be exactly 64 lowercase hex characters. Otherwise the link's error
        // parameter is shown, or "ticket manquant" when there is none; a failed parse leaves the
        // query empty, so the default is used.
        if (!TryReadQuery(uri, out var query) ||
            !query.TryGetValue("ticket", out string? ticket) ||
            !Regex.IsMatch(ticket, "^[a-f0-9]{64}$"))
        {
            string error = query.GetValueOrDefault("error", "ticket manquant");
            ShowStartupError($"La connexion Discord n’a pas abouti ({error}). Relance-la depuis le site.");
            return false;
        }

        // A ticket that was already redeemed is ignored without a message.
        if (string.Equals(ticket, _lastCompletedTicket, StringComparison.Ordinal))
            return false;

        PendingOAuth? pending;
        try { pending = await ReadPendingLoginAsync(); }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            ShowStartupError("Impossible de retrouver la tentative de connexion Discord : " + ex.Message);
            return false;
        }

        // Having no stored file counts as expired, as does an attempt older than 15 minutes; for
        // example, one created at 10:00 UTC and returned at 10:16 is refused.
        if (pending is null || DateTimeOffset.UtcNow - pending.CreatedAt > TimeSpan.FromMinutes(15))
        {
            ShowStartupError("La tentative de connexion a expiré. Relance la connexion Discord depuis le site.");
            return false;
        }

        // NavigationCompleted and the web message handler read these three fields.
        _pendingTicket    = ticket;
        _pendingOAuth     = pending;
        _returnAfterOAuth = pending.ReturnPage;
        return true;
    }

    // ── Aide interne ──────────────────────────────────────────────────────────

    private async Task OpenExternalAsync(Uri uri)
    {
        // Only http(s) links are handed to the shell; mailto and custom schemes are ignored.
        if (uri.Scheme is not ("https" or "http")) return;
        // UseShellExecute lets Windows open the URL with the default browser.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ShowStartupError("Impossible d’ouvrir le lien : " + ex.Message);
            await Task.CompletedTask;
        }
    }

    private void ShowStartupError(string message)
    {
        StartupErrorMessage.Text     = message;
        StartupErrorPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Accepts http or https on the exact site host or any subdomain; a host that merely ends with
    /// the domain name, without the preceding dot, does not match.
    /// </summary>
    private static bool IsSiteUri(Uri uri) =>
        (uri.Scheme is "https" or "http") &&
        (uri.Host.Equals(SiteBaseUri.Host, StringComparison.OrdinalIgnoreCase) ||
         uri.Host.EndsWith(".site-galerie.example", StringComparison.OrdinalIgnoreCase));

    private static string GetReturnPage(IReadOnlyDictionary<string, string> query, string access)
    {
        // A requested return page is used only if IsSafePagePath accepts it; otherwise the access
        // level picks the page, for example "cdn" gives cdn.php and unknown values give index.php.
        if (query.TryGetValue("return", out string? requested) && IsSafePagePath(requested))
            return requested;
        return access switch
        {
            "admin"    => "administration.php",
            "manager"  => "gestionnaire.php",
            "cdn"      => "cdn.php",
            "giveaway" => "giveaway.php",
            _          => "index.php"
        };
    }

    /// <summary>
    /// Only the listed page names with .php pass, optionally followed by a query of letters, digits
    /// and _=&amp;%.- and a fragment; "favoris.php?id=3#top" passes, while "../x.php" and
    /// "index.php?a=b c" fail.
    /// </summary>
    private static bool IsSafePagePath(string path) =>
        !path.StartsWith("//", StringComparison.Ordinal) &&
        !path.Contains('\\') &&
        Regex.IsMatch(path, @"^(index|categorie|obrovo|quatemex|favoris|gestionnaire|giveaway|cdn|administration|logs|avis|videos|stream)\.php(\?[A-Za-z0-9_=&%.\-]*)?(#[A-Za-z0-9_\-]*)?$");

    /// <summary>
    /// The page is escaped as a single query value, so "categorie.php?id=5" becomes
    /// p=categorie.php%3Fid%3D5; rejected pages become index.php.
    /// </summary>
    private static string BuildShellUrl(string page) =>
        ShellUrl + "?p=" + Uri.EscapeDataString(IsSafePagePath(page) ? page : "index.php");

    // ── Persistance OAuth ──────────────────────────────────────────────────────

    private sealed record PendingOAuth(
        string Verifier,
        DateTimeOffset CreatedAt,
        string Access,
        string ReturnPage);

    private async Task SavePendingLoginAsync(string verifier, string access, string returnPage)
    {
        string path = App.PendingLoginPath;
        // GetDirectoryName returns null for a root path, and that case is turned into an
        // IOException.
        Directory.CreateDirectory(Path.GetDirectoryName(path)
            ?? throw new IOException("Dossier de connexion Windows introuvable."));
        // CreatedAt is taken in UTC because the 15-minute check compares it with UtcNow; writing
        // overwrites any earlier attempt, so only the latest one is kept.
        var pending = new PendingOAuth(verifier, DateTimeOffset.UtcNow, access, returnPage);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(pending));
    }

    private static async Task<PendingOAuth?> ReadPendingLoginAsync()
    {
        string path = App.PendingLoginPath;
        // No file means no pending attempt, and the caller reports that as expired.
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<PendingOAuth>(await File.ReadAllTextAsync(path));
    }

    private static async Task DeletePendingLoginAsync()
    {
        string path = App.PendingLoginPath;
        // The delete runs on the thread pool and is skipped when the file is already gone.
        if (File.Exists(path))
            await Task.Run(() => File.Delete(path));
    }

    // ── Query string parser ────────────────────────────────────────────────────

    private static bool TryReadQuery(Uri uri, out Dictionary<string, string> query)
    {
        // Keys compare case-insensitively, and a repeated key keeps its last value.
        query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string piece in uri.Query.TrimStart('?')
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only means "a=b=c" gives key a and value b=c; a piece
            // without '=' gets an empty value.
            string[] parts = piece.Split('=', 2);
            try
            {
                // '+' is turned into a space before unescaping, as in form encoding.
                string key   = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
                string value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
                query[key] = value;
            }
            catch (UriFormatException) { query.Clear(); return false; }
        }
        // An empty query also returns true, with an empty dictionary.
        return true;
    }

    // ── Boutons UI ────────────────────────────────────────────────────────────

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
        => await InitializeBrowserAsync();

    private void InstallRuntimeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the WebView2 download page in the default browser; a failure is shown in the
            // error panel.
            Process.Start(new ProcessStartInfo(
                "https://developer.microsoft.com/microsoft-edge/webview2/")
            { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            ShowStartupError("Impossible d’ouvrir la page d’installation de WebView2 : " + ex.Message);
        }
    }
}
