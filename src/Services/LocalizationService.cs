/*
 * Holds every launcher UI string in a nested table keyed first by language code and then by text
 * key, plus a code and display-name list and the mapping to client locale codes. SetLanguage picks
 * the active code, falling back to English for unknown codes, and Get resolves a key against that
 * language, then English, then the key itself. The active language is one static property, so it
 * applies process-wide and each Get reflects the latest SetLanguage. The six codes in
 * AvailableLanguages, WowLocaleCodes and the table's top-level keys are the same, and each
 * language table defines the same twenty keys.
 */
namespace RalroLio.Services;

/// <summary>
/// Launcher UI localization (EN/FR/ES/PT/DE/RU).
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Each Code also appears as a key of Translations and of WowLocaleCodes; a code added here
    /// without its own Translations table would never become active, since SetLanguage would turn
    /// it into en.
    /// </summary>
    public static readonly (string Code, string DisplayName)[] AvailableLanguages =
    [
        ("en", "English"),
        ("fr", "Français"),
        ("es", "Español"),
        ("pt", "Português"),
        ("de", "Deutsch"),
        ("ru", "Русский"),
    ];

    /// <summary>
    /// WoW client locale codes for the Config.wtf SET locale line.
    /// </summary>
    public static readonly Dictionary<string, string> WowLocaleCodes = new()
    {
        ["en"] = "enUS",
        ["fr"] = "frFR",
        ["es"] = "esES",
        ["pt"] = "ptBR",
        ["de"] = "deDE",
        ["ru"] = "ruRU",
    };

    /// <summary>
    /// Starts as en and changes only through SetLanguage, which only stores a key of Translations,
    /// so Get's first lookup can miss only on the inner text key.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "en";

    public static void SetLanguage(string code)
    {
        // Lookup uses the default case-sensitive comparer: 'fr' selects French, while 'FR' or 'it'
        // becomes en. A null code makes ContainsKey throw ArgumentNullException.
        CurrentLanguage = Translations.ContainsKey(code) ? code : "en";
    }

    /// <summary>
    /// Never returns null for a non-null key, since the last resort is the key string itself; a
    /// null key throws ArgumentNullException from the inner TryGetValue.
    /// </summary>
    public static string Get(string key)
    {
        // Example: with CurrentLanguage de, Get('Play') finds 'Spielen' here; a key absent from de
        // would go on to the English table.
        if (Translations.TryGetValue(CurrentLanguage, out var dict) && dict.TryGetValue(key, out var translated))
        {
            return translated;
        }

        // Fall back to English, then to the raw key so a missing entry is visible.
        return Translations["en"].TryGetValue(key, out var english) ? english : key;
    }

    /// <summary>
    /// Outer keys are language codes and inner keys are the text keys shared by all six tables. A
    /// new key needs only an en entry to show something in every language, because Get falls back
    /// to English; a key missing from en as well is displayed as the raw key. The table is built
    /// once when the class is first used, and no code here modifies it afterward.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Translations = new()
    {
        ["en"] = new()
        {
            ["Ready"] = "Ready.",
            ["ChangeFolder"] = "Installation folder",
            ["Play"] = "Play",
            ["NoFolderSelected"] = "No folder selected",
            ["ChooseFolderDescription"] = "Choose the game installation folder",
            ["Discord"] = "Discord",
            ["Website"] = "Website",
            ["Minimize"] = "Minimize",
            ["Close"] = "Close",
            ["Language"] = "Language",
            ["CheckingUpdates"] = "Checking for updates...",
            ["DownloadingClient"] = "Downloading client...",
            ["ExtractingFiles"] = "Extracting files...",
            ["Checking"] = "Checking",
            ["Updating"] = "Updating",
            ["UpToDateLaunching"] = "Up to date. Launching game...",
            ["ErrorOccurred"] = "An error occurred:",
            ["ErrorRetry"] = "Error. Please try again.",
            ["WowExeNotFound"] = "Galvator.exe was not found in the installation folder.",
            ["MegabytesUnit"] = "MB",
        },
        ["fr"] = new()
        {
            ["Ready"] = "Pret.",
            ["ChangeFolder"] = "Dossier d'installation",
            ["Play"] = "Jouer",
            ["NoFolderSelected"] = "Aucun dossier selectionne",
            ["ChooseFolderDescription"] = "Choisissez le dossier d'installation du jeu",
            ["Discord"] = "Discord",
            ["Website"] = "Site web",
            ["Minimize"] = "Reduire",
            ["Close"] = "Fermer",
            ["Language"] = "Langue",
            ["CheckingUpdates"] = "Verification des mises a jour...",
            ["DownloadingClient"] = "Telechargement du client...",
            ["ExtractingFiles"] = "Extraction des fichiers...",
            ["Checking"] = "Verification",
            ["Updating"] = "Mise a jour",
            ["UpToDateLaunching"] = "A jour. Lancement du jeu...",
            ["ErrorOccurred"] = "Une erreur est survenue :",
            ["ErrorRetry"] = "Erreur. Reessayez.",
            ["WowExeNotFound"] = "Galvator.exe est introuvable dans le dossier d'installation.",
            ["MegabytesUnit"] = "Mo",
        },
        ["es"] = new()
        {
            ["Ready"] = "Listo.",
            ["ChangeFolder"] = "Carpeta de instalacion",
            ["Play"] = "Jugar",
            ["NoFolderSelected"] = "Ninguna carpeta seleccionada",
            ["ChooseFolderDescription"] = "Elige la carpeta de instalacion del juego",
            ["Discord"] = "Discord",
            ["Website"] = "Sitio web",
            ["Minimize"] = "Minimizar",
            ["Close"] = "Cerrar",
            ["Language"] = "Idioma",
            ["CheckingUpdates"] = "Buscando actualizaciones...",
            ["DownloadingClient"] = "Descargando cliente...",
            ["ExtractingFiles"] = "Extrayendo archivos...",
            ["Checking"] = "Verificando",
            ["Updating"] = "Actualizando",
            ["UpToDateLaunching"] = "Actualizado. Iniciando el juego...",
            ["ErrorOccurred"] = "Ocurrio un error:",
            ["ErrorRetry"] = "Error. Intentalo de nuevo.",
            ["WowExeNotFound"] = "No se encontro Galvator.exe en la carpeta de instalacion.",
            ["MegabytesUnit"] = "MB",
        },
        ["pt"] = new()
        {
            ["Ready"] = "Pronto.",
            ["ChangeFolder"] = "Pasta de instalacao",
            ["Play"] = "Jogar",
            ["NoFolderSelected"] = "Nenhuma pasta selecionada",
            ["ChooseFolderDescription"] = "Escolha a pasta de instalacao do jogo",
            ["Discord"] = "Discord",
            ["Website"] = "Site",
            ["Minimize"] = "Minimizar",
            ["Close"] = "Fechar",
            ["Language"] = "Idioma",
            ["CheckingUpdates"] = "Verificando atualizacoes...",
            ["DownloadingClient"] = "Baixando cliente...",
            ["ExtractingFiles"] = "Extraindo arquivos...",
            ["Checking"] = "Verificando",
            ["Updating"] = "Atualizando",
            ["UpToDateLaunching"] = "Atualizado. Iniciando o jogo...",
            ["ErrorOccurred"] = "Ocorreu um erro:",
            ["ErrorRetry"] = "Erro. Tente novamente.",
            ["WowExeNotFound"] = "Galvator.exe nao foi encontrado na pasta de instalacao.",
            ["MegabytesUnit"] = "MB",
        },
        ["de"] = new()
        {
            ["Ready"] = "Bereit.",
            ["ChangeFolder"] = "Installationsordner",
            ["Play"] = "Spielen",
            ["NoFolderSelected"] = "Kein Ordner ausgewahlt",
            ["ChooseFolderDescription"] = "Wahle den Installationsordner des Spiels",
            ["Discord"] = "Discord",
            ["Website"] = "Webseite",
            ["Minimize"] = "Minimieren",
            ["Close"] = "Schliessen",
            ["Language"] = "Sprache",
            ["CheckingUpdates"] = "Suche nach Updates...",
            ["DownloadingClient"] = "Client wird heruntergeladen...",
            ["ExtractingFiles"] = "Dateien werden entpackt...",
            ["Checking"] = "Prufung",
            ["Updating"] = "Aktualisierung",
            ["UpToDateLaunching"] = "Aktuell. Spiel wird gestartet...",
            ["ErrorOccurred"] = "Ein Fehler ist aufgetreten:",
            ["ErrorRetry"] = "Fehler. Bitte erneut versuchen.",
            ["WowExeNotFound"] = "Galvator.exe wurde im Installationsordner nicht gefunden.",
            ["MegabytesUnit"] = "MB",
        },
        ["ru"] = new()
        {
            ["Ready"] = "Готово.",
            ["ChangeFolder"] = "Папка установки",
            ["Play"] = "Играть",
            ["NoFolderSelected"] = "Папка не выбрана",
            ["ChooseFolderDescription"] = "Выберите папку установки игры",
            ["Discord"] = "Discord",
            ["Website"] = "Сайт",
            ["Minimize"] = "Свернуть",
            ["Close"] = "Закрыть",
            ["Language"] = "Язык",
            ["CheckingUpdates"] = "Проверка обновлений...",
            ["DownloadingClient"] = "Загрузка клиента...",
            ["ExtractingFiles"] = "Распаковка файлов...",
            ["Checking"] = "Проверка",
            ["Updating"] = "Обновление",
            ["UpToDateLaunching"] = "Обновлено. Запуск игры...",
            ["ErrorOccurred"] = "Произошла ошибка:",
            ["ErrorRetry"] = "Ошибка. Попробуйте снова.",
            ["WowExeNotFound"] = "Galvator.exe не найден в папке установки.",
            ["MegabytesUnit"] = "МБ",
        },
    };
}
