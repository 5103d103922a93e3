/*
 * One heading entry; parser tests expect Id, Title and Level per heading, and tabs filter entries
 * by Title.
 */
namespace MarkdownReaderWin10.Models;

public class TocItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int Level { get; set; }
    public int LineNumber { get; set; }
    public bool IsActive { get; set; }
}
