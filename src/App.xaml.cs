/*
 * Starts the program. Each start registers the welrotor URL scheme for the current user, so the
 * site's Discord return link reaches this executable. Only one program runs at a time: the first
 * launch shows MainWindow and listens on a named pipe, and a later launch hands its return link, or
 * an empty line, to that pipe and exits. The running window then handles the link, or just comes
 * to the front.
 */
using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Windows;
using Microsoft.Win32;

namespace WelroTor;

public partial class App : Application
{
    private static readonly string PipeName = "WelroTor.Launch." + Environment.UserName;
    /// <summary>
    /// Held for the whole run; a launch that cannot create it new is a second one.
    /// </summary>
    private static Mutex? _singleInstance;

    /// <summary>
    /// Return link given on this launch's command line (scheme welrotor:, in any case), else null;
    /// MainWindow replays it once its browser is ready.
    /// </summary>
    public static string? OAuthCallback { get; set; }

    /// <summary>
    /// The stored Discord login attempt sits in the same per-user folder as the browser profile, so
    /// a return link that starts a new process still finds it.
    /// </summary>
    public static string PendingLoginPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelroTor", "pending-oauth.json");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        OAuthCallback = e.Args.FirstOrDefault(arg => arg.StartsWith("welrotor:", StringComparison.OrdinalIgnoreCase));
        RegisterUrlScheme();

        _singleInstance = new Mutex(true, "WelroTor.SingleInstance", out bool firstLaunch);
        if (!firstLaunch)
        {
            HandOverToRunningInstance();
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        _ = ListenForLaunchesAsync(window);
    }

    private static void RegisterUrlScheme()
    {
        try
        {
            using RegistryKey scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\welrotor");
            scheme.SetValue("", "URL:WelroTor");
            scheme.SetValue("URL Protocol", "");
            using RegistryKey command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            // Without the key, return links don't reach the program, but it still starts.
        }
    }

    private static void HandOverToRunningInstance()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // The first launch may still be opening its window before it listens.
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(OAuthCallback ?? "");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The running program did not answer; this launch exits all the same.
        }
    }

    /// <summary>
    /// Started on the window's thread, so every await resumes there and the window is called on
    /// its own thread. If the pipe cannot be created, listening ends and the program runs on.
    /// </summary>
    private static async Task ListenForLaunchesAsync(MainWindow window)
    {
        while (true)
        {
            await using var pipe = new NamedPipeServerStream(
                PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();

            string? link;
            // A launch that broke off before its line was read is dropped.
            try { link = await new StreamReader(pipe).ReadLineAsync(); }
            catch (IOException) { continue; }

            if (string.IsNullOrWhiteSpace(link))
                window.ActivateFromSecondaryLaunch();
            else
                await window.HandleOAuthCallbackAsync(link);
        }
    }
}
