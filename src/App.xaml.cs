/*
 * Keeps one copy of the app running: startup creates a named mutex and claims it, a later process
 * that cannot claim it shuts down, and exit releases and disposes it.
 */
using System.Threading;
using System.Windows;
using Application = System.Windows.Application;
using StartupEventArgs = System.Windows.StartupEventArgs;
using ExitEventArgs = System.Windows.ExitEventArgs;

namespace YoutubeMiniPlayerCompanion;

/// <summary>
/// アプリケーションクラス。複数起動防止制御を行います。
/// </summary>
public partial class App : Application
{
    private static Mutex? singleInstanceMutex;
    /// <summary>
    /// Set by the Mutex constructor; OnExit checks it because ReleaseMutex throws when the mutex is
    /// not owned.
    /// </summary>
    private static bool ownsMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // 複数起動防止: Mutex で既存プロセスの有無を確認
        singleInstanceMutex = new Mutex(true, "YoutubeMiniPlayerCompanion_SingleInstance", out ownsMutex);

        if (!ownsMutex)
        {
            // 既に起動中なら直ちに終了
            Shutdown();
            return;
        }

        // Reached only by the owning process, so Startup handlers never run in a duplicate.
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // 自分が Mutex を所有していた場合は解放
        if (ownsMutex && singleInstanceMutex != null)
        {
            singleInstanceMutex.ReleaseMutex();
        }
        singleInstanceMutex?.Dispose();

        base.OnExit(e);
    }
}
