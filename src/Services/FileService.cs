/*
 * Wraps file pickers and text I/O for one WinUI window. Each picker method binds its picker to the
 * window's native handle, shows it and returns the chosen path, or null when the user cancels.
 * ReadFileAsync and WriteFileAsync then work on such paths as UTF-8 text.
 */
using System.IO;
using System.Text;
using Microsoft.UI.Xaml;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MarkdownReaderWin10.Services;

public class FileService(Window window)
{
    /// <summary>
    /// The window is used only for its native handle, which every picker needs.
    /// </summary>
    private readonly Window _window = window;

    public async Task<string> PickMarkdownFileAsync()
    {
        var picker = new FileOpenPicker();
        var hwnd = WindowNative.GetWindowHandle(_window);
        // A desktop WinUI picker must be given an owner window handle before it is shown, or
        // showing it fails.
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.ViewMode = PickerViewMode.List;
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.FileTypeFilter.Add(".md");
        picker.FileTypeFilter.Add(".markdown");
        picker.FileTypeFilter.Add(".mdown");
        picker.FileTypeFilter.Add(".txt");
        // The wildcard lets any file be chosen besides the listed extensions.
        picker.FileTypeFilter.Add("*");

        StorageFile? file = await picker.PickSingleFileAsync();
        return file?.Path;
    }

    public async Task<string> PickSaveMarkdownFileAsync(string suggestedName = "document.md")
    {
        var picker = new FileSavePicker();
        var hwnd = WindowNative.GetWindowHandle(_window);
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.SuggestedFileName = suggestedName;
        // The first choice added becomes the default file type in the dialog.
        picker.FileTypeChoices.Add("Markdown Document", new List<string> { ".md" });
        picker.FileTypeChoices.Add("Text Document", new List<string> { ".txt" });
        picker.FileTypeChoices.Add("All Files", new List<string> { "." });

        StorageFile? file = await picker.PickSaveFileAsync();
        return file?.Path;
    }

    public async Task<string> PickSaveHtmlFileAsync(string suggestedName = "document.html")
    {
        var picker = new FileSavePicker();
        var hwnd = WindowNative.GetWindowHandle(_window);
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.SuggestedFileName = suggestedName;
        picker.FileTypeChoices.Add("HTML Document", new List<string> { ".html", ".htm" });

        StorageFile? file = await picker.PickSaveFileAsync();
        return file?.Path;
    }

    public async Task<string> ReadFileAsync(string path)
    {
        // FileShare.ReadWrite lets the file be opened even while another process has it open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A byte order mark overrides the UTF-8 default, so UTF-16 files with a BOM decode
        // correctly; files without one are read as UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync();
    }

    public async Task WriteFileAsync(string path, string content)
    {
        // FileMode.Create truncates an existing file, and the encoding below writes UTF-8 without
        // a BOM.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        await writer.WriteAsync(content);
    }
}
