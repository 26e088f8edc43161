/*
 * Supplies every text the setup window and the install engine show, in English and Russian. Each
 * property passes both versions to T, which picks one by the Lang fixed in the constructor.
 * Nothing is cached, so each read rebuilds its text. ConfirmMissingGameText is the one method, and
 * it builds its sentence around the folder path it is given. The members are grouped by page: mode
 * choice, configuration, footer buttons, pre-install checks, progress and engine log, done page
 * and uninstall page.
 */
namespace AzForgeSetup
{
    /// <summary>
    /// Two languages only; T treats every value other than Ru as English, so En is also the
    /// fallback.
    /// </summary>
    internal enum UiLang
    {
        En,
        Ru
    }

    /// <summary>
    /// Every text the window and the engine show, in the language chosen at construction; a
    /// language switch builds a new instance.
    /// </summary>
    internal sealed class Strings
    {
        /// <summary>
        /// Any UiLang is accepted; a value cast from outside the enum reads as English through T.
        /// </summary>
        public Strings(UiLang lang)
        {
            Lang = lang;
        }

        /// <summary>
        /// Get-only, so an instance never changes language after construction.
        /// </summary>
        public UiLang Lang { get; }

        /// <summary>
        /// Returns ru only when Lang is Ru, otherwise en; with Lang = En, Step1 yields "Mode". Both
        /// arguments are evaluated before the choice. A new string property must have a non-blank
        /// English text and a different Russian text, because StringsTests reflects over every
        /// public string property and checks both.
        /// </summary>
        private string T(string en, string ru) => Lang == UiLang.Ru ? ru : en;

        // Window and stepper
        public string WindowTitle => T("AzForge Setup", "Установка AzForge");
        /// <summary>
        /// Step1 to Step4 label the four stepper stages in order: mode, settings, install, done.
        /// </summary>
        public string Step1 => T("Mode", "Режим");
        public string Step2 => T("Settings", "Настройка");
        public string Step3 => T("Install", "Установка");
        public string Step4 => T("Done", "Готово");

        // Mode page
        public string ModeKicker => T("WELCOME", "ДОБРО ПОЖАЛОВАТЬ");
        /// <summary>
        /// Heading of the first page; the two cards below it offer the Player and Developer modes.
        /// </summary>
        public string ModeTitle => T("How will you use AzForge?", "Как вы будете использовать AzForge?");
        public string ModeSubtitle => T(
            "Choose a mode. Players get the mod framework; developers also get the SDK, its tools and the editor extensions.",
            "Выберите режим. Игрок получает платформу для модов, разработчик — ещё и SDK с инструментами и расширениями для редакторов.");
        /// <summary>
        /// Each card has a title, a short badge and a description; the Player and Dev prefixes pair
        /// them with the two modes.
        /// </summary>
        public string CardPlayerTitle => T("Player", "Игрок");
        public string CardPlayerBadge => T("Play mods", "Играть в моды");
        public string CardPlayerDesc => T(
            "Installs the mod framework into the game folder, so the game loads the mods you put into its mods folder.",
            "Устанавливает платформу в папку игры, и игра загружает моды из папки mods.");
        public string CardDevTitle => T("Developer", "Разработчик");
        public string CardDevBadge => T("Make mods", "Создавать моды");
        public string CardDevDesc => T(
            "Everything a player gets, plus the SDK, the packing tools and the Visual Studio and VS Code extensions.",
            "Всё, что получает игрок, а также SDK, инструменты упаковки и расширения для Visual Studio и VS Code.");
        /// <summary>
        /// Shown beside the mode cards; BtnUninstallLink below gives the way into the uninstall
        /// page.
        /// </summary>
        public string FooterNote => T(
            "Everything setup installs can be removed later with its uninstaller.",
            "Всё установленное можно позже удалить через деинсталлятор.");
        public string BtnUninstallLink => T("Uninstall AzForge", "Удалить AzForge");

        // Config page
        public string ConfigTitlePlayer => T("Game folder", "Папка игры");
        public string ConfigTitleDev => T("Folders and options", "Папки и параметры");
        public string ConfigSubPlayer => T(
            "Point setup at the folder that holds game.exe.",
            "Укажите папку, в которой лежит game.exe.");
        public string ConfigSubDev => T(
            "Choose the game folder, the folder for the SDK and the tools to set up.",
            "Выберите папку игры, папку для SDK и нужные инструменты.");
        /// <summary>
        /// Field labels on the config page; LabelSdkDir only matters in Developer mode, where an
        /// SDK folder is asked for.
        /// </summary>
        public string LabelGameDir => T("Game folder", "Папка игры");
        public string LabelSdkDir => T("SDK folder", "Папка SDK");
        public string BtnBrowse => T("Browse…", "Обзор…");
        /// <summary>
        /// Status pair shown under the game folder field after checking for game.exe; exactly one
        /// of the two applies at a time.
        /// </summary>
        public string GameFound => T("game.exe found", "game.exe найден");
        public string GameMissing => T("game.exe not found", "game.exe не найден");
        public string PlayerInfoTitle => T("What will be installed", "Что будет установлено");
        public string PlayerInfoBody => T(
            "The core files d3d8.dll and AzForge.dll go into the game folder, with a mods folder beside them.",
            "Основные файлы d3d8.dll и AzForge.dll копируются в папку игры, рядом создаётся папка mods.");
        /// <summary>
        /// Each option checkbox has a label and a hint shown under it.
        /// </summary>
        public string OptSampleMod => T("Install the sample mod", "Установить пример мода");
        public string OptSampleModHint => T(
            "Puts SampleMod.amod into the mods folder.",
            "Копирует SampleMod.amod в папку mods.");
        public string OptAddPath => T("Add the SDK tools to PATH", "Добавить инструменты SDK в PATH");
        public string OptAddPathHint => T(
            "Adds the SDK's Release folder to your user PATH, so AmodPack and AzmPack run from any console.",
            "Добавляет папку Release из SDK в PATH пользователя, чтобы AmodPack и AzmPack запускались из любой консоли.");
        public string OptVsCode => T("Install the VS Code extension", "Установить расширение VS Code");
        /// <summary>
        /// Two hints for the same VS Code option; the caller chooses by whether VS Code was
        /// detected, and in the missing case the .vsix is still copied.
        /// </summary>
        public string OptVsCodeHintFound => T(
            "VS Code was found; the extension is installed through its command line.",
            "VS Code найден; расширение будет установлено через его командную строку.");
        public string OptVsCodeHintMissing => T(
            "VS Code was not found; the extension's .vsix is still copied into the SDK folder.",
            "VS Code не найден; файл .vsix расширения всё равно будет скопирован в папку SDK.");
        public string OptVs => T("Include the Visual Studio templates", "Добавить шаблоны Visual Studio");
        public string OptVsHint => T(
            "Copies the project templates extension (.vsix) into the SDK folder; the last page can open it.",
            "Копирует расширение с шаблонами проектов (.vsix) в папку SDK; открыть его можно на последней странице.");
        /// <summary>
        /// Titles passed to the folder dialog, one for each Browse button.
        /// </summary>
        public string PickerGameTitle => T("Select the game folder (the one with game.exe)", "Выберите папку игры (в ней лежит game.exe)");
        public string PickerSdkTitle => T("Select the folder for the AzForge SDK", "Выберите папку для AzForge SDK");

        // Footer buttons
        public string BtnBack => T("Back", "Назад");
        /// <summary>
        /// BtnInstallAdmin is an alternative caption for the install button, paired with the
        /// AdminNeeded prompt below.
        /// </summary>
        public string BtnContinue => T("Continue", "Далее");
        public string BtnInstall => T("Install", "Установить");
        public string BtnInstallAdmin => T("Install as administrator", "Установить от имени администратора");
        public string BtnClose => T("Close", "Закрыть");

        // Checks before install or uninstall
        public string ErrEmptyPath => T(
            "Enter the game folder, and in Developer mode the SDK folder too.",
            "Укажите папку игры, а в режиме разработчика — и папку SDK.");
        /// <summary>
        /// Shown when the typed path cannot be used as a folder path, for example when it contains
        /// * or ?.
        /// </summary>
        public string ErrInvalidPath => T(
            "This is not a valid folder path. Check it for typos and for characters such as * or ?.",
            "Это недопустимый путь к папке. Проверьте, нет ли в нём опечаток или символов вроде * и ?.");
        /// <summary>
        /// Title for the yes/no confirmation whose text comes from ConfirmMissingGameText.
        /// </summary>
        public string ConfirmMissingGameTitle => T("game.exe not found", "game.exe не найден");
        /// <summary>
        /// Inserts gameDir as given: English wraps it in straight double quotes, Russian in
        /// guillemets. For example, @"C:\My Game" gives: There is no game.exe in "C:\My Game".
        /// Install into this folder anyway? A null gameDir concatenates as empty. Because this is a
        /// method and not a property, the reflection loop in StringsTests skips it; that test
        /// checks it separately.
        /// </summary>
        public string ConfirmMissingGameText(string gameDir) => T(
            "There is no game.exe in \"" + gameDir + "\". Install into this folder anyway?",
            "В папке «" + gameDir + "» нет game.exe. Всё равно установить в эту папку?");
        /// <summary>
        /// Title and text pair for stopping the install while the game holds its files open.
        /// </summary>
        public string ErrGameRunningTitle => T("The game is running", "Игра запущена");
        public string ErrGameRunningText => T(
            "Close the game, then try again.",
            "Закройте игру и попробуйте снова.");
        /// <summary>
        /// Question asked when the target folder is not writable; answering yes means restarting
        /// elevated with the same choices.
        /// </summary>
        public string AdminNeededTitle => T("Administrator rights needed", "Нужны права администратора");
        public string AdminNeededText => T(
            "Setup cannot write to this folder. Restart it as administrator and carry on with the same choices?",
            "Нет доступа на запись в эту папку. Перезапустить установщик от имени администратора с теми же параметрами?");

        // Progress page and engine log
        public string ProgressTitleInstall => T("Installing AzForge", "Установка AzForge");
        /// <summary>
        /// Progress page headings: one for install, one for uninstall, then the preparing, done and
        /// failed states.
        /// </summary>
        public string ProgressTitleUninstall => T("Removing AzForge", "Удаление AzForge");
        public string ProgressPreparing => T("Preparing…", "Подготовка…");
        public string ProgressDone => T("Done", "Готово");
        public string ProgressFailed => T("Something went wrong", "Что-то пошло не так");
        /// <summary>
        /// Log lines, one for each install step the engine reports, with LogComplete for the end;
        /// each ends in an ellipsis except the final one.
        /// </summary>
        public string LogExtractCore => T("Copying the core files…", "Копирование основных файлов…");
        public string LogCreateMods => T("Creating the mods folder…", "Создание папки mods…");
        public string LogSampleMod => T("Installing the sample mod…", "Установка примера мода…");
        public string LogExtractSdk => T("Copying the SDK and its tools…", "Копирование SDK и инструментов…");
        public string LogExtractVs => T("Copying the Visual Studio templates…", "Копирование шаблонов Visual Studio…");
        public string LogExtractVsCode => T("Copying the VS Code extension…", "Копирование расширения VS Code…");
        public string LogRegistry => T("Saving the folders in the registry…", "Запись папок в реестр…");
        public string LogPath => T("Adding the SDK tools to PATH…", "Добавление инструментов SDK в PATH…");
        public string LogInstallVsCode => T("Installing the VS Code extension…", "Установка расширения VS Code…");
        public string LogUninstaller => T("Registering the uninstaller…", "Регистрация деинсталлятора…");
        public string LogComplete => T("Installation complete.", "Установка завершена.");

        // Done page
        public string DoneTitle => T("AzForge is installed", "AzForge установлен");
        /// <summary>
        /// Install and uninstall each have their own done title and subtitle.
        /// </summary>
        public string DoneSubtitle => T(
            "Put mods into the game's mods folder and start the game.",
            "Положите моды в папку mods игры и запускайте игру.");
        public string UninstallDoneTitle => T("AzForge is removed", "AzForge удалён");
        public string UninstallDoneSubtitle => T(
            "The installed files, the PATH entry and the registry entries are gone; files you added yourself were kept.",
            "Установленные файлы, запись в PATH и записи реестра удалены; ваши собственные файлы сохранены.");
        /// <summary>
        /// Labels and button captions on the done page; DoneOpenHint is the action text beside each
        /// listed folder.
        /// </summary>
        public string DoneGameLabel => T("Game folder", "Папка игры");
        public string DoneSdkLabel => T("SDK folder", "Папка SDK");
        public string DoneOpenHint => T("Open", "Открыть");
        public string BtnLaunchGame => T("Launch the game", "Запустить игру");
        public string BtnInstallVsix => T("Install VS templates", "Установить шаблоны VS");
        public string BtnOpenDocs => T("Documentation", "Документация");

        // Uninstall page
        public string UninstallTitle => T("Uninstall AzForge", "Удаление AzForge");
        /// <summary>
        /// Subtitle, list heading and notice for the uninstall page; UninstallNothingFound replaces
        /// them when no install is detected.
        /// </summary>
        public string UninstallSubtitle => T(
            "This removes what setup installed on this computer.",
            "Будет удалено всё, что установщик установил на этот компьютер.");
        public string UninstallWillRemove => T("Will be removed:", "Будет удалено:");
        public string UninstallNotice => T(
            "Files you created in the SDK folder stay; only folders left empty are removed.",
            "Файлы, созданные вами в папке SDK, останутся; удаляются только опустевшие папки.");
        public string UninstallNothingFound => T(
            "No AzForge installation was found on this computer.",
            "Установка AzForge на этом компьютере не найдена.");
        /// <summary>
        /// Caption of the button that starts the removal.
        /// </summary>
        public string BtnUninstallNow => T("Uninstall", "Удалить");
    }
}
