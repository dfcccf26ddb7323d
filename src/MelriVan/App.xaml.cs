/*
 * Handles every way this process can start. Elevated helper modes run and exit at once, and an
 * update-helper mode shows only the update window. Otherwise a named mutex decides whether this
 * process becomes the single running instance or forwards a protocol link to the one already
 * running. The owning instance registers the protocol, queues any link, installs exception
 * handlers, starts login initialization in the background, shows a splash and then MainWindow, and
 * only then gives protocol handling to HandleProtocolUrlAsync. Crash lines are appended to a log
 * with timestamps, and a marker file holding the last handled timestamp decides whether a later
 * start offers a report.
 */
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using UiStrings = Localization.UiStrings;

namespace MelriVan;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced while the app runs; it is created with
    /// initial ownership, so later processes see createdNew as false.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    /// <summary>鉴权初始化任务。协议授权流程须先等它就绪（最多 15 秒）再打开确认框。</summary>
    private Task? _authReadyTask;
    /// <summary>
    /// Confirm window opened by HandleProtocolUrlAsync, or null; it is cleared in a finally after
    /// ShowDialog returns, so a later link can open a new one.
    /// </summary>
    private AuthConfirmWindow? _authConfirmWin;
    /// <summary>
    /// Set once a link parses and cleared when handling ends, covering both the up-to-15-second
    /// wait and the modal dialog; while it is set, new links are dropped.
    /// </summary>
    private bool _protocolHandling;

    /// <summary>
    /// Time of the last kick dialog that was shown; MinValue guarantees the first kick is always
    /// shown.
    /// </summary>
    private DateTime _lastKickPrompt = DateTime.MinValue;

    /// <summary>单账号登录的全局会话（OnStartup 构造；OnExit 释放）。</summary>
    public static AuthManager? Auth { get; private set; }

    /// <summary>无头冒烟测试模式（命令行 --window-smoke）。</summary>
    public static bool WindowSmoke { get; private set; }

    /// <summary>
    /// Because this is async void, WPF regains control at the first await and the rest of startup
    /// continues on the dispatcher.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // GetCommandLineArgs puts the executable path at index 0, so every mode flag is checked at
        // args[1].
        var args = Environment.GetCommandLineArgs();
        // 提权子进程入口：执行后直接退出，不渲染 UI。
        // 参数：--wdi-install <srcInf> <workDir>
        if (args.Length >= 4 && args[1] == "--wdi-install")
        {
            // Environment.Exit ends the process with the helper's exit code, so the return below
            // is never reached.
            Environment.Exit(ElevatedHelper.RunWdiInstallAndExit(args));
            return;
        }
        // 重启设备提权子进程入口。
        // 参数：--restart-device <instanceId>
        if (args.Length >= 3 && args[1] == "--restart-device")
        {
            Environment.Exit(ElevatedHelper.RunRestartDeviceAndExit(args));
            return;
        }
        // 防火墙规则提权子进程入口。
        // 参数：--fw-add <pid> [<appPath>]
        if (args.Length >= 3 && args[1] == "--fw-add" && int.TryParse(args[2], out var fwPid))
        {
            // This branch runs only when args[2] parses as an int; otherwise startup falls through
            // to the normal path.
            Environment.Exit(ElevatedHelper.RunFirewallAddAndExit(fwPid, args.Length >= 4 ? args[3] : null));
            return;
        }
        // --window-smoke：无头冒烟测试标志。
        WindowSmoke = Array.IndexOf(args, "--window-smoke") >= 0;
        // 协议激活：浏览器通过自定义协议链接启动本程序。
        string? protocolArg = args.Length >= 2 && args[1].StartsWith(UiStrings.gis(), StringComparison.OrdinalIgnoreCase)
            ? args[1].Trim() : null;
        // --update-helper --url <url> [--file <name>] [--md5 <md5>] [--pid <pid>]
        // 自更新助手模式：只显示更新窗口。
        if (args.Length >= 2 && args[1] == "--update-helper")
        {
            // For example, "--update-helper --url U --pid 42" yields url U and parentPid 42, while
            // file name and md5 stay null and are passed on as empty strings.
            string? url = null, fileName = null, md5 = null;
            int parentPid = 0;
            // The i + 1 bound keeps args[++i] in range, so a trailing flag without a value is
            // ignored. A --pid value that fails to parse leaves the pid at 0 (no wait).
            for (int i = 2; i + 1 < args.Length; ++i)
            {
                var arg = args[i];
                if (arg == "--url") url = args[++i];
                else if (arg == "--file") fileName = args[++i];
                else if (arg == "--md5") md5 = args[++i];
                else if (arg == "--pid") _ = int.TryParse(args[++i], out parentPid);
            }
            // Without --url the helper exits with code 1 before any window is created.
            if (string.IsNullOrEmpty(url))
            {
                Environment.Exit(1);
                return;
            }
            try { ThemeManager.Apply(ConfigManager.Load().Theme); }
            catch (Exception themeEx) { FileLogger.LogWarn("自更新窗口主题应用失败：" + themeEx.Message); }
            // This mode returns before the mutex is created, so it can run beside an instance that
            // is already running.
            base.OnStartup(e);
            var patcher = new UpdateWindow(url, fileName ?? "", md5 ?? "", parentPid);
            Current.MainWindow = patcher;
            patcher.Show();
            return;
        }

        // 所有窗口加载后启用布局取整，避免文字发虚。
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => ((Window)s).UseLayoutRounding = true));

        // 子窗口关闭时先隐藏，再以低优先级真正关闭。
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                // Both class handlers run for every Window loaded in the process; this one affects
                // only windows that already have an Owner when Loaded fires.
                var w = s as Window;
                // 仅对有 Owner（即对话框/子窗口）生效——主窗口/Splash 不需要
                if (w is { Owner: not null })
                    w.Closing += (_, e2) =>
                    {
                        // The queued Close raises Closing a second time. By then the window is
                        // hidden, so this returns and the close goes through; without the
                        // visibility check it would hide and requeue forever. A dialog closing
                        // with a DialogResult closes at once, so the cancel cannot reset it.
                        if (e2.Cancel || !w.IsVisible || w.DialogResult != null) return;
                        e2.Cancel = true;
                        w.Hide();
                        // At Background priority the real Close runs after queued input and render
                        // work, so the hidden window disappears at once and the close completes
                        // later.
                        w.Dispatcher.BeginInvoke(new Action(w.Close), System.Windows.Threading.DispatcherPriority.Background);
                    };
            }));

        // The mutex name is shared across processes; createdNew is false when another process
        // already created it.
        _singleInstanceMutex = new Mutex(true, UiStrings.hgx(), out var createdNew);
        if (!createdNew)
        {
            // A second launch with no protocol link only shows a notice and shuts down.
            if (protocolArg == null)
            {
                MsgBox.Show(UiStrings.hha(), UiStrings.esi(), MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            // 已有实例：把协议参数转发过去；转发失败则提示后退出。
            bool forwarded = false;
            // Any exception from forwarding is treated the same as a failed forward.
            try { forwarded = await ProtocolIpc.SendToRunningInstanceAsync(protocolArg, 3000); }
            catch { /* 转发异常按未转发处理 */ }
            if (!forwarded)
                MsgBox.Show("已在运行的实例未及时响应（3 秒内未完成认证握手）。\n\n如刚在开机启动执行本程序，请确认超时壁档已完成且「首次预授权」窗已出现；\n如确认实例详情不显示，请「任务管理器 → 详细信息」结束 MelriVan.exe 后再试。",
                    "MelriVan · 握手超时", MessageBoxButton.OK, MessageBoxImage.Information);
            // The second instance shuts down in both cases and never reaches the UI setup below.
            Shutdown();
            return;
        }

        // 本实例拥有协议入口：补登协议并把启动参数里的协议请求排队。
        try { ProtocolRegistrar.EnsureRegistered(); }
        catch (Exception pe) { FileLogger.LogWarn("补登协议（可能不生效但可手动浏览）：" + pe.Message); }
        try
        {
            // The link from this launch is only queued here, because the handler that opens the
            // confirm window is supplied later through SetUiReady, after the main window is shown.
            ProtocolAuthCoordinator.Start();
            if (protocolArg != null)
                ProtocolAuthCoordinator.Enqueue(protocolArg);
        }
        catch (Exception qe) { FileLogger.LogWarn("协议入口持久化的队列：" + qe.Message); }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        // 会话结束（关机/注销）时置退出标志。
        SessionEnding += (_, _) => MelriVan.MainWindow.ShuttingDownForSessionEnd = true;

        try { ThemeManager.Apply(ConfigManager.Load().Theme); }
        catch (Exception te) { FileLogger.LogWarn("应用主题失败：" + te.Message); }

        try { ProtectLoader.Initialize(); }
        catch (Exception fe) { FileLogger.LogWarn("字体预加载（将按需加载）：" + fe.Message); }

        // 初始化登录态；初始化在后台进行，不阻塞启动。
        try
        {
            // Kicked is subscribed before initialization starts, so a kick raised during
            // InitAuthAsync still reaches OnAuthKicked.
            Auth = new AuthManager(ConfigManager.Load());
            Auth.Kicked += OnAuthKicked;
            // The task is stored but not awaited here; HandleProtocolUrlAsync waits on it. If the
            // constructor throws, Auth and the task stay null, so protocol handling skips the wait
            // and crash reporting treats the user as not logged in.
            _authReadyTask = InitAuthAsync(Auth);
        }
        catch (Exception ce) { FileLogger.LogError("初始化登录态失败：" + ce.Message); }

        base.OnStartup(e);

        // 先显示 Splash 并绘制首帧，之后再去加载 MainWindow 及其复杂布局。
        // 否则 XAML 加载 / 构造函数会阻塞 UI 线程，导致 Splash 窗口无法绘制（显示为空白）。
        var splash = new SplashWindow();
        splash.Show();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Awaiting an empty Background-priority operation yields until higher-priority dispatcher
        // work, such as the splash's first render, has run.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        FileLogger.LogInfo($"Splash 首帧画出 @ {sw.ElapsedMilliseconds} ms");

        // 给首屏骨架屏停留一会儿（让用户看到闪屏），然后再加载主界面。
        await Task.Delay(500);
        FileLogger.LogInfo($"Splash 停留结束 @ {sw.ElapsedMilliseconds} ms");

        MainWindow main;
        try
        {
            // If construction fails, a plain MessageBox is shown and the app shuts down with exit
            // code -1.
            main = new MainWindow();
        }
        catch (Exception ex)
        {
            FileLogger.LogError($"MainWindow 构造失败：{ex}");
            MessageBox.Show($"程序初始化失败：\n{ex.Message}\n\n详情见日志。",
                "启动出错", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
            return;
        }
        FileLogger.LogInfo($"MainWindow 构造 @ {sw.ElapsedMilliseconds} ms");

        MainWindow = main;

        // 闪屏总时长不足 1200 ms 时补足剩余时间，再显示主窗体。
        var remaining = 1200 - (int)Math.Min(int.MaxValue, sw.ElapsedMilliseconds);
        // Example: 500 ms of splash delay plus 350 ms of construction gives 850 elapsed and 350
        // remaining, so the splash lasts about 1200 ms in total; at 1500 elapsed the value is
        // negative and there is no wait. Math.Min keeps the long within int range before the cast.
        if (remaining > 0)
            await Task.Delay(remaining);
        main.Show();
        FileLogger.LogInfo($"淡入完成 @ {sw.ElapsedMilliseconds} ms");
        // Subsystems start only after the main window is shown, and the splash is closed after
        // that.
        main.StartSubsystemsInBackground();
        splash.Close();

        // UI 就绪：之后的协议请求交给 HandleProtocolUrlAsync 处理。
        ProtocolAuthCoordinator.SetUiReady(HandleProtocolUrlAsync);

        // 空闲时检查是否有未上报的崩溃。
        _ = Dispatcher.BeginInvoke(new Action(CheckPendingCrashReport),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>后台初始化登录态；失败只记日志。</summary>
    private static async Task InitAuthAsync(AuthManager auth)
    {
        try
        {
            // Every exception is caught, so awaiting this task in HandleProtocolUrlAsync never
            // rethrows an initialization failure.
            await auth.InitializeAsync();
            FileLogger.LogInfo(UiStrings.hgl());
        }
        catch (Exception ex)
        {
            FileLogger.LogError(UiStrings.hgm() + ex.Message);
        }
    }

    /// <summary>
    /// 处理协议授权链接：解析出 session → 等鉴权初始化就绪 → 弹出授权确认窗口。
    /// 同一时间只处理一个请求；已有确认窗口时只把它提到前台。
    /// </summary>
    private async Task HandleProtocolUrlAsync(string url)
    {
        // Requests arriving during the wait or while the dialog is open are dropped, not queued;
        // an open dialog is brought to the front.
        if (_protocolHandling) { if (_authConfirmWin is { IsLoaded: true } open) open.BringToForeground(); return; }   // 同一时间只处理一个
        // A null result means the link is invalid; the busy flag is not yet set, so a bad link
        // never blocks later ones.
        var cmd = ProtocolUrl.Parse(url);
        if (cmd == null)
        {
            FileLogger.LogWarn("协议启动但 URL 无效挂起： " + url);
            return;
        }
        // Only the session length is logged, never its value.
        FileLogger.LogSensitive($"协议启动：投射确认流程 session 长度 {cmd.Session.Length}");
        _protocolHandling = true;
        try
        {
            // 最多等 15 秒鉴权初始化；超时或出错都继续。
            try
            {
                // WhenAny finishes with whichever task ends first and does not rethrow a faulted
                // task. Example: initialization done at 2 s means the dialog opens at 2 s; a hang
                // means it opens at 15 s.
                if (_authReadyTask != null)
                    await Task.WhenAny(_authReadyTask, Task.Delay(15000));
            }
            catch { }

            // 已有未关闭的确认窗口：只提到前台，忽略本次请求。
            var exist = _authConfirmWin;
            if (exist != null && exist.IsLoaded)
            {
                exist.BringToForeground();
                return;
            }

            // The window is recorded before ShowDialog, so requests arriving during the modal loop
            // can bring it to the front through the check at the top.
            var win = new AuthConfirmWindow(cmd.Session);
            _authConfirmWin = win;
            try
            {
                if ((App.Current.MainWindow is { } mw))
                {
                    // 主窗口最小化时先恢复；可见则作为 Owner，否则居中于屏幕。
                    if (mw.WindowState == WindowState.Minimized) mw.WindowState = WindowState.Normal;
                    // With an Owner set, the startup Closing handler applies to this window,
                    // except when it closes with a DialogResult.
                    if (mw.Visibility == Visibility.Visible) win.Owner = mw;
                    else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                // ShowDialog runs a nested dispatcher loop until the window closes, and
                // _protocolHandling stays true for that whole time.
                win.ShowDialog();
            }
            finally
            {
                _authConfirmWin = null;   // 下一次协议允许重开
            }
        }
        finally { _protocolHandling = false; }
    }

    private void OnAuthKicked(object? sender, string msg)
    {
        // BeginInvoke moves the dialog and the _lastKickPrompt update onto the UI thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Debounce：5 秒内重复被踢只弹一次。
            try
            {
                // The gap is measured from the last dialog that was shown. For example, kicks at 0
                // s and 3 s show one dialog, and a kick at 6 s shows another.
                if ((DateTime.Now - _lastKickPrompt).TotalSeconds < 5) return;
                _lastKickPrompt = DateTime.Now;
                MsgBox.Show(msg, "MelriVan · 需要重新登录",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) { FileLogger.LogWarn("KickedBack 弹窗投递异常：" + ex.Message); }
        }));
    }

    /// <summary>把崩溃信息立即同步追加到兼容日志。</summary>
    private static void WriteCrashEntry(string msg)
    {
        try
        {
            Directory.CreateDirectory(FileLogger.LogDir);
            string path = Path.Combine(FileLogger.LogDir, "MelriVan.log");
            // Writes "[stamp] <ERROR> message"; the stamp sits at index 1 with ']' at index 20,
            // the layout that ReadLastCrashTime and CheckPendingCrashReport look for.
            File.AppendAllText(path, $"[{DateTime.Now.ToString(CrashTimeFmt)}] <ERROR> {msg}{Environment.NewLine}");
        }
        catch { /* 连兼容日志都写不了，放弃 */ }
    }

    /// <summary>
    /// ReadLastCrashTime parses the 19-character stamp back using this same format.
    /// </summary>
    private const string CrashTimeFmt = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// 组装崩溃反馈正文：版本与系统、异常信息（异常为 null 时用日志条目）、截断的堆栈、最近 5 条日志；
    /// 总长不超过 490 个字符。
    /// </summary>
    private static string BuildCrashReport(Exception? ex, string crashEntry)
    {
        // ToString(3) keeps only major.minor.build, and an assembly without a version gives an
        // empty string.
        string ver = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "";
        var sb = new System.Text.StringBuilder();
        sb.Append($"版本 {ver}，系统 {Environment.OSVersion.VersionString}\n");
        sb.Append(ex is null ? (crashEntry ?? "（兜底捕获）") : ex.GetType().Name + "：" + ex.Message);
        var stack = ex?.StackTrace;
        if (!string.IsNullOrEmpty(stack))
        {
            sb.Append("\n堆栈：");
            // The stack is cut to its first 220 characters so the recent-event lines still fit
            // under the total limit.
            sb.Append(stack.Length > 220 ? stack[..220] : stack);
        }
        try
        {
            var recent = FileLogger.GetRecent();
            if (recent.Count > 0)
            {
                sb.Append("\n近期事件：");
                int take = Math.Min(5, recent.Count);
                // Takes the last take entries in their original order; with 8 entries this reads
                // indices 3 to 7.
                for (int i = recent.Count - take; i < recent.Count; i++)
                    sb.Append(recent[i].Item1.TrimEnd()).Append('\n');
            }
        }
        catch { }
        // The final cut at 490 characters can end partway through a log line.
        return sb.Length <= 490 ? sb.ToString() : sb.ToString(0, 490);
    }

    /// <summary>
    /// 把崩溃报告作为反馈提交到网关；未登录时只提示。成功后标记为已上报。
    /// </summary>
    private static async Task TryReportCrashAsync(string report)
    {
        try
        {
            var auth = Auth;
            // When not logged in, nothing is marked, so the same crash is offered again on the
            // next start.
            if (auth == null || !auth.IsLoggedIn)
            {
                MsgBox.Show(UiStrings.hho(), "MelriVan · 崩溃日志上报", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            await auth.EnsureGatewayAsync(CancellationToken.None);
            await auth.Gateway.SubmitFeedbackAsync(report, CancellationToken.None);
            // Marking happens only after the submit succeeds; a failure jumps to the catch and
            // leaves the marker unchanged, so the next start prompts again.
            MarkCrashReported();
            FileLogger.LogInfo("遥测于上下文提交后的崩溃日志已上报至 MelriVan 分析");
            MsgBox.Show("本次无法推送的崩溃日志已由客户端提交完成，原后端崩溃日志入口已统一下线。\n无需前往论坛确认；推送不限邮箱本人反馈。",
                "MelriVan · 崩溃日志上报", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("崩溃日志上报失败：" + ex.Message);
            try { MsgBox.Show("崩溃日志消息上报的网络未响应，本次提交未完成，下次启动时会提示重试。\n" + ex.Message, "MelriVan · 崩溃日志上报", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch { }
        }
    }

    /// <summary>
    /// The marker file stores the stamp text of the last crash that was handled.
    /// </summary>
    private static string CrashReportedPath => Path.Combine(FileLogger.LogDir, UiStrings.ecx());

    /// <summary>记下最近一次崩溃的时间，表示它已处理过。</summary>
    private static void MarkCrashReported()
    {
        try
        {
            Directory.CreateDirectory(FileLogger.LogDir);
            // The stored value is the newest stamped line in the log, so any entry written after
            // the crash moves the marker forward with it.
            string? lastCrash = ReadLastCrashTime();
            // A log with no stamped lines leaves the marker file untouched.
            if (lastCrash != null)
                File.WriteAllText(CrashReportedPath, lastCrash);
        }
        catch { }
    }

    /// <summary>读兼容日志中最后一条带时间戳记录的时间；没有则返回 null。</summary>
    private static string? ReadLastCrashTime()
    {
        try
        {
            string path = Path.Combine(FileLogger.LogDir, "MelriVan.log");
            if (!File.Exists(path)) return null;
            string? last = null;
            foreach (string line in File.ReadLines(path))
            {
                // Any line with a valid stamp in this layout matches, whatever level follows it;
                // the last match wins.
                if (line.Length > 22 && line[0] == '[' && line[20] == ']'
                    && DateTime.TryParseExact(line.Substring(1, 19), CrashTimeFmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    last = line.Substring(1, 19);
            }
            return last;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>启动后检查是否有尚未处理的崩溃记录，有则询问用户是否上报。</summary>
    public void CheckPendingCrashReport()
    {
        try
        {
            string? lastCrash = ReadLastCrashTime();
            if (lastCrash == null) return;
            // A missing marker file counts as not reported.
            string reported = File.Exists(CrashReportedPath) ? File.ReadAllText(CrashReportedPath).Trim() : "";
            // A matching stamp means this crash was already reported or declined.
            if (lastCrash == reported) return;

            string path = Path.Combine(FileLogger.LogDir, "MelriVan.log");
            string lastEntry = "";
            try
            {
                string[] lines = File.ReadAllLines(path);
                // Scans backward for the newest line longer than 22 characters that starts with
                // '['; it is shown in the prompt and used as the report body.
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    if (lines[i].Length > 22 && lines[i][0] == '[')
                    {
                        lastEntry = lines[i];
                        break;
                    }
                }
            }
            catch { }

            // Choosing OK starts the report without awaiting it, and the marker is written only if
            // the submit succeeds; Cancel marks the crash now so the prompt is not repeated.
            if (MsgBox.Show(UiStrings.ecy() + lastCrash + UiStrings.ecz() + lastEntry, UiStrings.eda(),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question, UiStrings.edb(), UiStrings.edc()) == MessageBoxResult.OK)
                _ = TryReportCrashAsync(BuildCrashReport(null, lastEntry));
            else
                MarkCrashReported();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn(UiStrings.edd() + ex.Message);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Auth is disposed before base.OnExit, and a failure is only logged, so exit continues.
        try { Auth?.Dispose(); }
        catch (Exception ex) { FileLogger.LogWarn(UiStrings.ede() + ex.Message); }
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            string report = $"{e.Exception.GetType().Name}：{e.Exception.Message}\n堆栈：{e.Exception.StackTrace}";
            FileLogger.LogError(report);
            // The line is written synchronously before the dialog, so it is on disk even if the
            // process ends while the dialog is open. If the user declines here, nothing is marked,
            // so the next start offers the report again.
            WriteCrashEntry(report);   // 立刻落盘
            // 询问用户是否上报本次崩溃。
            if (MsgBox.Show(e.Exception.Message + UiStrings.edh(), UiStrings.edi(),
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, UiStrings.edj(), UiStrings.edk()) == MessageBoxResult.OK)
                _ = TryReportCrashAsync(BuildCrashReport(e.Exception, report));
        }
        catch { }
        // Marking the exception handled keeps the app running after any UI-thread exception, even
        // if logging or the dialog threw.
        e.Handled = true;
    }

    private void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject need not be an Exception; when it is not, the ?. operators leave
            // those parts of the report empty.
            var ex = e.ExceptionObject as Exception;
            string report = $"非UI异常（IsTerminating={e.IsTerminating}）：" +
                            $"{ex?.GetType().Name}：{ex?.Message}\n堆栈：{ex?.StackTrace}";
            FileLogger.LogError(report);   // 用户的文件日志
            // 非 UI 线程异常不弹窗，只同步写入兼容日志。
            try
            {
                Directory.CreateDirectory(FileLogger.LogDir);
                string path = Path.Combine(FileLogger.LogDir, "MelriVan.log");
                // Uses the same stamped layout as WriteCrashEntry, so the next start sees this as
                // a pending crash.
                File.AppendAllText(path, $"[{DateTime.Now.ToString(CrashTimeFmt)}] <ERROR> {report}{Environment.NewLine}");
            } catch { /* 连兜底日志都失败就真没办法了（磁盘满/根目录权限） */ }
        }
        catch { }
    }

    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            FileLogger.LogError($"未观察到的任务异常：{e.Exception.GetType().Name}：{e.Exception.Message}\n堆栈：{e.Exception.StackTrace}");
        }
        catch { }
        // Marks the exception as observed after logging it.
        e.SetObserved();
    }
}
