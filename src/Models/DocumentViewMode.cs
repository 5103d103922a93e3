/*
 * Selects how a tab shows its document; a new tab starts in Reader.
 */
namespace MarkdownReaderWin10.Models;

public enum DocumentViewMode
{
    Reader,
    Split,
    Source
}
