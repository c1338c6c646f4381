using Ralvovia.Launcher;

namespace Ralvovia.Tests;

public class ShareLinkTests
{
    [Theory]
    [InlineData("ralvovia://project/AbCdE12345")]
    [InlineData("  RALVOVIA://project/AbCdE12345/ ")]
    [InlineData("https://ralvovia.com/project/AbCdE12345")]
    [InlineData("https://www.ralvovia.com/project/AbCdE12345/perevaly-2026")]
    [InlineData("https://view.ralvovia.com/project/AbCdE12345?from=mail")]
    public void Project_links_parse_to_their_slug(string text)
    {
        Assert.True(ShareLink.TryParse(text, out var slug));
        Assert.Equal("AbCdE12345", slug);
        Assert.Equal("ralvovia://project/AbCdE12345", ShareLink.Normalize(text));
    }

    [Theory]
    [InlineData("https://ralvovia.com/project/AbCdE12345/Perevaly_2026")]
    [InlineData("ralvovia://project/AbCdE12345?from=mail")]
    [InlineData("ralvovia://Project/AbCdE12345")]
    [InlineData("https://ralvovia.com/project/AbCdE1234")]
    [InlineData("https://ralvovia.com.evil.example/project/AbCdE12345")]
    public void Other_texts_do_not_parse(string text)
    {
        Assert.False(ShareLink.TryParse(text, out _));
        Assert.Null(ShareLink.Normalize(text));
    }

    [Theory]
    [InlineData("   ", "Вставьте ссылку на проект.")]
    [InlineData("AbCdE12345", "Это только код проекта. Вставьте ссылку целиком: https://ralvovia.com/project/AbCdE12345")]
    [InlineData("вот: https://ralvovia.com/project/AbCdE12345", "Вместе со ссылкой вставился текст.")]
    [InlineData("ralvovia://account/", "Это ссылка на вход в аккаунт")]
    [InlineData("http://ralvovia.com/project/AbCdE12345", "Нужно https://, а не http://. Вот так: https://ralvovia.com/project/AbCdE12345")]
    [InlineData("ralvovia.com/project/AbCdE12345", "Не хватает https:// в начале.")]
    [InlineData("https://example.com/project/AbCdE12345", "Это ссылка не на Ralvovia.")]
    [InlineData("https://help.ralvovia.com/start", "Это ссылка на Ralvovia, но не на проект.")]
    [InlineData("https://ralvovia.com/project/AbCdE12345/Perevaly_2026", "В конце ссылки лишнее.")]
    [InlineData("ralvovia:project/AbCdE12345", "Ссылка испорчена.")]
    public void Problem_explains_what_is_wrong(string text, string explanation)
    {
        Assert.StartsWith(explanation, ShareLink.Problem(text));
        Assert.Null(ShareLink.Problem("https://ralvovia.com/project/AbCdE12345"));
    }

    [Fact]
    public void Account_link_normalizes_to_itself()
        => Assert.Equal(ShareLink.AccountLink, ShareLink.Normalize(" RALVOVIA://ACCOUNT/ "));

    [Theory]
    [InlineData("https://view.ralvovia.com/p/1", "https://view.ralvovia.com/p/1")]
    [InlineData("http://127.0.0.1:8080/p", "http://127.0.0.1:8080/p")]
    [InlineData("http://example.com/p", "https://ralvovia.com/project/AbCdE12345")]
    public void Safe_page_url_is_https_or_local(string url, string expected)
        => Assert.Equal(expected, ShareLink.SafePageUrl(url, "AbCdE12345"));
}
