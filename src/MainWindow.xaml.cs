using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Perfect_World_Launcher.Diagnostics;
using Perfect_World_Launcher.Download;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.SelfUpdate;
using Perfect_World_Launcher.Services;
using Perfect_World_Launcher.Storage;
using Perfect_World_Launcher.UI;
using Perfect_World_Launcher.Updaters;

namespace Perfect_World_Launcher
{
    /// <summary>
    /// The launcher window: it shows the content, the schedule and the accounts, and starts the
    /// game, the updates and the settings. The work itself is done by the services.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly LauncherSettings _settings = SettingsStore.LoadSettings();
        private LauncherContent _content = ContentService.WithDefaults(null);
        private readonly ObservableCollection<BatVm> _bats = new ObservableCollection<BatVm>();
        // Reminders already shown ("key|date"), so each event is reminded of once a day.
        private readonly HashSet<string> _reminded = new HashSet<string>();
        private readonly DispatcherTimer _scheduleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private readonly DispatcherTimer _onlineTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        private readonly DownloadManager _downloads = new DownloadManager();
        private readonly TrayIcon _tray;
        private bool _updating;
        private bool _paused;
        private bool _lastFileCheck;
        private string _settingsGameDir;

        public MainWindow()
        {
            InitializeComponent();
            BatsList.ItemsSource = _bats;
            _downloads.ProgressChanged += p => Dispatcher.BeginInvoke((Action)(() => ShowProgress(p)));
            _downloads.Log += SettingsStore.AppendLog;
            _scheduleTimer.Tick += (s, e) => RefreshSchedule();
            _onlineTimer.Tick += async (s, e) => await RefreshOnlineAsync();
            _tray = new TrayIcon(ShowFromOtherInstance, () => Play_Click(null, null), ExitLauncher);
            Loaded += OnLoaded;
        }

        /// <summary>GameDir when set, else the launcher's own folder.</summary>
        private string GameDir
        {
            get { return string.IsNullOrWhiteSpace(_settings.GameDir) ? AppDomain.CurrentDomain.BaseDirectory : _settings.GameDir.Trim(); }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            ShowContent(ContentService.WithDefaults(SettingsStore.LoadContentCache()));
            RefreshBats();
            ShowVersion(null);
            _scheduleTimer.Start();
            LauncherContent fetched = await ContentService.FetchAsync(SettingsStore.AppendLog);
            if (fetched != null) ShowContent(ContentService.WithDefaults(fetched));
            _onlineTimer.Start();
            await RefreshOnlineAsync();
            await CheckUpdatesAsync(false);
        }

        /// <summary>Brings the window back from the tray or from behind other windows.</summary>
        public void ShowFromOtherInstance()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Topmost = true;
            Topmost = false;
            _tray.Visible = false;
        }

        private void HideToTray()
        {
            _tray.Visible = true;
            Hide();
        }

        private void ExitLauncher()
        {
            Application.Current.Shutdown();
        }

        protected override void OnClosed(EventArgs e)
        {
            _tray.Dispose();
            _downloads.Dispose();
            base.OnClosed(e);
        }

        private static void ShowError(string text)
        {
            MessageBox.Show(text, "Evvaren II", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { ShowError("Не вдалося відкрити посилання: " + ex.Message); }
        }

        // ---- News, links, videos, players online ----

        private void ShowContent(LauncherContent c)
        {
            _content = c;
            AnnouncementText.Text = c.Announcement ?? "";
            AnnouncementBox.Visibility = string.IsNullOrWhiteSpace(c.Announcement) ? Visibility.Collapsed : Visibility.Visible;
            AnnouncementBox.Cursor = string.IsNullOrWhiteSpace(c.AnnouncementUrl) ? null : Cursors.Hand;

            var links = new List<KeyValuePair<string, string>>();
            AddLink(links, "Сайт", c.Links.Site);
            AddLink(links, "Кабінет", c.Links.Cabinet);
            AddLink(links, "Форум", c.Links.Forum);
            AddLink(links, "Discord", c.Links.Discord);
            AddLink(links, "Telegram", c.Links.Telegram);
            AddLink(links, "TikTok", c.Links.TikTok);
            AddLink(links, "Instagram", c.Links.Instagram);
            AddLink(links, "YouTube", c.Links.YouTube);
            LinksList.ItemsSource = links;
            AllVideosButton.Visibility = string.IsNullOrWhiteSpace(c.Links.Videos) ? Visibility.Collapsed : Visibility.Visible;

            VideosList.ItemsSource = (c.Videos ?? new List<LauncherVideo>()).Where(v => v != null).Select(MakeVideo).ToList();
            RefreshSchedule();
        }

        private static void AddLink(List<KeyValuePair<string, string>> links, string title, string url)
        {
            if (!string.IsNullOrWhiteSpace(url)) links.Add(new KeyValuePair<string, string>(title, url));
        }

        private VideoVm MakeVideo(LauncherVideo v)
        {
            var vm = new VideoVm
            {
                Title = v.Title,
                Meta = string.Join(" · ", new[] { v.Author, v.Date }.Where(s => !string.IsNullOrWhiteSpace(s))),
                Platform = ContentService.Platform(v.Url),
                Url = v.Url
            };
            string thumb = string.IsNullOrWhiteSpace(v.Thumb) ? ContentService.YouTubeThumb(v.Url) : v.Thumb;
            vm.Thumb = Assets.Remote(thumb, img => Dispatcher.BeginInvoke((Action)(() => vm.Thumb = img)));
            return vm;
        }

        private void Announcement_Click(object sender, MouseButtonEventArgs e) { OpenUrl(_content.AnnouncementUrl); }
        private void Link_Click(object sender, RoutedEventArgs e) { OpenUrl((string)((FrameworkElement)sender).Tag); }
        private void Video_Click(object sender, RoutedEventArgs e) { OpenUrl((string)((FrameworkElement)sender).Tag); }
        private void AllVideos_Click(object sender, RoutedEventArgs e) { OpenUrl(_content.Links.Videos); }

        private async Task RefreshOnlineAsync()
        {
            int? online = await ContentService.FetchOnlineAsync(_content.OnlineUrl);
            OnlineText.Text = online.HasValue ? "Онлайн: " + online.Value : "";
            OnlinePanel.Visibility = online.HasValue ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- Today's schedule and reminders ----

        private void RefreshSchedule()
        {
            DateTime now = DateTime.Now;
            List<TodayEvent> today = ContentService.TodayEvents(_content.Events, now);
            EventsList.ItemsSource = today.Select(t => new EventRowVm
            {
                Time = t.Event.Time,
                Name = t.Event.Name,
                Icon = Assets.Emblem(t.Event.Icon),
                Kind = t.Kind,
                Chip = t.Event.Place,
                IsNext = t.IsNext
            }).ToList();
            NoEventsText.Visibility = today.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (!_settings.Notify) return;
            foreach (TodayEvent t in ContentService.DueReminders(today, now, _settings.LeadMinutes, _settings.MutedEvents, _reminded))
            {
                string key = t.Event.Key;
                int minutes = (int)Math.Ceiling((t.Start - now).TotalMinutes);
                string place = string.IsNullOrWhiteSpace(t.Event.Place) ? "" : " · " + t.Event.Place;
                ToastWindow.ShowToast("Скоро подія", t.Event.Name, "Початок о " + t.Event.Time + place + ", через " + minutes + " хв",
                    _settings.OverGame, () => MuteEvent(key));
                if (_settings.Sound) SystemSounds.Asterisk.Play();
            }
        }

        private void MuteEvent(string key)
        {
            if (!_settings.MutedEvents.Contains(key)) _settings.MutedEvents.Add(key);
            SettingsStore.SaveSettings(_settings);
        }

        // ---- Accounts ----

        private void RefreshBats()
        {
            _bats.Clear();
            foreach (BatInfo b in GameLauncher.ReadBats(GameDir))
            {
                var vm = new BatVm { Path = b.Path, Name = b.Name, Login = b.Login, Password = b.Password, Role = b.Role, Emblem = b.Emblem };
                vm.SetSelectedSilently(_settings.SelectedBats.Contains(b.FileName, StringComparer.OrdinalIgnoreCase));
                vm.SelectionChanged = OnBatSelectionChanged;
                _bats.Add(vm);
            }
            _bats.Add(new BatVm { IsAddCard = true });
        }

        private void OnBatSelectionChanged(BatVm vm)
        {
            _settings.SelectedBats = _bats.Where(b => b.IsSelected && b.Path != null).Select(b => Path.GetFileName(b.Path)).ToList();
            SettingsStore.SaveSettings(_settings);
        }

        private static BatVm CardOf(object sender) { return (BatVm)((FrameworkElement)sender).DataContext; }

        private void BatAdd_Click(object sender, RoutedEventArgs e)
        {
            _bats.Insert(_bats.Count - 1, new BatVm { Name = "Акаунт " + _bats.Count, Emblem = "crown", IsEditing = true });
        }

        private void BatEdit_Click(object sender, RoutedEventArgs e) { CardOf(sender).IsEditing = true; }
        private void BatCancel_Click(object sender, RoutedEventArgs e) { RefreshBats(); }
        private void BatDelete_Click(object sender, RoutedEventArgs e) { CardOf(sender).ConfirmDelete = true; }
        private void BatDeleteNo_Click(object sender, RoutedEventArgs e) { CardOf(sender).ConfirmDelete = false; }

        private void BatSave_Click(object sender, RoutedEventArgs e)
        {
            BatVm vm = CardOf(sender);
            if (string.IsNullOrWhiteSpace(vm.Name)) { ShowError("Вкажіть назву акаунта."); return; }
            string oldFile = vm.Path == null ? null : Path.GetFileName(vm.Path);
            var bat = new BatInfo { Path = vm.Path, Name = vm.Name.Trim(), Login = vm.Login, Password = vm.Password, Role = vm.Role, Emblem = vm.Emblem };
            try { GameLauncher.WriteBat(GameDir, bat, _settings); }
            catch (Exception ex) { ShowError("Не вдалося зберегти акаунт: " + ex.Message); return; }
            // A renamed account stays selected under its new file name.
            if (oldFile != null && _settings.SelectedBats.Remove(oldFile))
            {
                _settings.SelectedBats.Add(bat.FileName);
                SettingsStore.SaveSettings(_settings);
            }
            RefreshBats();
        }

        private void BatDeleteYes_Click(object sender, RoutedEventArgs e)
        {
            BatVm vm = CardOf(sender);
            if (vm.Path != null)
            {
                try { GameLauncher.DeleteBat(vm.Path); }
                catch (Exception ex) { ShowError("Не вдалося видалити акаунт: " + ex.Message); return; }
                _settings.SelectedBats.Remove(Path.GetFileName(vm.Path));
                SettingsStore.SaveSettings(_settings);
            }
            RefreshBats();
        }

        // ---- Play ----

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            if (!PlayButton.IsEnabled) return;
            PlayButton.IsEnabled = false;
            try
            {
                await GameLauncher.PlayAsync(GameDir, _settings);
                if (_settings.AfterLaunch == LauncherSettings.AfterTray) HideToTray();
                else if (_settings.AfterLaunch == LauncherSettings.AfterClose) ExitLauncher();
            }
            catch (InvalidOperationException ex) { ShowError(ex.Message); }
            catch (Exception ex) { ShowError("Не вдалося запустити гру: " + ex.Message); }
            finally { PlayButton.IsEnabled = true; }
        }

        // ---- Updates ----

        private void CheckFiles_Click(object sender, RoutedEventArgs e) { RunUpdate(true); }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            if (_paused) RunUpdate(_lastFileCheck);
            else if (_downloads.IsRunning)
            {
                _paused = true;
                _downloads.Pause();
            }
        }

        private async void RunUpdate(bool fileCheck)
        {
            await CheckUpdatesAsync(fileCheck);
        }

        /// <summary>Self-update, then the game files (on a new version or a file check), then the clan icons.</summary>
        private async Task CheckUpdatesAsync(bool fileCheck)
        {
            if (_updating) return;
            string url = _content.ManifestUrl;
            if (string.IsNullOrWhiteSpace(url)) { StatusText.Text = "Адресу оновлень не вказано"; return; }
            _updating = true;
            _paused = false;
            _lastFileCheck = fileCheck;
            CheckFilesButton.IsEnabled = false;
            PauseText.Text = "Пауза";
            var progress = new Progress<DownloadProgress>(ShowProgress);
            try
            {
                StatusText.Text = "Перевірка оновлень…";
                Manifest manifest = await GameUpdater.FetchManifestAsync(url);
                Dictionary<string, int> revisions = await UpdateNumbers.FetchAsync(url);
                ShowVersion(revisions);

                if (manifest != null && manifest.Launcher != null)
                {
                    SelfUpdateResult r = await LauncherSelfUpdater.CreateDefault(SettingsStore.AppendLog, GameDir)
                        .TryUpdateAsync(manifest.Launcher, progress, CancellationToken.None);
                    if (r.ShouldRestart) { ExitLauncher(); return; }
                    if (r.Error != null) ShowError(r.Error);
                }

                if (!fileCheck && !GameUpdater.NeedsUpdate(manifest, GameDir)) StatusText.Text = "Гра актуальна";
                else if (GameProcessDetector.IsGameRunning()) StatusText.Text = "Закрийте гру, щоб оновити файли";
                else
                {
                    StatusText.Text = fileCheck ? "Перевірка файлів…" : "Оновлення гри до версії " + manifest.Version + "…";
                    PauseButton.Visibility = Visibility.Visible;
                    bool ok = await GameUpdater.RunAsync(manifest, url, GameDir, _downloads, fileCheck);
                    StatusText.Text = ok ? "Гра оновлена" : _paused ? "Оновлення на паузі" : "Оновлення не завершено, подробиці в журналі";
                    ShowVersion(revisions);
                }

                IconPackUpdater.BaseUrl = _content.ClanIconsUrl;
                await IconPackUpdater.UpdateAsync(GameDir, SetStatus, SettingsStore.AppendLog, CancellationToken.None,
                    GameProcessDetector.IsGameRunning, () => SetStatus("Іконки кланів оновляться, коли гру буде закрито"));
            }
            catch (Exception ex)
            {
                SettingsStore.AppendLog("Оновлення: " + ex);
                StatusText.Text = "Не вдалося перевірити оновлення: " + ex.Message;
            }
            finally
            {
                _updating = false;
                CheckFilesButton.IsEnabled = true;
                PauseText.Text = "Продовжити";
                PauseButton.Visibility = _paused ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>Status line from any thread (the icon updater reports from the thread pool).</summary>
        private void SetStatus(string text)
        {
            SettingsStore.AppendLog(text);
            Dispatcher.BeginInvoke((Action)(() => StatusText.Text = text));
        }

        private void ShowProgress(DownloadProgress p)
        {
            UpdateProgress.Value = p.Percent;
            ProgressText.Text = string.Format("{0:0}% · {1:0.0} МБ/с · {2} · файлів {3} з {4}",
                p.Percent, p.SpeedBytesPerSec / (1024 * 1024), p.CurrentFile, p.FilesCompleted, p.TotalFiles);
        }

        /// <summary>The installed game version, with the highest revision of updates.txt when there is one.</summary>
        private void ShowVersion(Dictionary<string, int> revisions)
        {
            string version = InstalledVersionStore.Read(GameDir).Game;
            int revision = revisions != null && revisions.Count > 0 ? revisions.Values.Max() : 0;
            VersionText.Text = "Версія гри: " + (version ?? "—") + (revision > 0 ? " · ревізія " + revision : "");
        }

        // ---- Settings ----

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            _settingsGameDir = GameDir;
            SettingsPanel.DataContext = _settings;
            SettingsPanel.Visibility = Visibility.Visible;
        }

        private void BrowseGameDir_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = GameDir, Description = "Тека гри" })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                _settings.GameDir = dialog.SelectedPath;
                SettingsPanel.DataContext = null;
                SettingsPanel.DataContext = _settings;
            }
        }

        /// <summary>"Зберегти" keeps the panel open with the normalized values; "Готово" also closes it.</summary>
        private void SettingsSave_Click(object sender, RoutedEventArgs e)
        {
            // The focused text box may still hold an edit that its binding has not written.
            var box = Keyboard.FocusedElement as System.Windows.Controls.TextBox;
            if (box != null) box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            _settings.Normalize();
            SettingsStore.SaveSettings(_settings);
            SettingsPanel.DataContext = null;
            SettingsPanel.DataContext = _settings;
            if (sender != SettingsSaveButton) SettingsPanel.Visibility = Visibility.Collapsed;
            RefreshSchedule();
            if (!string.Equals(_settingsGameDir, GameDir, StringComparison.OrdinalIgnoreCase))
            {
                _settingsGameDir = GameDir;
                RefreshBats();
                ShowVersion(null);
                RunUpdate(false);
            }
        }
    }
}
