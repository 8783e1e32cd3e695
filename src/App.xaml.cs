using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using Perfect_World_Launcher.Resources;
using Perfect_World_Launcher.Storage;

namespace Perfect_World_Launcher
{
    /// <summary>A launcher must never be closed by an unhandled exception.</summary>
    public partial class App : Application
    {
        // Единый экземпляр лаунчера: независимо от того, как он запущен (ярлык, папка,
        // ручной запуск), второй процесс не открывается — вместо этого прежний показывает
        // свое окно. Одного сеанса достаточно (без Global\).
        private const string SingleInstanceMutexName = @"Local\AldaTix.SingleInstance.{B7B0F1A3-8B53-4D5B-9E7B-0F8D6B6C2E11}";
        private Mutex _singleInstanceMutex;
        private bool _ownsMutex;

        // Событие «показать окно» для других экземпляров: новый процесс дает сигнал, а уже
        // запущенный процесс фоновым потоком его ловит и показывает окно.
        private const string ShowEventName = @"Local\AldaTix.SingleInstance.{B7B0F1A3-8B53-4D5B-9E7B-0F8D6B6C2E11}.Show";
        private EventWaitHandle _showEvent;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Setting the Ukrainian culture as the thread default too means threads started later
            // (such as the show listener) format and load resources like the UI thread.
            CultureInfo ua = new CultureInfo("uk");
            Thread.CurrentThread.CurrentUICulture = ua;
            Thread.CurrentThread.CurrentCulture = ua;
            CultureInfo.DefaultThreadCurrentUICulture = ua;
            CultureInfo.DefaultThreadCurrentCulture = ua;

            // Allow TLS 1.2/1.3 regardless of framework defaults.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }

            // Attached before the snapshot branch, so snapshot runs are covered as well; only
            // exceptions raised on the UI dispatcher reach this handler.
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // Режим снимков интерфейса: проверку единственности пропускаем.
            foreach (string arg in e.Args)
                if (string.Equals(arg, "--snapshot", StringComparison.OrdinalIgnoreCase)) { base.OnStartup(e); return; }

            // После самообновления новый процесс может стартовать, пока старый еще завершается,
            // поэтому с меткой --after-update ждем освобождения мьютекса (до 20 с).
            // Чистим следы обновления.
            bool afterUpdate = false;
            foreach (string arg in e.Args)
                if (string.Equals(arg, "--after-update", StringComparison.OrdinalIgnoreCase)) { afterUpdate = true; }
            // Runs on every normal start, not only with --after-update; the flag only decides
            // whether to wait for the mutex.
            CleanupAfterUpdate();

            // Первый процесс владеет лаунчером. Повторный запуск (ручной, через ярлык или из
            // папки) не открывает вторую копию, а показывает работающую. Мьютекс/событие — с
            // префиксом Local\ (свои для каждого сеанса Windows).
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
            // When the mutex already exists, requesting initial ownership does not grant it. The
            // timed wait is what makes this process the owner once the old process lets go.
            if (!createdNew && afterUpdate)
            {
                // An abandoned mutex means the previous owner exited without releasing it; the
                // wait still hands ownership to this thread, so it counts as acquired.
                try { createdNew = _singleInstanceMutex.WaitOne(TimeSpan.FromSeconds(20)); }
                catch (AbandonedMutexException) { createdNew = true; }
            }
            if (!createdNew)
            {
                // Если работающий процесс ответил — он сам показывает окно, а этот сразу закрываем.
                try
                {
                    // OpenExisting throws if the running copy never created the event (its
                    // listener failed to start). In that case the message box is shown instead.
                    using (var ev = EventWaitHandle.OpenExisting(ShowEventName))
                        ev.Set();
                    Shutdown();
                }
                catch
                {
                    MessageBox.Show(LogStrings.LauncherAlreadyRunning, "Evvaren II",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                }
                return;
            }
            // Set only after ownership is certain, because ReleaseMutex throws when called by a
            // thread that does not own the mutex.
            _ownsMutex = true;
            StartShowListener();

            base.OnStartup(e);
        }

        /// <summary>Запускает фоновый поток: повторные запуски просят процесс «показаться», а
        /// он открывает окно через ShowFromOtherInstance.</summary>
        private void StartShowListener()
        {
            try
            {
                // AutoReset: each Set releases a single wait. Several launches signalled before
                // the listener wakes collapse into one show request.
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                EventWaitHandle ev = _showEvent;
                var listener = new Thread(() =>
                {
                    while (true)
                    {
                        // A failed wait (for example a disposed handle) ends the loop instead of
                        // spinning.
                        try { ev.WaitOne(); } catch { break; }
                        try
                        {
                            // The main window can only be touched on the UI thread, so the request
                            // is marshalled through the dispatcher.
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (MainWindow is MainWindow main)
                                    main.ShowFromOtherInstance();
                            }));
                        }
                        catch { break; }
                    }
                });
                // A background thread does not keep the process alive after the last window
                // closes.
                listener.IsBackground = true;
                listener.Name = "EvvarenShowListener";
                listener.Start();
            }
            catch { }
        }

        /// <summary>Удаляет следы самообновления рядом с лаунчером (файлы &lt;exe&gt;*.old и
        /// сценарий launcher-update.cmd). Ошибки игнорируются.</summary>
        private static void CleanupAfterUpdate()
        {
            try
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                string dir = Path.GetDirectoryName(exePath);
                if (string.IsNullOrEmpty(dir)) return;
                // For "Launcher.exe" the pattern matches "Launcher.exe.old" and
                // "Launcher.exe.1.old". Each delete is guarded separately, so one locked file does
                // not stop the rest.
                foreach (string f in Directory.GetFiles(dir, Path.GetFileName(exePath) + "*.old"))
                { try { File.Delete(f); } catch { } }
                string script = Path.Combine(dir, "launcher-update.cmd");
                try { if (File.Exists(script)) File.Delete(script); } catch { }
            }
            catch { }
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            SettingsStore.AppendLog("ПОМИЛКА: " + e.Exception?.ToString());
            MessageBox.Show("Сталася помилка: " + e.Exception.Message +
                "\n\nПодробиці записано в журнал: " + SettingsStore.LogPath,
                "Evvaren II", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher and the launcher running after
            // the error is logged and shown.
            e.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                if (_singleInstanceMutex != null)
                {
                    // A second copy that never gained ownership only disposes the handle.
                    if (_ownsMutex) { try { _singleInstanceMutex.ReleaseMutex(); } catch { } }
                    _singleInstanceMutex.Dispose();
                    _singleInstanceMutex = null;
                }
            }
            catch { }

            base.OnExit(e);
        }
    }
}
