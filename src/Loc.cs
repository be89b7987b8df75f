/*
 * Translation is worked out at the moment a string is asked for, not stored: nothing is cached, so
 * every call reflects the language AppLanguage holds right then. Text already placed on screen
 * keeps the language it was read in until it is read again. The Usage_ properties give the
 * bandwidth window static members to bind to. Some of them forward UsageUi's texts, and the
 * tooltips translate their own through T.
 */
using System.Collections.Generic;

namespace PhantomTunnel;

/// <summary>Every interface string carries its English text in code, which is also the dictionary key.
/// Russian comes from the table below; a key with no entry shows in English. Fixed text goes through
/// T(); text with placeholders goes through F().</summary>
internal static class Loc
{
    /// <summary>
    /// Lookup is an exact, case-sensitive match on the whole English string, because the dictionary
    /// uses the default string comparer. "Language" and "LANGUAGE" are separate entries, and a key
    /// that differs by one space, or by "..." against "…", falls back to English. IsRu is read on
    /// every call: with Stored "system" on a Russian OS, T("Connect") gives "Подключить", and after
    /// Set("en") the same call gives "Connect".
    /// </summary>
    public static string T(string en) => AppLanguage.IsRu && Ru.TryGetValue(en, out var ru) ? ru : en;
    /// <summary>
    /// Translation happens before formatting, so the key is the template with its placeholders, not
    /// the finished text. F("{0}h {1}m", 2, 5) looks up "{0}h {1}m" and gives "2 ч 5 мин" in
    /// Russian or "2h 5m" in English. The Russian template may move placeholders but must use only
    /// indexes the caller supplies, since string.Format throws FormatException for an index beyond
    /// the arguments, as with F("{0}h {1}m", 2).
    /// </summary>
    public static string F(string en, params object[] args) => string.Format(T(en), args);

    // The bandwidth window's XAML binds these with x:Static; the texts are UsageUi's.
    public static string Usage_WindowTitle => UsageUi.WindowTitle;
    /// <summary>
    /// Returns whatever UsageUi.Session holds when read and adds no lookup of its own. An x:Static
    /// binding reads the value once, when the XAML loads, so a window keeps the language in force
    /// when it was built.
    /// </summary>
    public static string Usage_Session => UsageUi.Session;
    /// <summary>
    /// Forwards UsageUi.History unchanged, like the session label above.
    /// </summary>
    public static string Usage_History => UsageUi.History;
    /// <summary>
    /// Forwards UsageUi.Copy, while the tooltip below it is translated here through T.
    /// </summary>
    public static string Usage_Copy => UsageUi.Copy;
    /// <summary>
    /// The English text is also a key in the table, so in Russian the tip shows the table's entry.
    /// Editing the English here without editing that key leaves the tooltip in English.
    /// </summary>
    public static string Usage_Copy_Tip => T("Copy the list, one site and its bytes a line");
    /// <summary>
    /// Forwards UsageUi.Clear unchanged.
    /// </summary>
    public static string Usage_Clear => UsageUi.Clear;
    /// <summary>
    /// One tooltip covers both tabs, and its text names what Clear does on each. Like the Copy tip,
    /// it needs the key to match the table entry character for character.
    /// </summary>
    public static string Usage_Clear_Tip => T("Session: start this session's list from zero. History: delete the kept sessions.");

    /// <summary>
    /// Built once, when the class is first used, and only read afterwards. Entries use the indexer
    /// form, so a repeated key does not throw: the later value silently replaces the earlier one.
    /// Keys hold placeholders exactly as F passes them, such as "Up {0}", and the Russian side may
    /// move them, as "{0} reconnects" puts {0} at the end. Casing is part of the key, so "ROUTING"
    /// and "Routing" would be different entries.
    /// </summary>
    static readonly Dictionary<string, string> Ru = new()
    {
        // Tray
        ["Connect"] = "Подключить",
        ["Disconnect"] = "Отключить",
        ["Connecting…"] = "Подключение…",
        ["Reconnecting — traffic NOT protected"] = "Переподключение — трафик НЕ защищён",
        ["The server is full right now — retrying"] = "Сервер сейчас заполнен — пробуем снова",
        ["Up {0}"] = "На связи {0}",
        ["Ping {0}"] = "Отклик {0}",
        ["{0} reconnects"] = "переподключений: {0}",
        ["{0}s"] = "{0} с",
        ["{0}m"] = "{0} мин",
        ["{0}h {1}m"] = "{0} ч {1} мин",
        ["Connected"] = "Подключено",
        ["Disconnected"] = "Отключено",
        ["Show Bandwidth…"] = "Показать скорость…",
        ["Show Logs…"] = "Показать логи…",
        ["Settings…"] = "Настройки…",
        ["Sign In…"] = "Войти…",
        ["Sign Out"] = "Выйти",
        ["Create Account…"] = "Создать аккаунт…",
        ["Join New Network…"] = "Подключить сеть…",
        ["Leave Network…"] = "Покинуть сеть…",
        ["Share Access…"] = "Поделиться доступом…",
        ["Manage Access…"] = "Управление доступом…",
        ["Support Chat…"] = "Чат поддержки…",
        ["Pay…"] = "Оплатить…",
        ["Payments are not enabled on this server yet."] = "Оплата на этом сервере пока не подключена.",
        ["Payment is still processing — reopen Pay in a minute to check."]
            = "Платёж ещё обрабатывается — откройте Pay через минуту, чтобы проверить.",
        ["Your paid period has ended"] = "Оплаченный срок истёк",
        ["Fleet Console…"] = "Fleet-консоль…",
        ["Start at Login"] = "Запускать при входе",
        ["Quit"] = "Выход",
        ["Disconnect and Quit"] = "Отключить и выйти",
        ["Version {0} available — download…"] = "Доступна версия {0} — скачать…",
        ["Time to update to {0} — download…"] = "Пора обновиться до {0} — скачать…",
        ["This version is no longer supported — download {0}…"] = "Эта версия больше не поддерживается — скачать {0}…",
        ["Phantom Tunnel must be updated"] = "Phantom Tunnel нужно обновить",
        ["This version is no longer supported. Download {0} from the tray menu."]
            = "Эта версия больше не поддерживается. Скачайте {0} из меню в трее.",
        ["Networks"] = "Сети",
        ["internet and your devices"] = "интернет и свои устройства",
        ["your devices only"] = "только свои устройства",
        ["one network segment"] = "один сетевой сегмент",
        ["No network (default)"] = "Без сети (по умолчанию)",
        ["plain VPN"] = "обычный VPN",
        ["internet"] = "интернет",
        ["My address: {0}"] = "Мой адрес: {0}",
        ["Internet via this network"] = "Интернет через эту сеть",
        ["Network connected"] = "Подключена",
        ["Networks: {0}"] = "Сети: {0}",
        ["Networks ({0})"] = "Сети ({0})",

        // Settings
        ["Account"] = "Аккаунт",
        ["App"] = "Приложение",
        ["Signed in"] = "Вы вошли",
        ["Signed in as {0}"] = "Вход выполнен как {0}",
        ["Joined with invite"] = "Вход по приглашению",
        ["Language"] = "Язык",
        ["System"] = "Как в системе",
        ["LANGUAGE"] = "ЯЗЫК",
        ["CONNECTION"] = "ПОДКЛЮЧЕНИЕ",
        ["Server"] = "Сервер",
        ["SOCKS listen"] = "SOCKS",
        ["Network"] = "Сеть",
        ["Fleet Console"] = "Fleet-консоль",
        ["Advanced (auto-configured)"] = "Дополнительно (настроено автоматически)",
        ["Set automatically by the server after Sign In. Only edit these by hand for a manual/no-login setup (e.g. a static key with no auth-service)."]
            = "Сервер выставляет это после входа. Можно править вручную без логина или чтобы переопределить сервер.",
        ["Encryption key"] = "Ключ шифрования",
        ["Token"] = "Токен",
        ["Auth proxy port"] = "Порт auth-proxy",
        ["Transport"] = "Транспорт",
        ["Obfs"] = "Обфускация",
        ["None"] = "Нет",
        ["TLS"] = "TLS",
        ["Skip TLS verification (dev only)"] = "Не проверять TLS (только для отладки)",
        ["Public key"] = "Публичный ключ",
        ["Short ID"] = "Short ID",
        ["Server name"] = "Имя сервера",
        ["Fingerprint"] = "Отпечаток",
        ["ROUTING"] = "МАРШРУТИЗАЦИЯ",
        ["Coord URL"] = "Coord URL",
        ["Apply Coord Routes"] = "Принимать маршруты coord",
        ["Kill Switch"] = "Kill Switch",
        ["Key First"] = "Вход по ключу",
        ["Block Trackers (requires server support)"] = "Блокировать трекеры (нужна поддержка на сервере)",
        ["BYPASS VPN FOR DOMAINS"] = "ОБХОД VPN ДЛЯ ДОМЕНОВ",
        ["Traffic to these domains goes direct, outside the VPN — for services that misbehave from a foreign exit IP (e.g. Ozon). One per line."]
            = "Трафик к этим доменам идёт напрямую, в обход VPN — для сервисов, которые не работают с иностранным IP (например, Озон). По одному домену на строку.",
        ["Save"] = "Сохранить",

        // Country profile prompts
        ["You are in {0} — turn on the profile “{1}”?"] = "Вы в стране {0} — включить профиль «{1}»?",
        ["You are in {0} — turn on the ready-made profile “{1}”?"] = "Вы в стране {0} — включить готовый профиль «{1}»?",
        ["You are in {0} — turn off the profile “{1}”?"] = "Вы в стране {0} — выключить профиль «{1}»?",
        ["Not now"] = "Не сейчас",
        ["Add ready-made: {0}"] = "Добавить готовый: {0}",
        ["Top up “{0}” from the ready-made list (+{1})"] = "Дополнить «{0}» из готового (+{1})",
        ["Everyone: the ready-made list “{0}”"] = "Всем — готовый список «{0}»",
        ["Suggest for the ready-made list “{0}”"] = "Предложить в готовый список «{0}»",
        ["That did not go through. Check the connection and try again."]
            = "Не получилось. Проверьте подключение и попробуйте ещё раз.",
        ["Suggested — the administrator decides."] = "Предложено — решит администратор.",
        ["Show list ▾"] = "Показать список ▾",
        ["Collapse ▴"] = "Свернуть ▴",
        ["Nothing yet"] = "Пока ничего",
        ["Bypassed now ({0})"] = "Сейчас в обход ({0})",
        ["My Networks…"] = "Мои сети…",
        ["Phantom Tunnel — My networks"] = "Phantom Tunnel — Мои сети",
        ["My networks"] = "Мои сети",
        ["A network is your own group of devices: they see each other by name, and nobody else gets in. Invite a device with a QR code or a link."]
            = "Сеть — это ваша группа устройств: они видят друг друга по именам, а посторонние туда не попадают. Устройство приглашается QR-кодом или ссылкой.",
        ["Create a network"] = "Создать сеть",
        ["Name, e.g. family"] = "Название, например «семья»",
        ["Only my devices — the internet as usual"] = "Только мои устройства — интернет как обычно",
        ["My devices and the internet through the VPN"] = "Мои устройства и интернет через VPN",
        ["Create"] = "Создать",
        ["Refresh"] = "Обновить",
        ["You have no networks yet."] = "У вас пока нет сетей.",
        // Network kinds
        ["devices only"] = "только устройства",
        ["devices + internet"] = "устройства + интернет",
        ["devices: {0}, online {1}"] = "устройств: {0}, на связи {1}",
        ["This device is in it"] = "Это устройство в сети",
        ["This device is not in it"] = "Это устройство не в сети",
        ["Add this device"] = "Подключить это устройство",
        ["Remove this device"] = "Отключить это устройство",
        ["Invite"] = "Пригласить",
        ["Rename"] = "Переименовать",
        ["Delete"] = "Удалить",
        ["Close"] = "Закрыть",
        ["Delete “{0}”?"] = "Удалить «{0}»?",
        ["Its devices will no longer see each other through it. This cannot be undone."]
            = "Её устройства перестанут видеть друг друга через неё. Отменить это нельзя.",
        ["Whose device, e.g. mum's phone"] = "Чьё устройство, например «телефон мамы»",
        ["Invite to {0}"] = "Приглашение в {0}",
        ["Make invite"] = "Создать приглашение",
        ["The request failed"] = "Запрос не удался",
        ["Send this link to the other device and open it there."] = "Отправьте эту ссылку на другое устройство и откройте её там.",
        ["Copy link"] = "Копировать ссылку",
        ["That network is no longer there."] = "Этой сети уже нет.",
        ["Networks are not available right now. Try again in a minute."] = "Сети сейчас недоступны. Попробуйте через минуту.",
        ["Sign in again: the server did not accept this device's sign-in."] = "Войдите заново: сервер не принял вход этого устройства.",
        ["Check a site that will not open…"] = "Проверить сайт, который не открывается…",

        // Bypass check
        ["To check, the app opens the site's front page twice — through the VPN and directly — and compares. Directly, the site sees your own address, as when you open it without the VPN. Only the sites you name, or ones that kept failing through the VPN, are checked."]
            = "Для проверки приложение откроет главную страницу сайта дважды — через VPN и напрямую — и сравнит. Напрямую сайт увидит ваш настоящий адрес, как если бы вы открыли его без VPN. Проверяются только сайты, которые вы назовёте, или те, что раз за разом не открывались через VPN.",
        ["Check"] = "Проверить",
        ["OK"] = "ОК",
        ["Connect the VPN first: the check compares the site through it and directly."]
            = "Сначала подключите VPN: проверка сравнивает сайт через него и напрямую.",
        ["Which site does not open? For example: avito.ru"] = "Какой сайт не открывается? Например: avito.ru",
        ["{0} already goes direct, past the VPN."] = "{0} уже идёт напрямую, мимо VPN.",
        ["Checking {0}…"] = "Проверяю {0}…",
        ["The check did not work. Try again in a moment."] = "Проверить не получилось. Попробуйте ещё раз чуть позже.",
        ["The kill switch is on: it lets nothing out past the VPN, so the check cannot open the site directly. Turn it off in Settings to check."]
            = "Включён kill switch: он не выпускает ничего мимо VPN, поэтому проверка не может открыть сайт напрямую. Чтобы проверить, выключите его в настройках.",
        ["{0} does not open through the VPN ({1}), but opens directly. Let it go past the VPN?"]
            = "{0} не открывается через VPN ({1}), а напрямую открывается. Пустить его мимо VPN?",
        ["Let it go direct"] = "Пустить напрямую",
        ["{0} opens only through the VPN: directly it is unreachable from here. Keep it in the VPN."]
            = "{0} открывается только через VPN: напрямую отсюда он недоступен. Оставьте его в VPN.",
        ["{0} answers the same through the VPN and directly, so the VPN is not what stops it. If a page or a login still fails, the site itself may be refusing your connection."]
            = "{0} отвечает одинаково и через VPN, и напрямую — значит, мешает не VPN. Если страница или вход всё равно не работают, сайт может не пускать само ваше подключение.",
        ["{0} did not open either way. The site may be down, or it refuses your own address too — the VPN cannot help with that."]
            = "{0} не открылся ни так, ни так. Сайт может лежать или не пускать и ваш собственный адрес — тут VPN не поможет.",
        ["{0} lets in only a real browser: through the VPN and directly alike it first checks that you are not a robot, so the check cannot tell whether the VPN is in the way. If in your browser it does not open through the VPN but opens without it, let it go direct."]
            = "{0} пускает только настоящий браузер: и через VPN, и напрямую он сначала проверяет, не робот ли вы, — поэтому проверка не может сказать, мешает ли VPN. Если в браузере через VPN он не открывается, а без VPN открывается, пустите его напрямую.",

        // Country profile editor
        ["Bypass profile"] = "Профиль обхода",
        ["Bypass profile: {0}"] = "Профиль обхода: {0}",
        ["Edit Profiles…"] = "Изменить профили…",
        ["BYPASS VPN"] = "ОБХОД VPN",
        ["Profile"] = "Профиль",
        ["No profile"] = "Без профиля",
        ["Delete profile"] = "Удалить профиль",
        ["Save as profile"] = "Сохранить как профиль",
        ["Export…"] = "Экспорт…",
        ["Import…"] = "Импорт…",
        ["Type a name for the profile, e.g. Russia."] = "Введите имя профиля, например «Россия».",
        ["Saved as “{0}” — press Save to keep it."] = "Сохранено как «{0}» — нажмите «Сохранить», чтобы оставить.",
        ["Profiles imported: {0} — press Save to keep them."] = "Профилей импортировано: {0} — нажмите «Сохранить», чтобы оставить.",
        ["Profiles exported: {0}"] = "Профилей экспортировано: {0}",
        ["Export failed: {0}"] = "Экспорт не удался: {0}",
        ["Import failed: {0}"] = "Импорт не удался: {0}",

        // Window titles
        ["Phantom Tunnel — Settings"] = "Phantom Tunnel — Настройки",

        // Bandwidth
        ["YOU"] = "ВЫ",
        ["SERVER"] = "СЕРВЕР",
        ["INTERNET"] = "ИНТЕРНЕТ",
        ["NAT → exit"] = "NAT → выход",
        ["gw {0}"] = "шлюз {0}",

        // Invites and sharing access
        ["Sign in with an account to share access."] = "Войдите в аккаунт, чтобы делиться доступом.",
        ["This invite will take {0} from your remaining VPN. Unused QR is restored."]
            = "Это приглашение спишет {0} с вашего оставшегося VPN. Неиспользованный QR вернётся.",
        ["Sharing is free on this server."] = "На этом сервере шаринг бесплатный.",
        ["This invite will hold {0}. Balance: {1}. Unused QR is refunded."]
            = "Приглашение зарезервирует {0}. Баланс: {1}. Неиспользованный QR вернётся.",
        ["Your VPN has no time limit."] = "Срок VPN не ограничен.",
        ["Your VPN until {0}."] = "VPN до {0}.",
        ["Cancel"] = "Отмена",
        ["VPN"] = "VPN",
        ["Phantom Tunnel — Bandwidth"] = "Phantom Tunnel — Скорость",
        ["Session"] = "Сеанс",
        ["History"] = "История",
        ["Copy"] = "Копировать",
        ["Clear"] = "Очистить",
        ["Connected, but the tunnel reports no statistics."] = "Подключено, но туннель не сообщает статистику.",
        ["Waiting for the tunnel…"] = "Ждём туннель…",
        ["Cleared."] = "Очищено.",
        ["Clear usage"] = "Очистить расход",
        ["Clear the list of sites shown? This cannot be undone."] = "Очистить показанный список сайтов? Отменить это нельзя.",
        ["Copied."] = "Скопировано.",
        ["You can close this window and return to Phantom Tunnel."] = "Можно закрыть это окно и вернуться в Phantom Tunnel.",
        ["Copy the list, one site and its bytes a line"] = "Скопировать список: по сайту и его байтам на строку",
        ["Session: start this session's list from zero. History: delete the kept sessions."]
            = "Сеанс: начать список этого сеанса с нуля. История: удалить сохранённые сеансы.",
    };
}
