using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;

namespace SyreVia.Desktop.Native;

/// <summary>
/// The operating-system side of a session: the clipboard (text and copied files), the received-files
/// folder, the file packet format, and the user32 input calls that replay a viewer's mouse and keys.
/// </summary>
public static class Win32Engine
{
    public const byte FilePacketType = 2;

    private const uint MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseRightDown = 0x0008, MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020, MouseMiddleUp = 0x0040, MouseWheel = 0x0800, KeyUp = 0x0002;

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    /// <summary>Puts text on the clipboard; with autoPaste it then presses Ctrl+V into the focused window.</summary>
    public static void SetClipboardTextSafe(string text, bool autoPaste = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        RunOnStaThread(() => { Clipboard.SetText(text); return true; });
        if (autoPaste)
        {
            PressKeyCombination(Keys.ControlKey, Keys.V);
        }
    }

    public static string GetClipboardTextSafe() =>
        RunOnStaThread(() => Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty) ?? string.Empty;

    public static List<string> GetClipboardCopiedFilesSafe() =>
        RunOnStaThread(() => Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToList() : null) ?? new List<string>();

    public static string GetReceivedFilesDirectory()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyreVia_Received");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>[2][name length, 4 bytes little-endian][UTF-8 name][file bytes].</summary>
    public static byte[] EncodeFilePacket(string fileName, byte[] data)
    {
        var name = Encoding.UTF8.GetBytes(fileName);
        var packet = new byte[1 + 4 + name.Length + data.Length];
        packet[0] = FilePacketType;
        BitConverter.GetBytes(name.Length).CopyTo(packet, 1);
        name.CopyTo(packet, 5);
        data.CopyTo(packet, 5 + name.Length);
        return packet;
    }

    /// <summary>Reads a whole packet made by <see cref="EncodeFilePacket"/>, type byte included.</summary>
    public static (string FileName, byte[] Data) DecodeFilePacket(byte[] payload)
    {
        if (payload.Length < 5 || payload[0] != FilePacketType)
        {
            throw new InvalidDataException("Not a file packet.");
        }
        int nameLength = BitConverter.ToInt32(payload, 1);
        if (nameLength < 0 || nameLength > payload.Length - 5)
        {
            throw new InvalidDataException("The file name runs past the packet.");
        }
        var name = Encoding.UTF8.GetString(payload, 5, nameLength);
        var data = new byte[payload.Length - 5 - nameLength];
        Array.Copy(payload, 5 + nameLength, data, 0, data.Length);
        return (name, data);
    }

    /// <summary>Saves a received file in the received-files folder and puts it on the clipboard as a copied file.</summary>
    public static string SaveFileAndSetToWindowsClipboard(string fileName, byte[] data)
    {
        // Only the name is kept, so a sender can't write outside the received-files folder.
        var path = Path.Combine(GetReceivedFilesDirectory(), Path.GetFileName(fileName));
        File.WriteAllBytes(path, data);
        RunOnStaThread(() => { Clipboard.SetFileDropList(new StringCollection { path }); return true; });
        return path;
    }

    /// <summary>Replays a viewer's mouse message; nx and ny are 0..1 of the primary screen.</summary>
    public static void ApplyMouse(string action, double nx, double ny, string button, int delta)
    {
        var bounds = Screen.PrimaryScreen.Bounds;
        SetCursorPos(bounds.Left + (int)Math.Round(nx * (bounds.Width - 1)), bounds.Top + (int)Math.Round(ny * (bounds.Height - 1)));
        var (down, up) = button switch
        {
            "right" => (MouseRightDown, MouseRightUp),
            "middle" => (MouseMiddleDown, MouseMiddleUp),
            _ => (MouseLeftDown, MouseLeftUp)
        };
        switch (action)
        {
            case "down": mouse_event(down, 0, 0, 0, UIntPtr.Zero); break;
            case "up": mouse_event(up, 0, 0, 0, UIntPtr.Zero); break;
            case "wheel": mouse_event(MouseWheel, 0, 0, delta, UIntPtr.Zero); break;
        }
    }

    public static void ApplyKey(int keyCode, bool isDown) => keybd_event((byte)keyCode, 0, isDown ? 0 : KeyUp, UIntPtr.Zero);

    /// <summary>Plays one of the viewer's named shortcuts; an unknown name does nothing.</summary>
    public static void PlayShortcut(string action)
    {
        switch (action)
        {
            case "TaskManager": PressKeyCombination(Keys.ControlKey, Keys.ShiftKey, Keys.Escape); break;
            case "ShowDesktop": PressKeyCombination(Keys.LWin, Keys.D); break;
            case "RunDialog": PressKeyCombination(Keys.LWin, Keys.R); break;
            case "AltF4": PressKeyCombination(Keys.Menu, Keys.F4); break;
            case "CtrlC": PressKeyCombination(Keys.ControlKey, Keys.C); break;
        }
    }

    private static void PressKeyCombination(params Keys[] keys)
    {
        foreach (var key in keys)
        {
            ApplyKey((int)key, true);
        }
        foreach (var key in Enumerable.Reverse(keys))
        {
            ApplyKey((int)key, false);
        }
    }

    /// <summary>The clipboard needs an STA thread; work from any other thread runs on a new one.</summary>
    private static T? RunOnStaThread<T>(Func<T> work)
    {
        T? result = default;
        void Guarded()
        {
            try { result = work(); }
            catch (Exception) { }
        }
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            Guarded();
            return result;
        }
        var thread = new Thread(Guarded);
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }
}
