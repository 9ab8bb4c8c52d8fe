using System.Diagnostics;
using System.Text;
using SyreVia.Desktop.Models;
using SyreVia.Desktop.Native;

namespace SyreVia.Tests;

/// <summary>Job 2, and the settings and file-packet rules the other jobs rest on.</summary>
public sealed class RulesTests : TestBase
{
    [Fact]
    public void CapturePreviews_WritesBothPicturesAndExits()
    {
        var dir = Path.Combine(Home, "previews");
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyreVia.exe");
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --capture-previews \"{dir}\"") { UseShellExecute = false })!;
        Assert.True(process.WaitForExit(60000));
        using var main = new Bitmap(Path.Combine(dir, "syrevia_main_enhanced.png"));
        using var confirm = new Bitmap(Path.Combine(dir, "syrevia_confirm_enhanced.png"));
        Assert.Equal(new Size(736, 456), main.Size);
        Assert.Equal(new Size(400, 290), confirm.Size);
    }

    [Fact]
    public void Settings_UnreadableFileGetsANewDeskIdThatIsKept_AndIdsFormatOnlyAtNineDigits()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SyreViaConfig.SettingsPath)!);
        File.WriteAllText(SyreViaConfig.SettingsPath, "{ not json");
        var deskId = SyreViaConfig.LoadOrCreate().DeskId;
        Assert.Matches(@"^\d{9}$", deskId);
        Assert.Equal(deskId, SyreViaConfig.LoadOrCreate().DeskId);
        Assert.Equal("123 456 789", SyreViaConfig.FormatDeskId("123-456-789"));
        Assert.Equal("12345", SyreViaConfig.FormatDeskId("12 345"));
    }

    [Fact]
    public void FilePacket_RoundTrips_AndBrokenPacketsAreRefused()
    {
        var packet = Win32Engine.EncodeFilePacket("résumé.txt", Encoding.UTF8.GetBytes("data"));
        Assert.Equal(2, packet[0]);
        var (name, data) = Win32Engine.DecodeFilePacket(packet);
        Assert.Equal(("résumé.txt", "data"), (name, Encoding.UTF8.GetString(data)));

        Assert.Throws<InvalidDataException>(() => Win32Engine.DecodeFilePacket(packet.Take(8).ToArray()));
        packet[0] = 1;
        Assert.Throws<InvalidDataException>(() => Win32Engine.DecodeFilePacket(packet));
    }
}
