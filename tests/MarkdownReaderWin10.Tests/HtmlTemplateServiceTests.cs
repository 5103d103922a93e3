/*
 * Checks that BuildHtml puts the body and theme into the page and adds a base tag only when given
 * a directory.
 */
using MarkdownReaderWin10.Services;
using Xunit;

namespace MarkdownReaderWin10.Tests;

public class HtmlTemplateServiceTests
{
    [Fact]
    public void BuildHtml_PutsTheBodyAndThemeIntoThePage()
    {
        string html = HtmlTemplateService.BuildHtml("<p>Текст</p>", theme: "dark");

        Assert.Contains("data-theme=\"dark\"", html);
        Assert.Contains("<p>Текст</p>", html);
        Assert.DoesNotContain("<base", html);
    }

    [Fact]
    public void BuildHtml_WindowsDirectoryBecomesAFileBaseTag()
    {
        string html = HtmlTemplateService.BuildHtml("", @"C:\Users\Иван\Docs");

        // Backslashes become forward slashes, a trailing slash is added and the Cyrillic name
        // stays unescaped.
        Assert.Contains("<base href=\"file:///C:/Users/Иван/Docs/\" />", html);
    }
}
