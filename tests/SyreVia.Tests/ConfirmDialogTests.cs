using SyreVia.Desktop.UI;

namespace SyreVia.Tests;

/// <summary>Job 7: the incoming-session confirmation dialog.</summary>
public sealed class ConfirmDialogTests : TestBase
{
    private static IncomingSessionConfirmDialog Open(int seconds) => Ui.Start(() =>
    {
        var dialog = new IncomingSessionConfirmDialog("Support Tech", "123 456 789");
        typeof(IncomingSessionConfirmDialog).GetField("_secondsRemaining", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(dialog, seconds);
        return dialog;
    });

    private static void Untick(Form dialog, string text) =>
        Ui.Do(dialog, () => Ui.All(dialog).OfType<CheckBox>().First(c => c.Text.StartsWith(text)).Checked = false);

    [Theory]
    [InlineData("Accept", true)]
    [InlineData("Reject", false)]
    [InlineData("✕", false)]
    public void Buttons_CloseWithTheirAnswer_AndAcceptTakesThePermissions(string button, bool accepted)
    {
        var dialog = Open(30);
        Untick(dialog, "Allow File");
        Ui.Do(dialog, () => Ui.All(dialog).OfType<Button>().First(b => b.Text.StartsWith(button)).PerformClick());
        Assert.True(WaitFor(() => dialog.IsDisposed));
        Assert.Equal(accepted, dialog.Accepted);
        Assert.Equal(accepted ? DialogResult.OK : DialogResult.Cancel, dialog.DialogResult);
        Assert.Equal(!accepted, dialog.AllowClipboardAndFilePaste);
        Assert.True(dialog.AllowMouseAndKeyboard);
    }

    [Fact]
    public void Countdown_ShowsSecondsLeft_ThenAcceptsWithTheTickedPermissions()
    {
        var dialog = Open(2);
        Untick(dialog, "Allow Mouse");
        var accept = Ui.Get(dialog, () => Ui.All(dialog).OfType<Button>().First(b => b.Text.StartsWith("Accept")));
        Assert.True(WaitFor(() => dialog.IsDisposed || Ui.Get(dialog, () => accept.Text) == "Accept (1s)", 3000));
        Assert.True(WaitFor(() => dialog.IsDisposed, 3000));
        Assert.True(dialog.Accepted);
        Assert.False(dialog.AllowMouseAndKeyboard);
        Assert.True(dialog.AllowClipboardAndFilePaste);
    }
}
