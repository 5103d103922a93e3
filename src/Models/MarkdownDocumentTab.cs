using System.ComponentModel;

namespace MarkdownReaderWin10.Models;

public class MarkdownDocumentTab : INotifyPropertyChanged
{
    private string _title = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The tab header binds to Title, so a change (an untitled tab saved under a name) is announced.
    /// </summary>
    public string Title
    {
        get => _title;
        set
        {
            if (_title == value) return;
            _title = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        }
    }

    public string? FilePath { get; set; }
    public string RawMarkdown { get; set; } = string.Empty;
    public string HtmlContent { get; set; } = string.Empty;
    public bool IsModified { get; set; }
    public bool IsTocVisible { get; set; }
    public DocumentViewMode ViewMode { get; set; } = DocumentViewMode.Reader;
    public double ZoomFactor { get; set; } = 1.0;
    public int WordCount { get; set; }
    public int CharacterCount { get; set; }
    public int ReadingTimeMinutes { get; set; }
    public List<TocItem> TocItems { get; private set; } = new();
    public string TocSearchQuery { get; set; } = string.Empty;

    /// <summary>
    /// The items whose Title contains TocSearchQuery, ignoring case; an empty query keeps them all.
    /// </summary>
    public List<TocItem> FilteredTocItems =>
        TocItems.Where(item => item.Title.Contains(TocSearchQuery, StringComparison.OrdinalIgnoreCase)).ToList();

    public string FilePathDisplay => string.IsNullOrEmpty(FilePath) ? "Документ не сохранён" : FilePath;

    public string StatsSummary => $"Слов: {WordCount} | Символов: {CharacterCount} | Чтение: {ReadingTimeMinutes} мин.";

    public string ZoomPercentageText => $"{Math.Round(ZoomFactor * 100)}%";

    public void UpdateTocItems(List<TocItem> items)
    {
        TocItems = items;
    }
}
