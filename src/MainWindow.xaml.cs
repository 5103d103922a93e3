using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Windowing;
using Windows.UI;
using WinRT.Interop;
using MarkdownReaderWin10.Models;
using MarkdownReaderWin10.Services;

namespace MarkdownReaderWin10
{
    public sealed partial class MainWindow : Window
    {
        // ====================================================================
        // Services & Models
        // ====================================================================
        private readonly MarkdownParserService _parserService;
        private readonly FileService _fileService;
        // ====================================================================
        // Window activation helpers (P/Invoke Win32)
        // ====================================================================
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // ====================================================================
        // State & Properties
        // ====================================================================
        private readonly ObservableCollection<MarkdownDocumentTab> _tabs = new();
        private MarkdownDocumentTab? _currentTab;
        private bool _isUpdatingTextFromCode;
        private bool _isFullScreen;
        // WinUI allows only one open ContentDialog, so each dialog waits here for the one before it.
        private readonly SemaphoreSlim _dialogGate = new(1, 1);
        private ElementTheme _currentTheme = ElementTheme.Default;

        // ====================================================================
        // Initialization
        // ====================================================================
        public MainWindow(string[]? startupArgs = null)
        {
            try
            {
                InitializeComponent();

                _parserService = new MarkdownParserService();
                _fileService = new FileService(this);

                try
                {
                    SetupTitleBar();
                }
                catch (Exception ex)
                {
                    // Title bar and shortcut setup failures are logged and skipped so that the
                    // window can still open without them.
                    File.AppendAllText("app_crash.txt", $"[SetupTitleBar] {ex}\n");
                }

                try
                {
                    SetupShortcuts();
                }
                catch (Exception ex)
                {
                    File.AppendAllText("app_crash.txt", $"[SetupShortcuts] {ex}\n");
                }

                DocTabView.TabItemsSource = _tabs;

                // Подписка на сигнал от второго экземпляра при двойном клике на .md файл
                SingleInstanceService.FileOpenedInExistingInstance += OnFileOpenedFromExternalInstance;

                HandleStartup(startupArgs);
            }
            catch (Exception ex)
            {
                // This overwrites the log that the inner catches append to, and the exception is
                // rethrown so startup still fails.
                File.WriteAllText("app_crash.txt", $"[MainWindow Constructor] {ex}\n");
                throw;
            }
        }

        private void OnFileOpenedFromExternalInstance(string[] filePaths)
        {
            // The second instance raises this event off the UI thread, so the work is queued on
            // the window's dispatcher before touching controls.
            this.DispatcherQueue.TryEnqueue(async () =>
            {
                BringToForeground();
                foreach (var file in filePaths)
                {
                    // Paths can arrive wrapped in quotes from the shell command line; the quotes
                    // are trimmed, and empty or missing paths are skipped without an error.
                    string cleanPath = file.Trim('"');
                    if (!string.IsNullOrWhiteSpace(cleanPath) && File.Exists(cleanPath))
                    {
                        await OpenFileAsync(cleanPath);
                    }
                }
            });
        }

        private void BringToForeground()
        {
            try
            {
                var hWnd = WindowNative.GetWindowHandle(this);
                // 9 is SW_RESTORE, which restores a minimized window before SetForegroundWindow is
                // asked to bring it forward.
                ShowWindow(hWnd, 9); // SW_RESTORE (9) — разворачивает свёрнутое окно и выводит на передний план
                SetForegroundWindow(hWnd);
            }
            catch { }
        }

        private async void HandleStartup(string[]? startupArgs)
        {
            if (startupArgs != null && startupArgs.Length > 0)
            {
                bool fileOpened = false;
                foreach (var arg in startupArgs)
                {
                    string cleanPath = arg.Trim('"');
                    if (!string.IsNullOrWhiteSpace(cleanPath) && File.Exists(cleanPath))
                    {
                        await OpenFileAsync(cleanPath);
                        fileOpened = true;
                    }
                }

                // The welcome document is shown only when none of the arguments named an existing
                // file.
                if (fileOpened) return;
            }

            // Default welcome document if no files were opened via args
            LoadWelcomeDocument();
        }

        private void SetupTitleBar()
        {
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBarGrid);

            // Прозрачный фон системных кнопок заголовка
            var titleBar = AppWindow.TitleBar;
            if (titleBar != null)
            {
                titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
                titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
            }

            // Установка иконки окна
            try
            {
                // The icon is looked up first in Assets and then next to the executable; if
                // neither file exists, a relative path is passed as a last attempt and any failure
                // is ignored.
                string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
                if (!File.Exists(iconPath))
                {
                    iconPath = Path.Combine(AppContext.BaseDirectory, "markdown.ico");
                }
                if (File.Exists(iconPath))
                {
                    AppWindow.SetIcon(iconPath);
                }
                else
                {
                    AppWindow.SetIcon("Assets/AppIcon.ico");
                }
            }
            catch
            {
            }
        }

        private void SetupShortcuts()
        {
            // Ctrl + O : Открыть
            AddKeyboardAccelerator(Windows.System.VirtualKey.O, Windows.System.VirtualKeyModifiers.Control, (s, args) => OpenFileAsync());
            // Ctrl + N : Новый таб
            AddKeyboardAccelerator(Windows.System.VirtualKey.N, Windows.System.VirtualKeyModifiers.Control, (s, args) => CreateNewTab());
            // Ctrl + T : Новый таб (альтернатива)
            AddKeyboardAccelerator(Windows.System.VirtualKey.T, Windows.System.VirtualKeyModifiers.Control, (s, args) => CreateNewTab());
            // Ctrl + W : Закрыть таб
            AddKeyboardAccelerator(Windows.System.VirtualKey.W, Windows.System.VirtualKeyModifiers.Control, (s, args) => 
            {
                if (_currentTab != null) CloseTab(_currentTab);
            });
            // Ctrl + S : Сохранить
            AddKeyboardAccelerator(Windows.System.VirtualKey.S, Windows.System.VirtualKeyModifiers.Control, (s, args) => SaveFileAsync());
            // Ctrl + P : Печать
            AddKeyboardAccelerator(Windows.System.VirtualKey.P, Windows.System.VirtualKeyModifiers.Control, (s, args) => PrintDocumentAsync());
            // F5 : Обновить
            AddKeyboardAccelerator(Windows.System.VirtualKey.F5, Windows.System.VirtualKeyModifiers.None, (s, args) => RefreshCurrentDocument());
            // Ctrl + Plus : Увеличить
            AddKeyboardAccelerator(Windows.System.VirtualKey.Add, Windows.System.VirtualKeyModifiers.Control, (s, args) => AdjustZoom(0.1));
            // Ctrl + Minus : Уменьшить
            AddKeyboardAccelerator(Windows.System.VirtualKey.Subtract, Windows.System.VirtualKeyModifiers.Control, (s, args) => AdjustZoom(-0.1));
            // Ctrl + 0 : Сбросить
            AddKeyboardAccelerator(Windows.System.VirtualKey.Number0, Windows.System.VirtualKeyModifiers.Control, (s, args) => ResetZoom());
            // F11 : Полноэкранный режим
            AddKeyboardAccelerator(Windows.System.VirtualKey.F11, Windows.System.VirtualKeyModifiers.None, (s, args) => ToggleFullScreen());
        }

        private void AddKeyboardAccelerator(Windows.System.VirtualKey key, Windows.System.VirtualKeyModifiers modifiers, TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> handler)
        {
            var accelerator = new KeyboardAccelerator
            {
                Key = key,
                Modifiers = modifiers
            };
            accelerator.Invoked += handler;
            // Accelerators attach to the window's root content; if Content is not a UIElement yet,
            // the shortcut is silently not registered.
            if (this.Content is UIElement uiElement)
            {
                // Hidden placement keeps the shortcut keys out of tooltips.
                uiElement.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
                uiElement.KeyboardAccelerators.Add(accelerator);
            }
        }

        private async void LoadWelcomeDocument()
        {
            try
            {
                string welcomePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Welcome.md");
                string content;
                if (File.Exists(welcomePath))
                {
                    content = await _fileService.ReadFileAsync(welcomePath);
                }
                else
                {
                    content = "# Добро пожаловать в Markdown Reader Win10\n\nОткрывайте файлы Markdown с помощью кнопки **Открыть** или перетащите `.md` файл сюда.";
                }

                var tab = CreateNewTab(null, content, "Welcome.md");
                // Keep it unsaved
                tab.FilePath = null; 
            }
            catch (Exception ex)
            {
                CreateNewTab(null, $"# Ошибка загрузки\n\n{ex.Message}", "Документ.md");
            }
        }

        // ====================================================================
        // Tab Management
        // ====================================================================
        private MarkdownDocumentTab CreateNewTab(string? filePath = null, string? initialContent = null, string? title = null)
        {
            // Untitled tabs are numbered from the current tab count, so names can repeat after
            // tabs have been closed; for example with two tabs open the new tab becomes "Документ
            // 3.md".
            string tabTitle = title ?? (!string.IsNullOrEmpty(filePath) ? Path.GetFileName(filePath) : $"Документ {_tabs.Count + 1}.md");
            string rawContent = initialContent ?? "# Новый документ\n\nНачните ввод текста в формате Markdown...";

            var tab = new MarkdownDocumentTab
            {
                Title = tabTitle,
                FilePath = filePath,
                RawMarkdown = rawContent
            };

            UpdateParsedContent(tab);

            _tabs.Add(tab);
            DocTabView.SelectedItem = tab;
            return tab;
        }

        private void CloseTab(MarkdownDocumentTab tab)
        {
            int index = _tabs.IndexOf(tab);
            if (index < 0) return;

            _tabs.Remove(tab);

            // At least one tab always stays open, because closing the last one creates a fresh
            // empty document.
            if (_tabs.Count == 0)
            {
                CreateNewTab();
            }
            else
            {
                // After removal the tab that moved into the closed slot is selected, or the new
                // last tab when the closed one was last; for example closing index 2 of 3 selects
                // index 1.
                int newSelectedIndex = Math.Min(index, _tabs.Count - 1);
                DocTabView.SelectedItem = _tabs[newSelectedIndex];
            }
        }

        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DocTabView.SelectedItem is MarkdownDocumentTab tab)
            {
                _currentTab = tab;
                ApplyTabToView(tab);
            }
        }

        private void OnAddTabButtonClick(TabView sender, object args)
        {
            CreateNewTab();
        }

        private void OnTabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
        {
            if (args.Item is MarkdownDocumentTab tab)
            {
                CloseTab(tab);
            }
        }

        private void OnTabItemPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Middle click to close tab (Win10 style)
            var point = e.GetCurrentPoint(sender as UIElement);
            var properties = point.Properties;
            if (properties.IsMiddleButtonPressed)
            {
                if (sender is FrameworkElement element && element.DataContext is MarkdownDocumentTab tab)
                {
                    CloseTab(tab);
                    e.Handled = true;
                }
            }
        }

        private void OnDocTabViewPointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            var point = e.GetCurrentPoint(DocTabView);
            var properties = point.Properties;
            int delta = properties.MouseWheelDelta;
            if (delta == 0) return;

            if (_tabs.Count > 1)
            {
                int selectedIndex = DocTabView.SelectedIndex;
                if (selectedIndex < 0) return;

                // Прокрутка вниз — следующая вкладка, вверх — предыдущая
                int nextIndex = delta < 0 ? selectedIndex + 1 : selectedIndex - 1;
                if (nextIndex >= 0 && nextIndex < _tabs.Count)
                {
                    DocTabView.SelectedIndex = nextIndex;
                    e.Handled = true;
                }
            }
        }

        // ====================================================================
        // Apply State to View
        // ====================================================================
        private void ApplyTabToView(MarkdownDocumentTab tab)
        {
            // The flag suppresses the TextChanged handlers while both boxes are filled from the
            // tab, so switching tabs does not mark the document modified or trigger a reparse.
            _isUpdatingTextFromCode = true;
            try
            {
                MarkdownSourceBox.Text = tab.RawMarkdown;
                SplitSourceBox.Text = tab.RawMarkdown;
            }
            finally
            {
                _isUpdatingTextFromCode = false;
            }

            // Update view mode
            UpdateViewMode(tab.ViewMode);

            // Render shared web content
            RenderCurrentTabHtml();

            // Update status bar & toc
            UpdateStatusBar(tab);
            UpdateTocPanel(tab);
        }

        private void UpdateParsedContent(MarkdownDocumentTab tab)
        {
            // Documents without a path get an empty base directory; otherwise the file's folder is
            // passed so the parser can resolve relative references against it.
            string baseDir = string.IsNullOrEmpty(tab.FilePath) ? "" : Path.GetDirectoryName(tab.FilePath) ?? "";
            string currentThemeStr = GetCurrentThemeString();

            var result = _parserService.Parse(tab.RawMarkdown, baseDir, currentThemeStr);

            tab.HtmlContent = result.Html;
            tab.WordCount = result.WordCount;
            tab.CharacterCount = result.CharacterCount;
            tab.ReadingTimeMinutes = result.ReadingTimeMinutes;
            tab.UpdateTocItems(result.Headings);
        }

        /// <summary>
        /// Source mode has no web view, so nothing is rendered for it.
        /// </summary>
        private async void RenderCurrentTabHtml()
        {
            if (_currentTab == null) return;

            if (_currentTab.ViewMode == DocumentViewMode.Reader)
            {
                await EnsureAndNavigateWebView(MarkdownWebView, _currentTab.HtmlContent);
            }
            else if (_currentTab.ViewMode == DocumentViewMode.Split)
            {
                await EnsureAndNavigateWebView(SplitWebView, _currentTab.HtmlContent);
            }
        }

        private async Task EnsureAndNavigateWebView(WebView2 webView, string html)
        {
            try
            {
                await webView.EnsureCoreWebView2Async();

                // Re-subscribe to messages from the page
                webView.CoreWebView2.WebMessageReceived -= OnWebViewMessageReceived;
                webView.CoreWebView2.WebMessageReceived += OnWebViewMessageReceived;

                // NavigateToString replaces the whole page, which resets any earlier body zoom, so
                // the zoom is applied again once the new page has finished loading.
                var navigated = new TaskCompletionSource();
                void OnNavigated(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args) => navigated.TrySetResult();
                webView.NavigationCompleted += OnNavigated;
                webView.NavigateToString(html);
                await navigated.Task;
                webView.NavigationCompleted -= OnNavigated;

                // Apply current zoom
                if (_currentTab != null)
                {
                    // The zoom is written with the invariant culture so that a value such as 1.25
                    // stays "1.25" and never becomes "1,25" under a comma-decimal locale, which
                    // the page script would not parse as a number.
                    await webView.ExecuteScriptAsync($"document.body.style.zoom = '{_currentTab.ZoomFactor.ToString(System.Globalization.CultureInfo.InvariantCulture)}'");
                }
            }
            catch (Exception)
            {
                // WebView2 runtime may be unavailable
            }
        }

        /// <summary>
        /// Messages from the page are JSON objects with a "type" field; unknown types, missing
        /// fields or malformed JSON are dropped silently by the outer catch.
        /// </summary>
        private async void OnWebViewMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string rawJson = e.WebMessageAsJson;
                using var doc = System.Text.Json.JsonDocument.Parse(rawJson);
                var root = doc.RootElement;

                if (root.TryGetProperty("type", out var typeElement))
                {
                    string type = typeElement.GetString();

                    if (type == "openUrl" && root.TryGetProperty("url", out var urlElement))
                    {
                        string url = urlElement.GetString();
                        // Only absolute http, https and mailto URIs are handed to the system
                        // launcher; any other scheme or a relative link sent from the page is
                        // ignored.
                        if (!string.IsNullOrEmpty(url) &&
                            Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                            (uri.Scheme == Uri.UriSchemeHttp ||
                             uri.Scheme == Uri.UriSchemeHttps ||
                             uri.Scheme == Uri.UriSchemeMailto))
                        {
                            await Windows.System.Launcher.LaunchUriAsync(uri);
                        }
                    }
                    else if (type == "headingVisible" && root.TryGetProperty("id", out var idElement))
                    {
                        string headingId = idElement.GetString();
                        HighlightActiveTocItem(headingId);
                    }
                    else if (type == "copyToClipboard" && root.TryGetProperty("text", out var copyTextElement))
                    {
                        string text = copyTextElement.GetString();
                        if (text != null)
                        {
                            var dataPackage = new DataPackage();
                            dataPackage.SetText(text);
                            Clipboard.SetContent(dataPackage);
                        }
                    }
                }
            }
            catch { }
        }

        private void HighlightActiveTocItem(string? headingId)
        {
            if (string.IsNullOrEmpty(headingId) || _currentTab == null) return;

            TocItem? activeItem = null;
            foreach (var item in _currentTab.TocItems)
            {
                // Every TOC item has its IsActive flag rewritten, so at most the matching headings
                // stay active; the id comparison ignores case.
                bool isActive = string.Equals(item.Id, headingId, StringComparison.OrdinalIgnoreCase);
                item.IsActive = isActive;
                if (isActive)
                {
                    activeItem = item;
                }
            }

            if (activeItem != null)
            {
                try
                {
                    TocListView.SelectedItem = activeItem;
                    TocListView.ScrollIntoView(activeItem, ScrollIntoViewAlignment.Leading);
                }
                catch { }
            }
        }

        // ====================================================================
        // Status Bar & TOC Update
        // ====================================================================
        private void UpdateStatusBar(MarkdownDocumentTab tab)
        {
            StatusFilePath.Text = tab.FilePathDisplay;
            StatusMetrics.Text = tab.StatsSummary;
            StatusZoom.Text = tab.ZoomPercentageText;

            // Toolbar zoom display
            ZoomTextDisplay.Text = tab.ZoomPercentageText;
        }

        private void UpdateTocPanel(MarkdownDocumentTab tab)
        {
            TocListView.ItemsSource = tab.FilteredTocItems;
            TocCountBadge.Text = $"{tab.TocItems.Count} разд.";
            TocEmptyStateText.Visibility = tab.FilteredTocItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void OnTocItemClicked(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is TocItem item)
            {
                string headingId = item.Id;
                // The heading id is put inside single quotes in the script, so an id containing a
                // quote would break the call.
                string scrollScript = $"scrollToHeading('{headingId}')";

                if (_currentTab?.ViewMode == DocumentViewMode.Reader)
                {
                    try
                    {
                        await MarkdownWebView.ExecuteScriptAsync(scrollScript);
                    }
                    catch { }
                }
                else if (_currentTab?.ViewMode == DocumentViewMode.Split)
                {
                    try
                    {
                        await SplitWebView.ExecuteScriptAsync(scrollScript);
                    }
                    catch { }
                }
                else if (_currentTab?.ViewMode == DocumentViewMode.Source)
                {
                    ScrollSourceToHeading(item.Title);
                }

                HighlightActiveTocItem(headingId);
            }
        }

        private void ScrollSourceToHeading(string headingTitle)
        {
            string rawText = MarkdownSourceBox.Text;
            // Source mode jumps to the first case-insensitive occurrence of the heading text,
            // which can be an earlier match in body text rather than the heading itself.
            int index = rawText.IndexOf(headingTitle, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                MarkdownSourceBox.Select(index, headingTitle.Length);
                MarkdownSourceBox.Focus(FocusState.Programmatic);
            }
        }

        private void OnTocSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_currentTab != null)
            {
                _currentTab.TocSearchQuery = TocSearchBox.Text;
                UpdateTocPanel(_currentTab);
            }
        }

        private void OnToggleTocClick(object sender, RoutedEventArgs e)
        {
            bool isVisible = TocToggleBtn.IsChecked == true;
            SetTocVisibility(isVisible);
        }

        private void OnCloseTocClick(object sender, RoutedEventArgs e)
        {
            TocToggleBtn.IsChecked = false;
            SetTocVisibility(false);
        }

        private void SetTocVisibility(bool visible)
        {
            TocPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            TocSeparator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The TOC column is 300 pixels wide when shown and zero when hidden, so the panel
            // takes no space while collapsed.
            TocColumn.Width = visible ? new GridLength(300) : new GridLength(0);
            if (_currentTab != null) _currentTab.IsTocVisible = visible;
        }

        // ====================================================================
        // View Mode Toggles
        // ====================================================================
        private void OnReaderModeClick(object sender, RoutedEventArgs e)
        {
            if (_currentTab != null)
            {
                _currentTab.ViewMode = DocumentViewMode.Reader;
                UpdateViewMode(DocumentViewMode.Reader);
                RenderCurrentTabHtml();
            }
        }

        private void OnSplitModeClick(object sender, RoutedEventArgs e)
        {
            if (_currentTab != null)
            {
                _currentTab.ViewMode = DocumentViewMode.Split;
                // Edits in one mode reach only that mode's box, so the box of the mode being
                // opened is refilled from the tab before it can be typed in.
                _isUpdatingTextFromCode = true;
                SplitSourceBox.Text = _currentTab.RawMarkdown;
                _isUpdatingTextFromCode = false;
                UpdateViewMode(DocumentViewMode.Split);
                RenderCurrentTabHtml();
            }
        }

        private void OnSourceModeClick(object sender, RoutedEventArgs e)
        {
            if (_currentTab != null)
            {
                _currentTab.ViewMode = DocumentViewMode.Source;
                // The split box's edits are copied into the source box in the same way.
                _isUpdatingTextFromCode = true;
                MarkdownSourceBox.Text = _currentTab.RawMarkdown;
                _isUpdatingTextFromCode = false;
                UpdateViewMode(DocumentViewMode.Source);
            }
        }

        private void UpdateViewMode(DocumentViewMode mode)
        {
            ReaderContainer.Visibility = mode == DocumentViewMode.Reader ? Visibility.Visible : Visibility.Collapsed;
            SplitGrid.Visibility = mode == DocumentViewMode.Split ? Visibility.Visible : Visibility.Collapsed;
            SourceContainer.Visibility = mode == DocumentViewMode.Source ? Visibility.Visible : Visibility.Collapsed;

            // Update toggle buttons state
            ReaderModeBtn.BorderBrush = mode == DocumentViewMode.Reader ? (Brush)Application.Current.Resources["Win10AccentBrush"] : (Brush)Application.Current.Resources["Win10BorderBrush"];
            SplitModeBtn.BorderBrush = mode == DocumentViewMode.Split ? (Brush)Application.Current.Resources["Win10AccentBrush"] : (Brush)Application.Current.Resources["Win10BorderBrush"];
            SourceModeBtn.BorderBrush = mode == DocumentViewMode.Source ? (Brush)Application.Current.Resources["Win10AccentBrush"] : (Brush)Application.Current.Resources["Win10BorderBrush"];
        }

        // ====================================================================
        // Editing Events
        // ====================================================================
        private void OnMarkdownSourceTextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns early while ApplyTabToView is copying text into the box; without this check
            // every tab switch would set IsModified and reparse.
            if (_isUpdatingTextFromCode || _currentTab == null) return;

            _currentTab.RawMarkdown = MarkdownSourceBox.Text;
            _currentTab.IsModified = true;
            UpdateParsedContent(_currentTab);
            UpdateStatusBar(_currentTab);
            UpdateTocPanel(_currentTab);
        }

        private void OnSplitSourceTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingTextFromCode || _currentTab == null) return;

            _currentTab.RawMarkdown = SplitSourceBox.Text;
            _currentTab.IsModified = true;
            UpdateParsedContent(_currentTab);
            UpdateStatusBar(_currentTab);
            UpdateTocPanel(_currentTab);
            // Only the split view re-renders on each edit, because the source box has no preview;
            // the call is not awaited, so rapid typing can start several navigations in a row.
            _ = EnsureAndNavigateWebView(SplitWebView, _currentTab.HtmlContent);
        }

        // ====================================================================
        // File I/O Operations
        // ====================================================================
        private async void OnOpenFileClick(object sender, RoutedEventArgs e)
        {
            await OpenFileAsync();
        }

        private async Task OpenFileAsync(string? specificPath = null)
        {
            try
            {
                string? filePath = specificPath ?? await _fileService.PickMarkdownFileAsync();
                if (string.IsNullOrEmpty(filePath)) return;

                // Check if already open in another tab
                var existingTab = _tabs.FirstOrDefault(t => string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
                if (existingTab != null)
                {
                    DocTabView.SelectedItem = existingTab;
                    return;
                }

                string content = await _fileService.ReadFileAsync(filePath);
                CreateNewTab(filePath, content, Path.GetFileName(filePath));
            }
            catch (Exception ex)
            {
                ShowMessageDialog("Ошибка открытия файла", ex.Message);
            }
        }

        private async void OnSaveFileClick(object sender, RoutedEventArgs e)
        {
            await SaveFileAsync();
        }

        private async Task SaveFileAsync()
        {
            if (_currentTab == null) return;

            try
            {
                string? savePath = _currentTab.FilePath;
                if (string.IsNullOrEmpty(savePath))
                {
                    // An untitled tab asks for a path once; after that the chosen path and file
                    // name stay on the tab so later saves write straight to it.
                    savePath = await _fileService.PickSaveMarkdownFileAsync(_currentTab.Title);
                    if (string.IsNullOrEmpty(savePath)) return;
                    _currentTab.FilePath = savePath;
                    _currentTab.Title = Path.GetFileName(savePath);
                }

                await _fileService.WriteFileAsync(savePath, _currentTab.RawMarkdown);
                // IsModified is cleared only after the write succeeds; a failed write leaves it
                // set and shows an error.
                _currentTab.IsModified = false;
                UpdateStatusBar(_currentTab);
            }
            catch (Exception ex)
            {
                ShowMessageDialog("Ошибка сохранения", ex.Message);
            }
        }

        private async void OnExportHtmlClick(object sender, RoutedEventArgs e)
        {
            if (_currentTab == null) return;

            try
            {
                string defaultName = Path.GetFileNameWithoutExtension(_currentTab.Title) + ".html";
                string? savePath = await _fileService.PickSaveHtmlFileAsync(defaultName);
                if (string.IsNullOrEmpty(savePath)) return;

                // The exported file is the HTML already held by the tab, rendered with the theme
                // in effect at the last parse.
                await _fileService.WriteFileAsync(savePath, _currentTab.HtmlContent);
            }
            catch (Exception ex)
            {
                ShowMessageDialog("Ошибка экспорта", ex.Message);
            }
        }

        private async void OnPrintClick(object sender, RoutedEventArgs e)
        {
            await PrintDocumentAsync();
        }

        private async Task PrintDocumentAsync()
        {
            try
            {
                if (_currentTab?.ViewMode == DocumentViewMode.Reader)
                {
                    await MarkdownWebView.EnsureCoreWebView2Async();
                    await MarkdownWebView.ExecuteScriptAsync("window.print()");
                }
                else if (_currentTab?.ViewMode == DocumentViewMode.Split)
                {
                    await SplitWebView.EnsureCoreWebView2Async();
                    await SplitWebView.ExecuteScriptAsync("window.print()");
                }
                else
                {
                    await MarkdownWebView.EnsureCoreWebView2Async();
                    await MarkdownWebView.ExecuteScriptAsync("window.print()");
                }
            }
            catch (Exception ex)
            {
                ShowMessageDialog("Ошибка печати", ex.Message);
            }
        }

        // ====================================================================
        // Refresh & Zoom Events
        // ====================================================================
        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            RefreshCurrentDocument();
        }

        private void RefreshCurrentDocument()
        {
            if (_currentTab == null) return;
            UpdateParsedContent(_currentTab);
            RenderCurrentTabHtml();
            UpdateStatusBar(_currentTab);
            UpdateTocPanel(_currentTab);
        }

        private void OnZoomInClick(object sender, RoutedEventArgs e) => AdjustZoom(0.1);
        private void OnZoomOutClick(object sender, RoutedEventArgs e) => AdjustZoom(-0.1);
        private void OnZoomResetClick(object sender, RoutedEventArgs e) => ResetZoom();

        private async void AdjustZoom(double delta)
        {
            if (_currentTab == null) return;

            // Rounding to two decimals stops repeated 0.1 steps from drifting, for example 1.0 +
            // 0.1 + 0.1 gives 1.2 rather than 1.2000000000000002; the clamp then keeps the factor
            // between 0.5 and 3.0.
            double newZoom = Math.Round(_currentTab.ZoomFactor + delta, 2);
            newZoom = Math.Clamp(newZoom, 0.5, 3.0);
            _currentTab.ZoomFactor = newZoom;
            UpdateStatusBar(_currentTab);

            // Zoom is only pushed to the visible web view; the other view receives the stored
            // factor the next time it is rendered.
            string scaleScript = $"document.body.style.zoom = '{newZoom.ToString(System.Globalization.CultureInfo.InvariantCulture)}'";
            try
            {
                if (_currentTab.ViewMode == DocumentViewMode.Reader)
                {
                    await MarkdownWebView.ExecuteScriptAsync(scaleScript);
                }
                else if (_currentTab.ViewMode == DocumentViewMode.Split)
                {
                    await SplitWebView.ExecuteScriptAsync(scaleScript);
                }
            }
            catch { }
        }

        private async void ResetZoom()
        {
            if (_currentTab == null) return;
            _currentTab.ZoomFactor = 1.0;
            UpdateStatusBar(_currentTab);

            string scaleScript = "document.body.style.zoom = '1.0'";
            try
            {
                if (_currentTab.ViewMode == DocumentViewMode.Reader)
                {
                    await MarkdownWebView.ExecuteScriptAsync(scaleScript);
                }
                else if (_currentTab.ViewMode == DocumentViewMode.Split)
                {
                    await SplitWebView.ExecuteScriptAsync(scaleScript);
                }
            }
            catch { }
        }

        // ====================================================================
        // Theme Management
        // ====================================================================
        private void OnLightThemeClick(object sender, RoutedEventArgs e) => SetAppTheme(ElementTheme.Light);
        private void OnDarkThemeClick(object sender, RoutedEventArgs e) => SetAppTheme(ElementTheme.Dark);
        private void OnSystemThemeClick(object sender, RoutedEventArgs e) => SetAppTheme(ElementTheme.Default);

        private async void SetAppTheme(ElementTheme theme)
        {
            _currentTheme = theme;
            
            // Apply to all standard WinUI controls
            if (Content is FrameworkElement rootElement)
            {
                // Setting RequestedTheme on the root content changes the theme for every WinUI
                // control beneath it.
                rootElement.RequestedTheme = theme;
            }

            // Switch the theme inside the rendered pages
            string currentThemeStr = GetCurrentThemeString();
            try
            {
                string themeScript = $"setTheme('{currentThemeStr}')";
                await MarkdownWebView.ExecuteScriptAsync(themeScript);
                await SplitWebView.ExecuteScriptAsync(themeScript);
            }
            catch { }

            // Re-generate HTML for code highlights in every tab, so a tab switched to later
            // renders with the new theme
            foreach (var tab in _tabs)
            {
                UpdateParsedContent(tab);
            }
        }

        private string GetCurrentThemeString()
        {
            return _currentTheme switch
            {
                ElementTheme.Light => "light",
                ElementTheme.Dark => "dark",
                _ => "system"
            };
        }

        // ====================================================================
        // Window Actions
        // ====================================================================
        private void ToggleFullScreen()
        {
            var presenter = AppWindow.Presenter;
            if (presenter == null) return;

            // The flag tracks the presenter this method last set, so a full screen exited by other
            // means leaves it out of step until the next toggle.
            _isFullScreen = !_isFullScreen;
            if (_isFullScreen)
            {
                AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            }
            else
            {
                AppWindow.SetPresenter(AppWindowPresenterKind.Default);
            }
        }

        // ====================================================================
        // Drag and Drop
        // ====================================================================
        private void OnWindowDragOver(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
                e.DragUIOverride.Caption = "Открыть в Markdown Reader";
                e.DragUIOverride.IsContentVisible = true;
                e.DragUIOverride.IsCaptionVisible = true;
            }
        }

        private async void OnWindowDrop(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                foreach (var item in items)
                {
                    // Dropped items are filtered by extension, so only .md, .markdown and .txt
                    // files open; folders and other files are ignored.
                    if (item is StorageFile file && 
                        (file.FileType.Equals(".md", StringComparison.OrdinalIgnoreCase) ||
                         file.FileType.Equals(".markdown", StringComparison.OrdinalIgnoreCase) ||
                         file.FileType.Equals(".txt", StringComparison.OrdinalIgnoreCase)))
                    {
                        await OpenFileAsync(file.Path);
                    }
                }
            }
        }

        // ====================================================================
        // Associations Dialog
        // ====================================================================
        /// <summary>
        /// Открывает диалог управления ассоциациями файлов (.md и др.)
        /// </summary>
        private async void OnAssociationSettingsClick(object sender, RoutedEventArgs e)
        {
            bool isAssociated = AssociationService.IsAssociated();
            string statusText = isAssociated
                ? "✔ Программа зарегистрирована по умолчанию для открытия файлов .md."
                : "ℹ Программа еще не установлена по умолчанию для файлов Markdown.";

            var dialog = new ContentDialog
            {
                Title = "Ассоциация файлов Markdown (.md, .markdown)",
                PrimaryButtonText = "Установить по умолчанию",
                SecondaryButtonText = "Параметры Windows",
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.Content.XamlRoot
            };

            var contentPanel = new StackPanel { Spacing = 12 };
            contentPanel.Children.Add(new TextBlock
            {
                Text = statusText,
                FontSize = 13,
                FontWeight = isAssociated ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Foreground = isAssociated ? (Brush)Application.Current.Resources["Win10AccentBrush"] : (Brush)Application.Current.Resources["Win10TextPrimary"]
            });

            contentPanel.Children.Add(new TextBlock
            {
                Text = "После нажатия кнопки «Установить по умолчанию» файлы с расширениями .md, .markdown и .mdown будут открываться в этом приложении при двойном клике в Проводнике Windows.",
                FontSize = 12,
                Foreground = (Brush)Application.Current.Resources["Win10TextSecondary"],
                TextWrapping = TextWrapping.Wrap
            });

            var unregisterBtn = new Button
            {
                Content = "Сбросить ассоциации файлов",
                Style = (Style)Application.Current.Resources["Win10FlatButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // This button closes the dialog itself, so ShowAsync then returns None and neither
            // Primary nor Secondary branch runs; its message waits for the dialog to close.
            unregisterBtn.Click += (s, args) =>
            {
                AssociationService.UnregisterAssociations();
                dialog.Hide();
                ShowMessageDialog("Сброс ассоциаций", "Ассоциации для файлов Markdown были сброшены.");
            };
            contentPanel.Children.Add(unregisterBtn);

            dialog.Content = contentPanel;

            var result = await ShowDialogAsync(dialog);
            if (result == ContentDialogResult.Primary)
            {
                bool success = AssociationService.RegisterAssociations();
                if (success)
                {
                    ShowMessageDialog("Успешно", "Markdown Reader успешно зарегистрирован по умолчанию для открытия файлов .md, .markdown, .mdown!");
                }
                else
                {
                    ShowMessageDialog("Ошибка", "Не удалось записать ассоциации в реестр Windows.");
                }
            }
            else if (result == ContentDialogResult.Secondary)
            {
                // Пытаемся зарегистрировать ассоциации и переходим к прямой настройке МД как программы по умолчанию
                AssociationService.RegisterAssociations(); // Резервная запись в реестр
                AssociationService.OpenWindowsDefaultAppsSettings(); // Переход к "Приложения по умолчанию"
            }
        }

        // ====================================================================
        // Helper Methods
        // ====================================================================
        private async void ShowMessageDialog(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = this.Content.XamlRoot
            };
            await ShowDialogAsync(dialog);
        }

        private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
        {
            await _dialogGate.WaitAsync();
            try
            {
                return await dialog.ShowAsync();
            }
            finally
            {
                _dialogGate.Release();
            }
        }
    }
}
