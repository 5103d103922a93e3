/*
 * Checks what MarkdownParserService.Parse returns: heading entries whose ids appear in the HTML,
 * plus word, character and reading-time figures.
 */
using MarkdownReaderWin10.Services;
using Xunit;

namespace MarkdownReaderWin10.Tests;

public class MarkdownParserServiceTests
{
    private readonly MarkdownParserService _parser = new();

    [Fact]
    public void Parse_HeadingsGiveTocItemsWhoseIdsStandInTheHtml()
    {
        const string markdown = "# Привет мир\n\nТекст первого раздела.\n\n## Установка\n\n## Установка\n\n### Вызов `Parse`\n";

        var result = _parser.Parse(markdown);

        // The second "Установка" gets the suffix -1 so ids stay unique, and the inline code keeps
        // only its text, lower-cased.
        Assert.Equal(new[] { "привет-мир", "установка", "установка-1", "вызов-parse" }, result.Headings.Select(h => h.Id));
        Assert.Equal(new[] { "Привет мир", "Установка", "Установка", "Вызов Parse" }, result.Headings.Select(h => h.Title));
        Assert.Equal(new[] { 1, 2, 2, 3 }, result.Headings.Select(h => h.Level));
        foreach (var heading in result.Headings)
        {
            Assert.Contains($"id=\"{heading.Id}\"", result.Html);
        }
        // Nine words: two, three, one, one and two; the # markers and backticks are not counted as
        // words.
        Assert.Equal(9, result.WordCount);
        // CharacterCount is the length of the raw source, markup and line breaks included.
        Assert.Equal(markdown.Length, result.CharacterCount);
        Assert.Equal(1, result.ReadingTimeMinutes);
    }

    [Fact]
    public void Parse_ReadingTimeRoundsUpAtTwoHundredWordsAMinute()
    {
        var result = _parser.Parse(string.Join(" ", Enumerable.Repeat("слово", 201)));

        Assert.Equal(201, result.WordCount);
        // 201 words at 200 a minute is 1.005 minutes, which rounds up to 2.
        Assert.Equal(2, result.ReadingTimeMinutes);
    }

    [Fact]
    public void Parse_EmptyInputGivesTheEmptyFilePageWithZeroFigures()
    {
        var result = _parser.Parse("");

        // Empty input yields a placeholder page rather than empty HTML.
        Assert.Contains("Файл пуст", result.Html);
        Assert.Empty(result.Headings);
        Assert.Equal(0, result.WordCount);
        Assert.Equal(0, result.CharacterCount);
        Assert.Equal(0, result.ReadingTimeMinutes);
    }

    [Fact]
    public void Parse_HeadingWithoutTextIsNamedByItsNumber()
    {
        var result = _parser.Parse("# Первый\n\n##\n");

        var untitled = result.Headings[1];
        // The second heading has no text, so its title is "Раздел" followed by its position, 2,
        // and it still gets an id.
        Assert.Equal("Раздел 2", untitled.Title);
        Assert.Equal(2, untitled.Level);
        Assert.Contains($"id=\"{untitled.Id}\"", result.Html);
    }
}
