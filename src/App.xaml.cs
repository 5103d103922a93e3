using System;
using System.Linq;
using Microsoft.UI.Xaml;
using MarkdownReaderWin10.Services;

namespace MarkdownReaderWin10
{
    public partial class App : Application
    {
        private Window? _window;

        public App()
        {
            InitializeComponent();
        }

        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            // The first command-line entry is the program itself; the rest are the files to open.
            string[] fileArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();

            // A second start hands its files to the running instance and exits without a window.
            if (!SingleInstanceService.TryAcquireSingleInstance())
            {
                await SingleInstanceService.SendArgsToExistingInstanceAsync(fileArgs);
                Exit();
                return;
            }

            SingleInstanceService.StartIpcServer();
            _window = new MainWindow(fileArgs);
            _window.Closed += (sender, e) => SingleInstanceService.Release();
            _window.Activate();
        }
    }
}
