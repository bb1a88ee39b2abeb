/*
 * Holds the UI strings for the two supported languages and picks one per lookup. Each TextKey maps
 * to an English and a Russian text. Get normalizes the requested code first, so a code that does
 * not match a supported one in any letter case yields English. Get tests only for ru, so a
 * language added to SupportedLanguages alone would still get English texts until Texts and Get
 * learn it too.
 */
namespace JalnoRia.Windows.Services;

/// <summary>
/// The language selector shows Name.
/// </summary>
public sealed record LanguageOption(string Code, string Name)
{
    public override string ToString() => Name;
}

public static class Localization
{
    /// <summary>
    /// This order is the order shown in the selector. The fallback language does not come from the
    /// first entry; NormalizeLanguage falls back to the literal en.
    /// </summary>
    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } =
    [
        new("en", "English"),
        new("ru", "Русский")
    ];

    /// <summary>
    /// Every TextKey passed to Get needs an entry here. A missing key throws KeyNotFoundException
    /// from the indexer; there is no fallback text.
    /// </summary>
    private static readonly Dictionary<TextKey, (string En, string Ru)> Texts = new()
    {
        [TextKey.Connect] = ("Connect", "Подключить"),
        [TextKey.Disconnect] = ("Disconnect", "Отключить"),
        [TextKey.Update] = ("Update", "Обновить"),
        [TextKey.Updating] = ("Updating…", "Обновление…"),
        [TextKey.Connection] = ("Connection", "Подключение"),
        [TextKey.Disconnected] = ("Disconnected", "Отключено"),
        [TextKey.Connected] = ("Connected", "Подключено"),
        [TextKey.Duration] = ("Duration", "Длительность"),
        [TextKey.Memory] = ("Memory", "Память"),
        [TextKey.Logs] = ("Logs", "Журнал"),
        [TextKey.Activity] = ("Activity", "Активность"),
        [TextKey.Minute] = ("min", "мин"),
        [TextKey.WaitingForNetworkActivity] = ("Waiting for network activity", "Ожидание сетевой активности"),
        [TextKey.Profiles] = ("Profiles", "Профили"),
        [TextKey.NoProfileSelected] = ("No profile selected", "Профиль не выбран"),
        [TextKey.ValidateProfile] = ("Validate profile", "Проверить профиль"),
        [TextKey.AddProfile] = ("Add profile", "Добавить профиль"),
        [TextKey.EditProfile] = ("Edit profile", "Изменить профиль"),
        [TextKey.DeleteProfile] = ("Delete profile", "Удалить профиль"),
        [TextKey.InstallService] = ("Install service", "Установить службу"),
        [TextKey.UpdateService] = ("Update service", "Обновить службу"),
        [TextKey.Installing] = ("Installing…", "Установка…"),
        [TextKey.ServiceUpdateInProgress] = ("Service update in progress", "Идёт обновление службы"),
        [TextKey.ServiceStarting] = ("Service starting…", "Служба запускается…"),
        [TextKey.ServiceUnavailable] = ("Service unavailable", "Служба недоступна"),
        [TextKey.ServiceUpdateRequired] = ("Service update required", "Требуется обновление службы"),
        [TextKey.ProfileInUse] = ("Profile in use", "Профиль используется"),
        [TextKey.ProfileInUseMessage] = ("Disconnect before deleting the active profile.", "Отключитесь перед удалением активного профиля."),
        [TextKey.AreYouSure] = ("Are you sure?", "Вы уверены?"),
        [TextKey.Yes] = ("Yes", "Да"),
        [TextKey.No] = ("No", "Нет"),
        [TextKey.AddVpnProfile] = ("Add VPN profile", "Добавить VPN-профиль"),
        [TextKey.EditVpnProfile] = ("Edit VPN profile", "Изменить VPN-профиль"),
        [TextKey.Save] = ("Save", "Сохранить"),
        [TextKey.ProfileName] = ("Profile name", "Имя профиля"),
        [TextKey.RemoteConfigUrl] = ("Remote config URL", "URL удалённой конфигурации"),
        [TextKey.Cancel] = ("Cancel", "Отмена"),
        [TextKey.InvalidHttpsProfileUrl] = ("Enter a valid HTTPS URL.", "Введите корректный HTTPS URL."),
        [TextKey.UpdateInstalled] = ("JalnoRia corp was updated.", "JalnoRia corp обновлён."),
        [TextKey.Ok] = ("OK", "ОК"),
        [TextKey.Language] = ("Language", "Язык"),
        [TextKey.RequestProfiles] = ("Request profiles", "Запросить профили"),
        [TextKey.GetVpnProfiles] = ("Get corporate VPN profiles", "Получение корпоративных VPN-профилей"),
        [TextKey.EnrollmentToken] = ("Enter the enrollment token", "Введите токен регистрации"),
        [TextKey.WaitingForApproval] = ("Device is waiting for approval", "Устройство ожидает одобрения"),
        [TextKey.GettingConfig] = ("Getting configuration…", "Получение конфигурации…"),
        [TextKey.HeaderUpdateClient] = ("Update client", "Обновить клиент"),
        [TextKey.UpdateClientChecking] = ("Checking…", "Проверка…"),
        [TextKey.Edit] = ("Edit", "Изменить"),
        [TextKey.Name] = ("Name", "Имя"),
        [TextKey.ProfileDialogValidationError] = ("Enter a name and a valid HTTPS URL.", "Введите имя и корректный HTTPS URL.")
    };

    /// <summary>
    /// A code that is not supported, in any case, becomes "en".
    /// </summary>
    public static string NormalizeLanguage(string? language)
        => SupportedLanguages.FirstOrDefault(option => string.Equals(option.Code, language, StringComparison.OrdinalIgnoreCase))?.Code ?? "en";

    /// <summary>
    /// For example, Get(TextKey.Save, "RU") normalizes to ru and returns the Russian entry, while
    /// "de" or a null language returns Save.
    /// </summary>
    public static string Get(TextKey key, string language)
    {
        var text = Texts[key];
        // Normalization runs on every call and scans the two supported options.
        return NormalizeLanguage(language) == "ru" ? text.Ru : text.En;
    }
}
