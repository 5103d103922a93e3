/*
 * Checks FileService reading and writing against a temporary file with a unique name, which each
 * test's Dispose deletes afterwards.
 */
using System.Text;
using MarkdownReaderWin10.Services;
using Xunit;

namespace MarkdownReaderWin10.Tests;

public sealed class FileServiceTests : IDisposable
{
    // The pickers need a window; reading and writing do not.
    private readonly FileService _service = new(null!);
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mdreader-{Guid.NewGuid():N}.md");

    public void Dispose() => File.Delete(_path);

    [Fact]
    public async Task WriteThenRead_RoundTripsCyrillicWithoutBom()
    {
        const string text = "# Заголовок\n\nТекст документа.";

        await _service.WriteFileAsync(_path, text);

        // The expected bytes come from Encoding.UTF8.GetBytes, which emits no byte-order mark, so
        // the written file must hold plain UTF-8 with none.
        Assert.Equal(Encoding.UTF8.GetBytes(text), await File.ReadAllBytesAsync(_path));
        Assert.Equal(text, await _service.ReadFileAsync(_path));
    }

    [Fact]
    public async Task Read_DecodesUtf16WithBom()
    {
        // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark, so the read must
        // detect it rather than assume UTF-8.
        await File.WriteAllTextAsync(_path, "Привет", Encoding.Unicode);

        Assert.Equal("Привет", await _service.ReadFileAsync(_path));
    }

    [Fact]
    public async Task Read_FileHeldOpenForWritingByAnotherStream()
    {
        await File.WriteAllTextAsync(_path, "открыт");
        // This stream keeps the file open for writing, so the read only succeeds if it opens with
        // a share mode that allows another writer.
        using var writer = new FileStream(_path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);

        Assert.Equal("открыт", await _service.ReadFileAsync(_path));
    }
}
