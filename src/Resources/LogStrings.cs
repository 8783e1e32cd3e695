namespace Perfect_World_Launcher.Resources
{
    /// <summary>User-facing and log messages (Ukrainian). The ...Format ones take string.Format arguments.</summary>
    internal static class LogStrings
    {
        public const string LauncherAlreadyRunning = "Лаунчер уже запущено.";

        public const string LauncherUpdateUrlMissing = "Не вказано адресу оновлення лаунчера.";
        public const string LauncherUpdateSha256Missing = "Не вказано контрольну суму SHA-256 оновлення лаунчера.";
        /// <summary>{0} — expected SHA-256, {1} — actual.</summary>
        public const string LauncherUpdateSha256MismatchFormat = "Контрольна сума оновлення лаунчера не збігається: очікувалася {0}, отримано {1}.";
        public const string LauncherUpdateResolveFailed = "Не вдалося визначити шлях до файлу лаунчера.";
        /// <summary>{0} — the new version.</summary>
        public const string LauncherUpdateAvailableFormat = "Доступна нова версія лаунчера: {0}.";
        public const string LauncherUpdateApplying = "Встановлюю оновлення лаунчера…";
        public const string LauncherUpdatePersistVersionFailedFormat = "Не вдалося записати версію лаунчера: {0}";
        public const string LauncherSelfUpdateFailedFormat = "Помилка оновлення лаунчера: {0}";

        public const string IconsCheckFailedFormat = "Не вдалося перевірити версію іконок кланів: {0}";
        public const string IconsCheckFailed = "Не вдалося перевірити версію іконок кланів.";
        public const string IconsUpToDate = "Іконки кланів актуальні.";
        /// <summary>{0} — the version being installed.</summary>
        public const string IconsVersionFetchingFormat = "Завантажую іконки кланів, версія {0}…";
        public const string IconsDownloadErrorFormat = "Помилка завантаження іконок кланів: {0}";
        public const string PngToDdsErrorFormat = "Помилка перетворення PNG у DDS: {0}";
        /// <summary>{0} — the full path of surfaces.pck.</summary>
        public const string SurfacesPckNotFoundFormat = "Не знайдено архів {0}.";
        public const string IconsUpdateErrorFormat = "Помилка оновлення іконок кланів: {0}";
    }
}
