/*
 * Hosts a tool-style window with a WebView2 control that either plays one YouTube video from a
 * generated page or shows the YouTube TV web interface, driven by text commands over named pipes.
 * Once the window has loaded and the WebView2 core exists, two endless server loops start. One
 * reads a whole command per connection and runs it on the UI thread through HandleCommand. The
 * other answers each connection with a pipe-delimited snapshot of player state. Both pipes carry
 * an ACL for the current user and an app container SID derived from GameBarPackageFamilyName, and
 * player commands script the global player variable declared by the page LoadVideo writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

using Microsoft.Web.WebView2.Core;

namespace YoutubeMiniPlayerCompanion
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passed as the app container name when deriving the SID that the pipe ACLs grant
        /// read/write access to; if derivation fails, every pipe creation throws and its loop
        /// retries after 500 ms.
        /// </summary>
        const string GameBarPackageFamilyName =
            "GAMEBAR_WIDGET_PACKAGE_FAMILY_NAME";

        /// <summary>
        /// Inbound-only pipe: a client writes one command and closes its end, because the server
        /// reads to end of stream before acting.
        /// </summary>
        const string CommandPipeName =
            "YoutubeMiniPlayerPipe";

        /// <summary>
        /// The server writes one state string per connection without reading first, then disposes
        /// the pipe, so a client reads until end of stream.
        /// </summary>
        const string StatePipeName =
            "YoutubeMiniPlayerStatePipe";

        /// <summary>
        /// Lower bound applied on resize; with the 16:9 ratio it gives a minimum size of 320 x 180.
        /// </summary>
        const double MinimumPipWidth = 320;

        /// <summary>
        /// Height is always derived as width / AspectRatio, and the width cap on resize uses it so
        /// that the height also fits the work area.
        /// </summary>
        const double AspectRatio =
            16.0 / 9.0;

        const int GWL_EXSTYLE = -20;

        /// <summary>
        /// Extended style OR-ed into the window at SourceInitialized; Windows normally keeps tool
        /// windows out of the taskbar and the Alt+Tab list.
        /// </summary>
        const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// Attribute id and value passed to DwmSetWindowAttribute to request rounded corners; the
        /// call's result is ignored.
        /// </summary>
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

        const int DWMWCP_ROUND = 2;

        /// <summary>
        /// Handlers are attached here so the Win32 styling runs once the HWND exists, and the pipe
        /// servers start only after loading.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Loaded += MainWindow_Loaded;

            SourceInitialized +=
                MainWindow_SourceInitialized;
        }

        /// <summary>
        /// SourceInitialized is the first point where the native handle exists, so the style and
        /// the DWM attribute can be applied before the window is shown.
        /// </summary>
        private void MainWindow_SourceInitialized(
            object? sender,
            EventArgs e)
        {
            IntPtr handle =
                new WindowInteropHelper(this)
                    .Handle;

            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Read-modify-write keeps the existing extended styles and only adds the tool-window
            // bit.
            int exStyle =
                GetWindowLong(
                    handle,
                    GWL_EXSTYLE);

            SetWindowLong(
                handle,
                GWL_EXSTYLE,
                exStyle | WS_EX_TOOLWINDOW);

            // Held in a local because the API takes the value by reference together with its byte
            // size.
            int cornerPreference =
                DWMWCP_ROUND;

            DwmSetWindowAttribute(
                handle,
                DWMWA_WINDOW_CORNER_PREFERENCE,
                ref cornerPreference,
                sizeof(int));
        }

        /// <summary>
        /// The two server tasks are not awaited: each returns at its first await and then loops
        /// forever, interleaved on the UI thread's context.
        /// </summary>
        private async void MainWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            await InitializePlayer();

            StartCommandPipeServer();

            StartStatePipeServer();
        }

        /// <summary>
        /// Creating the core up front lets the first pipe command find it ready, but LoadVideo and
        /// OpenYouTubeTv still check for null themselves.
        /// </summary>
        async Task InitializePlayer()
        {
            await WebView.EnsureCoreWebView2Async();
        }

        /// <summary>
        /// Writes a generated HTML page into a per-user local app data folder, maps a virtual host
        /// onto that folder and navigates to it. The page's iframe API callback then creates the
        /// global player that later commands script against. Blank ids return without doing
        /// anything.
        /// </summary>
        async Task LoadVideo(string videoId)
        {
            if (string.IsNullOrWhiteSpace(videoId))
            {
                return;
            }

            if (WebView.CoreWebView2 == null)
            {
                await WebView.EnsureCoreWebView2Async();
            }

            string appDataFolder =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "YoutubeMiniPlayerCompanion");

            Directory.CreateDirectory(
                appDataFolder);

            string htmlPath =
                Path.Combine(
                    appDataFolder,
                    "player.html");

            // Escapes characters such as quotes and backslashes as JavaScript escape sequences, so
            // the id cannot end the single-quoted string literal it is placed in.
            string safeVideoId =
                JavaScriptEncoder.Default.Encode(videoId);

            // Interpolated verbatim string: doubled braces become single braces in the CSS and
            // script, and the origin player variable matches the virtual host mapped below.
            string html = $@"
<!DOCTYPE html>

<html>

<head>

    <meta charset='utf-8' />

    <meta
        name='referrer'
        content='strict-origin-when-cross-origin'>

    <style>

        html,
        body {{
            margin: 0;
            padding: 0;
            width: 100%;
            height: 100%;
            background: black;
            overflow: hidden;
        }}

        #player {{
            width: 100%;
            height: 100%;
        }}

    </style>

</head>

<body>

    <div id='player'></div>

    <script src='https://www.youtube.com/iframe_api'></script>

    <script>

        var player;

        function onYouTubeIframeAPIReady() {{

            player = new YT.Player(
                'player',
                {{
                    videoId: '{safeVideoId}',

                    playerVars: {{
                        autoplay: 1,
                        playsinline: 1,
                        origin: 'https://appassets.example'
                    }}
                }}
            );
        }}

    </script>

</body>

</html>";

            // The page is overwritten on every load before navigation, so the newly written video
            // id is the one served.
            File.WriteAllText(
                htmlPath,
                html);

            // Serves the app data folder under this host name, which lets the page load over https
            // instead of from a file path.
            WebView.CoreWebView2
                .SetVirtualHostNameToFolderMapping(
                    "appassets.example",
                    appDataFolder,
                    CoreWebView2HostResourceAccessKind.Allow);

            // The tick count makes each navigation URL differ from the previous one, although the
            // file path stays the same.
            WebView.Source =
                new Uri(
                    "https://appassets.example/player.html?t=" +
                    DateTime.Now.Ticks);
        }

        /// <summary>
        /// Sets a TV-style user agent, navigates to the YouTube TV web interface, then shows and
        /// focuses the window. Any exception is turned into an ERROR result instead of being
        /// thrown.
        /// </summary>
        async Task<string> OpenYouTubeTv()
        {
            try
            {
                if (WebView.CoreWebView2 == null)
                {
                    await WebView.EnsureCoreWebView2Async();
                }

                // The user agent is set on the shared settings, so it stays in effect for later
                // navigations, including pages loaded by LoadVideo.
                WebView.CoreWebView2.Settings.UserAgent =
                    "TV (PLATFORM_DETAILS_OTT), Cobalt/26.0-CloudMoe (unlike Gecko) Starboard/14, SystemIntegratorName_OTT_CloudMoeSubsystem_2026/FirmwareVersion (Windows NT 10.0.26100.0) com.google.android.youtube.tv/7.02.302";

                WebView.Source =
                    new Uri("https://www.youtube.com/tv");

                Show();
                Activate();

                return "OK";
            }
            catch
            {
                return "ERROR";
            }
        }

        /// <summary>
        /// Serves one client at a time, reads the whole stream as one command and runs it on the UI
        /// thread. Any failure, including ACL derivation or pipe creation, waits 500 ms and starts
        /// over with a new pipe instance.
        /// </summary>
        async Task StartCommandPipeServer()
        {
            while (true)
            {
                try
                {
                    PipeSecurity pipeSecurity =
                        CreatePipeSecurity();

                    // Arguments after the name are direction, one server instance, byte mode,
                    // async I/O and default buffer sizes. Through using var the pipe is disposed
                    // at the end of each iteration, including on continue.
                    using var pipeServer =
                        NamedPipeServerStreamAcl.Create(
                            CommandPipeName,
                            PipeDirection.In,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous,
                            0,
                            0,
                            pipeSecurity);

                    await pipeServer
                            .WaitForConnectionAsync();

                    using var reader =
                        new StreamReader(
                            pipeServer,
                            Encoding.UTF8);

                    // ReadToEndAsync finishes only when the client closes or disconnects, so the
                    // command ends where the stream ends.
                    string command =
                        await reader.ReadToEndAsync();

                    if (string.IsNullOrWhiteSpace(command))
                    {
                        continue;
                    }

                    // InvokeAsync with an async lambda yields an operation wrapping a Task. The
                    // first await unwraps it and the second waits for HandleCommand to finish, so
                    // commands run one at a time in arrival order.
                    await await Dispatcher.InvokeAsync(
                        async () =>
                        {
                            await HandleCommand(command);
                        });
                }
                catch (Exception)
                {
                    await Task.Delay(500);
                }
            }
        }

        /// <summary>
        /// Same retry structure as the command loop, but it writes one state string to each client
        /// as soon as that client connects.
        /// </summary>
        async Task StartStatePipeServer()
        {
            while (true)
            {
                try
                {
                    PipeSecurity pipeSecurity =
                        CreatePipeSecurity();

                    using var pipeServer =
                        NamedPipeServerStreamAcl.Create(
                            StatePipeName,
                            PipeDirection.InOut,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous,
                            0,
                            0,
                            pipeSecurity);

                    await pipeServer
                            .WaitForConnectionAsync();

                    // The state is gathered through the dispatcher because WebView2 calls have to
                    // run on the UI thread, and it uses the same double await as the command loop.
                    string state =
                        await await Dispatcher.InvokeAsync(
                            async () =>
                            {
                                return await GetPlayerState();
                            });

                    using var writer =
                        new StreamWriter(
                            pipeServer,
                            Encoding.UTF8);

                    await writer.WriteAsync(state);

                    // Flushing before the writer and pipe are disposed at the end of the iteration
                    // puts the whole state string into the pipe.
                    await writer.FlushAsync();
                }
                catch (Exception)
                {
                    await Task.Delay(500);
                }
            }
        }

        /// <summary>
        /// Checks prefixes and exact words in a fixed order, case-sensitively. LOAD, BROWSE, HOME,
        /// HIDE, SHOW and NAV come before the readiness check. Every later command, including
        /// HELLO, returns NOTREADY until the core exists. For example "VOLUME|150" sets volume 100,
        /// and "FOO" gives UNKNOWN.
        /// </summary>
        async Task<string> HandleCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return "ERROR";
            }

            // Everything after the five-character prefix is the id, so a bare "LOAD|" yields an
            // empty id and returns ERROR.
            if (command.StartsWith("LOAD|"))
            {
                string videoId =
                    command.Substring(5);

                if (string.IsNullOrWhiteSpace(videoId))
                {
                    return "ERROR";
                }

                await LoadVideo(videoId);

                return "OK";
            }

            if (command == "BROWSE")
            {
                return await OpenYouTubeTv();
            }

            // HOME only hides the window, the same as HIDE.
            if (command == "HOME")
            {
                Hide();

                return "OK";
            }

            if (command == "HIDE")
            {
                Hide();

                return "OK";
            }

            if (command == "SHOW")
            {
                Show();
                Activate();

                return "OK";
            }

            // The text after "NAV|" is the direction word; an unknown word gives UNKNOWN from the
            // helper.
            if (command.StartsWith("NAV|"))
            {
                string direction =
                        command.Substring(4);

                return await HandleBrowseNavigation(
                    direction);
            }

            // Gate for every command below, all of which either script the page or move the
            // window.
            if (WebView.CoreWebView2 == null)
            {
                return "NOTREADY";
            }

            // Expects "MOVE|dx|dy"; parsing and clamping happen in the helper.
            if (command.StartsWith("MOVE|"))
            {
                return HandleMoveCommand(command);
            }

            if (command.StartsWith("RESIZE|"))
            {
                return HandleResizeCommand(command);
            }

            // Exact-match playback commands each run a script guarded by a check on player, and
            // they return OK whether or not a player was there.
            switch (command)
            {
                case "PLAY":

                    await WebView.CoreWebView2
                        .ExecuteScriptAsync(@"
if (player && player.playVideo) {
                        player.playVideo();
                    }");

                    return "OK";

                case "PAUSE":

                    await WebView.CoreWebView2
                        .ExecuteScriptAsync(@"
if (player && player.pauseVideo) {
                        player.pauseVideo();
                    }");

                    return "OK";

                case "BACK10":

                    // Clamps at zero in the page, for example at 4 s the seek target is 0 rather
                    // than -6.
                    await WebView.CoreWebView2
                        .ExecuteScriptAsync(@"
if (player && player.getCurrentTime) {

                        var currentTime =
                            player.getCurrentTime();

                        player.seekTo(
                            Math.max(
                                0,
                                currentTime - 10
                            ),
                            true
                        );
                    }");

                    return "OK";

                case "FORWARD10":

                    // No upper clamp here; at 95 s the target is 105 and the page's player gets
                    // that value as is.
                    await WebView.CoreWebView2
                        .ExecuteScriptAsync(@"
if (player && player.getCurrentTime) {

                        var currentTime =
                            player.getCurrentTime();

                        player.seekTo(
                            currentTime + 10,
                            true
                        );
                    }");

                    return "OK";

                case "MUTE":

                    await WebView.CoreWebView2
                        .ExecuteScriptAsync(@"
if (player && player.mute) {
                        player.mute();
                    }");

                    return "OK";

                case "UNMUTE":

                    await WebView.CoreWebView2
                        .ExecuteScriptAsync(@"
if (player && player.unMute) {
                        player.unMute();
                    }");

                    return "OK";
            }

            // Checked after the switch without conflict, because the switch matches whole strings
            // only.
            if (command.StartsWith("VOLUME|"))
            {
                return await HandleVolumeCommand(
                    command);
            }

            if (command.StartsWith("SEEK|"))
            {
                return await HandleSeekCommand(
                    command);
            }

            // Handshake reply; it is reached only after the readiness check.
            if (command == "HELLO")
            {
                return "HELLO";
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// Maps a direction word to an arrow, Enter or Escape key press sent into the page. Each
        /// number is the matching Windows virtual-key code, for example 38 for up and 13 for Enter.
        /// Unknown words return UNKNOWN and send nothing.
        /// </summary>
        async Task<string> HandleBrowseNavigation(
            string direction)
        {
            if (WebView.CoreWebView2 == null)
            {
                return "NOTREADY";
            }

            switch (direction)
            {
                case "UP":

                    await SendBrowserKey(
                        "ArrowUp",
                        "ArrowUp",
                        38);

                    break;

                case "DOWN":

                    await SendBrowserKey(
                        "ArrowDown",
                        "ArrowDown",
                        40);

                    break;

                case "LEFT":

                    await SendBrowserKey(
                        "ArrowLeft",
                        "ArrowLeft",
                        37);

                    break;

                case "RIGHT":

                    await SendBrowserKey(
                        "ArrowRight",
                        "ArrowRight",
                        39);

                    break;

                case "SELECT":

                    await SendBrowserKey(
                        "Enter",
                        "Enter",
                        13);

                    break;

                case "BACK":

                    await SendBrowserKey(
                        "Escape",
                        "Escape",
                        27);

                    break;

                default:

                    return "UNKNOWN";
            }

            return "OK";
        }

        /// <summary>
        /// Synthesizes a full key press through the DevTools protocol method
        /// Input.dispatchKeyEvent. Key and code are inserted into the JSON without escaping, which
        /// works for the fixed names the callers pass.
        /// </summary>
        async Task SendBrowserKey(
            string key,
            string code,
            int virtualKeyCode)
        {
            if (WebView.CoreWebView2 == null)
            {
                return;
            }

            // In this verbatim interpolated string a doubled quote is one quote and a doubled
            // brace is one brace, which gives plain JSON.
            string keyDownJson =
                $@"{{
                    ""type"": ""keyDown"",
                    ""key"": ""{key}"",
                    ""code"": ""{code}"",
                    ""windowsVirtualKeyCode"": {virtualKeyCode},
                    ""nativeVirtualKeyCode"": {virtualKeyCode}
                }}";

            string keyUpJson =
                $@"{{
                    ""type"": ""keyUp"",
                    ""key"": ""{key}"",
                    ""code"": ""{code}"",
                    ""windowsVirtualKeyCode"": {virtualKeyCode},
                    ""nativeVirtualKeyCode"": {virtualKeyCode}
                }}";

            // Awaited in sequence so the keyUp always follows its keyDown.
            await WebView.CoreWebView2
                .CallDevToolsProtocolMethodAsync(
                    "Input.dispatchKeyEvent",
                    keyDownJson);

            await WebView.CoreWebView2
                .CallDevToolsProtocolMethodAsync(
                    "Input.dispatchKeyEvent",
                    keyUpJson);
        }

        /// <summary>
        /// Parses "MOVE|dx|dy" as invariant-culture doubles and shifts the window by that many
        /// device-independent units, clamped inside the primary work area. Example: work area 1920
        /// wide, window 640 wide at Left 1500, dx 100 gives 1600, which is capped at 1920 - 640 =
        /// 1280.
        /// </summary>
        string HandleMoveCommand(string command)
        {
            string[] parts =
                command.Split('|');

            if (parts.Length != 3)
            {
                return "ERROR";
            }

            if (!double.TryParse(
                    parts[1],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double deltaX))
            {
                return "ERROR";
            }

            if (!double.TryParse(
                    parts[2],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double deltaY))
            {
                return "ERROR";
            }

            Rect workArea =
                SystemParameters.WorkArea;

            // ActualWidth is 0 before the first layout pass, so the requested Width is used then.
            double width =
                ActualWidth > 0
                    ? ActualWidth
                    : Width;

            double height =
                ActualHeight > 0
                    ? ActualHeight
                    : Height;

            // Left and Top are NaN when never set, so the work-area origin stands in as the
            // starting point.
            double currentLeft =
                double.IsNaN(Left)
                    ? workArea.Left
                    : Left;

            double currentTop =
                double.IsNaN(Top)
                    ? workArea.Top
                    : Top;

            double nextLeft =
                currentLeft + deltaX;

            double nextTop =
                currentTop + deltaY;

            // Min runs first and Max last, so a window wider than the work area ends up pinned to
            // the left edge.
            nextLeft =
                Math.Max(
                    workArea.Left,
                    Math.Min(
                        nextLeft,
                        workArea.Right - width));

            nextTop =
                Math.Max(
                    workArea.Top,
                    Math.Min(
                        nextTop,
                        workArea.Bottom - height));

            Left = nextLeft;
            Top = nextTop;

            return "OK";
        }

        /// <summary>
        /// Parses "RESIZE|delta" as a width change, keeps 16:9 and keeps the center fixed where the
        /// result still fits. Example: 640 wide, delta 100, work area 1920 x 1040 gives 740 x
        /// 416.25 around the same center. A delta of -500 gives the minimum, 320 x 180.
        /// </summary>
        string HandleResizeCommand(string command)
        {
            string[] parts =
                command.Split('|');

            if (parts.Length != 2)
            {
                return "ERROR";
            }

            if (!double.TryParse(
                    parts[1],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double deltaWidth))
            {
                return "ERROR";
            }

            Rect workArea =
                SystemParameters.WorkArea;

            double currentWidth =
                ActualWidth > 0
                    ? ActualWidth
                    : Width;

            double currentHeight =
                ActualHeight > 0
                    ? ActualHeight
                    : Height;

            double centerX =
                Left + (currentWidth / 2);

            double centerY =
                Top + (currentHeight / 2);

            double nextWidth =
                currentWidth + deltaWidth;

            // The largest width whose derived height still fits. For 1920 x 1040 that is min(1920,
            // 1040 x 16/9 ≈ 1848.9) ≈ 1848.9.
            double maximumWidth =
                Math.Min(
                    workArea.Width,
                    workArea.Height * AspectRatio);

            // Max is applied last, so MinimumPipWidth wins even when the work area is narrower
            // than 320.
            nextWidth =
                Math.Max(
                    MinimumPipWidth,
                    Math.Min(
                        nextWidth,
                        maximumWidth));

            double nextHeight =
                nextWidth / AspectRatio;

            // The size is set before recentering so the position clamp below uses the new size.
            Width = nextWidth;
            Height = nextHeight;

            // Recentres on the old center: growing by 100 moves Left back by 50 and Top by about
            // 28.1.
            double nextLeft =
                centerX - (nextWidth / 2);

            double nextTop =
                centerY - (nextHeight / 2);

            nextLeft =
                Math.Max(
                    workArea.Left,
                    Math.Min(
                        nextLeft,
                        workArea.Right - nextWidth));

            nextTop =
                Math.Max(
                    workArea.Top,
                    Math.Min(
                        nextTop,
                        workArea.Bottom - nextHeight));

            Left = nextLeft;
            Top = nextTop;

            return "OK";
        }

        /// <summary>
        /// Parses the text after "VOLUME|" as an integer using the current culture and clamps it to
        /// 0 to 100, so 150 becomes 100 and -5 becomes 0. CoreWebView2 is non-null here because of
        /// the readiness check in HandleCommand.
        /// </summary>
        async Task<string> HandleVolumeCommand(
            string command)
        {
            string volumeText =
                command.Substring(
                    "VOLUME|".Length);

            if (!int.TryParse(
                    volumeText,
                    out int volume))
            {
                return "ERROR";
            }

            volume = Math.Max(
                0,
                Math.Min(volume, 100));

            await WebView.CoreWebView2
                .ExecuteScriptAsync($@"
if (player && player.setVolume) {{
                    player.setVolume({volume});
                }}");

            return "OK";
        }

        /// <summary>
        /// Negative values become 0. Formatting with the invariant culture keeps a dot as the
        /// decimal separator in the script, so 12.5 is written as 12.5 and never as 12,5.
        /// </summary>
        async Task<string> HandleSeekCommand(
            string command)
        {
            string secondsText =
                command.Substring(
                    "SEEK|".Length);

            if (!double.TryParse(
                    secondsText,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double seconds))
            {
                return "ERROR";
            }

            if (seconds < 0)
            {
                seconds = 0;
            }

            string secondsInvariant =
                seconds.ToString(
                    CultureInfo.InvariantCulture);

            await WebView.CoreWebView2
                .ExecuteScriptAsync($@"
if (player && player.seekTo) {{
                    player.seekTo(
                        {secondsInvariant},
                        true
                    );
                }}");

            return "OK";
        }

        /// <summary>
        /// Builds "STATE|duration|current|playing|muted|volume" from five script calls.
        /// ExecuteScriptAsync returns JSON text, so the booleans arrive as lowercase true or false.
        /// The fallback before the core exists uses False and a volume of 100.
        /// </summary>
        async Task<string> GetPlayerState()
        {
            if (WebView.CoreWebView2 == null)
            {
                return
                    "STATE|" +
                    "0|" +
                    "0|" +
                    "False|" +
                    "False|" +
                    "100";
            }

            // Five separate round trips, so the values can come from slightly different moments of
            // playback.
            string duration =
                await WebView.CoreWebView2
                    .ExecuteScriptAsync(@"
(player && player.getDuration)
                        ? player.getDuration()
                        : 0");

            string currentTime =
                await WebView.CoreWebView2
                    .ExecuteScriptAsync(@"
(player && player.getCurrentTime)
                        ? player.getCurrentTime()
                        : 0");

            // State 1 is the iframe API's playing state, so a buffering, paused or ended player
            // reports false.
            string playing =
                await WebView.CoreWebView2
                    .ExecuteScriptAsync(@"
(player && player.getPlayerState)
                        ? player.getPlayerState() === 1
                        : false");

            string muted =
                await WebView.CoreWebView2
                    .ExecuteScriptAsync(@"
(player && player.isMuted)
                        ? player.isMuted()
                        : false");

            string volume =
                await WebView.CoreWebView2
                    .ExecuteScriptAsync(@"
(player && player.getVolume)
                        ? player.getVolume()
                        : 100");

            return
                "STATE|" +
                duration + "|" +
                currentTime + "|" +
                playing + "|" +
                muted + "|" +
                volume;
        }

        /// <summary>
        /// Builds a new ACL on each call with exactly two allow rules: full control for the current
        /// user and read/write for the derived app container SID.
        /// </summary>
        PipeSecurity CreatePipeSecurity()
        {
            var pipeSecurity =
                new PipeSecurity();

            // User is nullable, and the null-forgiving operator below passes it on unchecked.
            SecurityIdentifier? currentUserSid =
                WindowsIdentity
                    .GetCurrent()
                    .User;

            SecurityIdentifier gameBarPackageSid =
                GetGameBarPackageSid();

            pipeSecurity.AddAccessRule(
                new PipeAccessRule(
                    currentUserSid!,
                    PipeAccessRights.FullControl,
                    System.Security.AccessControl
                        .AccessControlType.Allow));

            pipeSecurity.AddAccessRule(
                new PipeAccessRule(
                    gameBarPackageSid,
                    PipeAccessRights.ReadWrite,
                    System.Security.AccessControl
                        .AccessControlType.Allow));

            return pipeSecurity;
        }

        /// <summary>
        /// Derives the app container SID from the name, copies it into a managed SecurityIdentifier
        /// and frees the native SID in finally, so it is released even if the copy throws. A
        /// nonzero result or a null pointer throws, which the pipe loops catch and retry.
        /// </summary>
        SecurityIdentifier
            GetGameBarPackageSid()
        {
            int result =
                DeriveAppContainerSidFromAppContainerName(
                    GameBarPackageFamilyName,
                    out IntPtr appContainerSid);

            if (result != 0 ||
                appContainerSid == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "Could not derive the Game Bar package SID.");
            }

            try
            {
                return new SecurityIdentifier(
                    appContainerSid);
            }
            finally
            {
                FreeSid(appContainerSid);
            }
        }

        /// <summary>
        /// Returns an HRESULT that is zero on success and gives back a native SID that the caller
        /// must free.
        /// </summary>
        [DllImport(
            "userenv.dll",
            CharSet = CharSet.Unicode)]
        static extern int
            DeriveAppContainerSidFromAppContainerName(
                string appContainerName,
                out IntPtr appContainerSid);

        /// <summary>
        /// Releases the native SID once its managed copy exists.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern IntPtr FreeSid(
            IntPtr sid);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);

        /// <summary>
        /// Used only to read the extended style before the tool-window bit is added.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(
            IntPtr hWnd,
            int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(
            IntPtr hWnd,
            int nIndex,
            int dwNewLong);
    }
}
