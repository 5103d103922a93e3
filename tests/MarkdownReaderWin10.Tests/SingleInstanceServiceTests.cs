/*
 * Runs both sides of the single-instance handoff in one process: the first acquire succeeds, a
 * second fails, and sent paths arrive through the event.
 */
using MarkdownReaderWin10.Services;
using Xunit;

namespace MarkdownReaderWin10.Tests;

public class SingleInstanceServiceTests
{
    [Fact]
    public async Task SecondStartHandsItsFilesToTheFirst()
    {
        // Continuations run asynchronously, so setting the result in the handler does not run the
        // rest of the test inline.
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string[]> handler = files => received.TrySetResult(files);
        SingleInstanceService.FileOpenedInExistingInstance += handler;
        try
        {
            Assert.True(SingleInstanceService.TryAcquireSingleInstance());
            Assert.False(SingleInstanceService.TryAcquireSingleInstance());

            SingleInstanceService.StartIpcServer();
            // A path containing a space checks that each argument arrives intact.
            string[] paths = [@"C:\Docs\My notes.md", @"C:\Docs\readme.md"];
            await SingleInstanceService.SendArgsToExistingInstanceAsync(paths);

            Assert.Equal(paths, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Unsubscribing and releasing in finally keep the static state from leaking into other
            // tests.
            SingleInstanceService.FileOpenedInExistingInstance -= handler;
            SingleInstanceService.Release();
        }
    }
}
