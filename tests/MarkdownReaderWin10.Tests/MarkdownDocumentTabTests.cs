/*
 * Exercises the tab model's heading filter, its derived status texts and its Title change
 * notification, without any UI.
 */
using System.ComponentModel;
using MarkdownReaderWin10.Models;
using Xunit;

namespace MarkdownReaderWin10.Tests;

public class MarkdownDocumentTabTests
{
    [Fact]
    public void FilteredTocItems_FollowsTheQueryIgnoringCaseAndTheLatestItems()
    {
        var tab = new MarkdownDocumentTab();
        // FilteredTocItems is computed on every read, so it follows later item lists and later
        // queries without any refresh call.
        tab.UpdateTocItems([new TocItem { Title = "Установка" }, new TocItem { Title = "Запуск" }]);

        Assert.Equal(2, tab.FilteredTocItems.Count);

        // The upper-case query matches "Установка" because the filter ignores case.
        tab.TocSearchQuery = "УСТАН";
        Assert.Equal("Установка", Assert.Single(tab.FilteredTocItems).Title);

        // The query "УСТАН" stays set; only the new matching item is returned, so nothing from the
        // old list is kept.
        tab.UpdateTocItems([new TocItem { Title = "Обновление установки" }, new TocItem { Title = "Удаление" }]);
        Assert.Equal("Обновление установки", Assert.Single(tab.FilteredTocItems).Title);
    }

    [Fact]
    public void StatusTexts_ShowPathFiguresAndZoom()
    {
        var tab = new MarkdownDocumentTab { WordCount = 120, CharacterCount = 800, ReadingTimeMinutes = 1 };

        // A tab with no path shows placeholder text instead of an empty string.
        Assert.False(string.IsNullOrEmpty(tab.FilePathDisplay));
        tab.FilePath = @"C:\Docs\readme.md";
        Assert.Equal(@"C:\Docs\readme.md", tab.FilePathDisplay);

        Assert.Contains("120", tab.StatsSummary);
        Assert.Contains("800", tab.StatsSummary);
        Assert.Contains("1 мин", tab.StatsSummary);

        Assert.Equal("100%", tab.ZoomPercentageText);
        // 1.1 times 100 gives 110.00000000000001 in double arithmetic, which Math.Round turns into
        // 110.
        tab.ZoomFactor = 1.1;
        Assert.Equal("110%", tab.ZoomPercentageText);
    }

    [Fact]
    public void Title_ChangeIsAnnounced()
    {
        var tab = new MarkdownDocumentTab { Title = "Документ 1.md" };
        var changed = new List<string?>();
        tab.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        tab.Title = "notes.md";

        // The setter raises the event only when the value really changes, so one set gives exactly
        // one entry.
        Assert.Equal([nameof(MarkdownDocumentTab.Title)], changed);
    }
}
