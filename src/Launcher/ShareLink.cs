namespace Ralvovia.Launcher;

/// <summary>
/// Разбор и проверка ссылок на проекты: страница ralvovia.com/project/{slug} и ralvovia://project/{slug}.
/// </summary>
public static class ShareLink
{
    public const string ViewBase = "https://ralvovia.com/";

    /// <summary>Ссылка на вход в аккаунт.</summary>
    public const string AccountLink = "ralvovia://account";

    /// <summary>Схема ссылок хаба: ralvovia://project/{slug}.</summary>
    private const string AppBase = "ralvovia://";
    private const string ProjectPath = "project/";

    /// <summary>Образец ссылки для подсказок.</summary>
    public const string Template = "https://ralvovia.com/project/…";

    private const string Broken = "Ссылка испорчена. Скопируйте её целиком ещё раз.";
    private const string NotProject = $"Это ссылка на Ralvovia, но не на проект. Ссылка на проект выглядит так: {Template}";

    /// <summary>
    /// Exactly 10 ASCII letters or digits; case matters, unlike in the tail.
    /// </summary>
    public static bool IsSlug(string? s) =>
        s != null &&
        s.Length == 10 &&
        s.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));

    /// <summary>Хвост адреса после кода: от 1 до 60 строчных латинских букв, цифр и дефисов.</summary>
    private static bool IsTail(ReadOnlySpan<char> s) =>
        s.Length is >= 1 and <= 60 && !s.ContainsAnyExcept("0123456789abcdefghijklmnopqrstuvwxyz-");

    /// <summary>
    /// Разбирает «ralvovia://project/{slug}», «https://ralvovia.com/project/{slug}» или тот же адрес страницы
    /// с хвостом «/{имя-проекта}», параметрами или якорем и возвращает только slug; прочее — false.
    /// </summary>
    public static bool TryParse(string? text, out string slug)
    {
        slug = "";
        // Texts over 2048 characters are rejected before trimming or scanning.
        if (text == null || text.Length > 2048) return false;
        ReadOnlySpan<char> s = text.AsSpan().Trim();
        // Any inner whitespace or control character rejects the whole text, so a link pasted with
        // extra words does not parse.
        foreach (var c in s) if (char.IsWhiteSpace(c) || char.IsControl(c)) return false;
        if (AfterProject(s, AppBase, out var p))
        {
            if (p.Length > 0 && p[^1] == '/') p = p[..^1];
        }
        else if (AfterPage(s, out p))
        {
            var cut = p.IndexOfAny('?', '#');
            if (cut >= 0) p = p[..cut];
            // Example: "AbCdE12345/my-project-1" becomes "AbCdE12345"; an invalid tail leaves the
            // whole string, which then fails the slug check.
            if (p.Length > 10 && p[10] == '/' && IsTail(p[11..])) p = p[..10];
        }
        else return false;
        if (!IsSlugSpan(p)) return false;
        slug = p.ToString();
        return true;
    }

    /// <summary>Адреса, с которых открывается страница проекта.</summary>
    private static readonly string[] PageRoots =
        ["https://ralvovia.com/", "https://www.ralvovia.com/", "https://view.ralvovia.com/"];
    private static readonly string[] PageHosts = ["ralvovia.com", "www.ralvovia.com", "view.ralvovia.com"];

    private static bool AfterProject(ReadOnlySpan<char> s, string root, out ReadOnlySpan<char> rest)
    {
        // Scheme and host match in any case, but "project/" must be lowercase.
        var ok = s.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && s[root.Length..].StartsWith(ProjectPath, StringComparison.Ordinal);
        rest = ok ? s[(root.Length + ProjectPath.Length)..] : default;
        return ok;
    }

    private static bool AfterPage(ReadOnlySpan<char> s, out ReadOnlySpan<char> rest)
    {
        foreach (var root in PageRoots) if (AfterProject(s, root, out rest)) return true;
        rest = default;
        return false;
    }

    /// <summary>Объясняет, почему текст не подходит как ссылка на проект; null — ссылка верна.</summary>
    public static string? Problem(string? text)
    {
        if (TryParse(text, out _)) return null;
        var t = text?.Trim() ?? "";
        if (t.Length == 0) return $"Вставьте ссылку на проект. Она выглядит так: {Template}";
        if (t.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            // A null separator array splits on any whitespace.
            var words = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return words.Any(w => TryParse(w, out _))
                ? "Вместе со ссылкой вставился текст. Оставьте только саму ссылку."
                : $"Это не ссылка. Нужна ссылка на проект: {Template}";
        }
        if (IsAccount(t)) return "Это ссылка на вход в аккаунт, а не на проект.";
        if (IsSlug(t)) return $"Это только код проекта. Вставьте ссылку целиком: {PageUrl(t)}";
        var noScheme = false;
        var plain = false;
        string body;
        if (t.StartsWith("ralvovia:", StringComparison.OrdinalIgnoreCase))
        {
            // "ralvovia:" without "//" counts as damaged rather than foreign.
            if (!t.StartsWith(AppBase, StringComparison.OrdinalIgnoreCase)) return Broken;
            body = t[AppBase.Length..]; // ralvovia://
        }
        else
        {
            noScheme = !t.Contains("://");
            if (!Uri.TryCreate(noScheme ? "https://" + t : t, UriKind.Absolute, out Uri? u) || !u.Host.Contains('.'))
                return $"Это не ссылка. Нужна ссылка на проект: {Template}";
            if (!PageHosts.Contains(u.Host))
                return u.Host.EndsWith(".ralvovia.com") ? NotProject : $"Это ссылка не на Ralvovia. Нужна ссылка на проект: {Template}";
            plain = u.Scheme == Uri.UriSchemeHttp;
            body = u.AbsolutePath.TrimStart('/'); // → project/…
        }
        // A case-insensitive match followed by a case-sensitive one separates "not a project link"
        // from "project/ in the wrong case".
        if (!body.StartsWith(ProjectPath, StringComparison.OrdinalIgnoreCase)) return NotProject;
        if (!body.StartsWith(ProjectPath, StringComparison.Ordinal)) return Broken;
        var last = body[ProjectPath.Length..];
        if (last.Length == 0) return "В ссылке нет кода проекта. Скопируйте её целиком ещё раз.";
        // Reported before the slug check so a link with extra text gets a trimmed suggestion
        // instead of "broken".
        if (last.Length > 10 && IsSlug(last[..10])) return $"В конце ссылки лишнее. Нужно до кода проекта включительно: {PageUrl(last[..10])}";
        if (!IsSlug(last)) return "Ссылка обрезана или испорчена: после /project/ идёт код из 10 латинских букв и цифр. Скопируйте её целиком ещё раз.";
        // A well-formed slug with an explicit scheme can reach here only as http or through
        // something TryParse rejects, such as a query on the app scheme.
        if (!noScheme) return plain ? "Нужно https://, а не http://. Вот так: " + PageUrl(last) : Broken;
        return $"Не хватает https:// в начале. Вот так: {PageUrl(last)}";
    }

    /// <summary>Ссылка на вход в аккаунт, с косой чертой в конце или без.</summary>
    public static bool IsAccount(string? text)
    {
        if (text == null) return false;
        ReadOnlySpan<char> s = text.AsSpan().Trim();
        if (s.Length > 0 && s[^1] == '/') s = s[..^1];
        return s.Equals(AccountLink, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Каноническая ссылка на проект или на вход в аккаунт; null — это не такая ссылка.</summary>
    public static string? Normalize(string? text) =>
        TryParse(text, out var slug) ? OpenUrl(slug) : IsAccount(text) ? AccountLink : null;

    /// <summary>Ссылка ralvovia:// на проект.</summary>
    public static string OpenUrl(string slug) => AppBase + ProjectPath + slug;

    /// <summary>
    /// Always uses the bare ralvovia.com host, whichever host the link came from.
    /// </summary>
    public static string PageUrl(string slug) => ViewBase + ProjectPath + slug;

    public static string Display(string slug) => "ralvovia.com/project/" + slug;

    /// <summary>
    /// Адрес страницы для кнопки: принимается только https или http на локальной машине;
    /// иначе — страница проекта.
    /// </summary>
    public static string SafePageUrl(string url, string slug) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
            ? u.AbsoluteUri : PageUrl(slug);

    /// <summary>
    /// Same rule as IsSlug, for spans.
    /// </summary>
    private static bool IsSlugSpan(ReadOnlySpan<char> s) =>
        s.Length == 10 && !s.ContainsAnyExcept("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");
}
