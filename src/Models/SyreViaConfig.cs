using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyreVia.Desktop.Network;

namespace SyreVia.Desktop.Models;

/// <summary>A partner computer kept in the Saved Computers list.</summary>
public sealed class SavedClientDesk
{
    public string Name { get; set; } = string.Empty;
    public string DeskId { get; set; } = string.Empty;
    public string SavedPassword { get; set; } = string.Empty;
}

/// <summary>The settings file: this computer's Desk ID, the fixed password and the saved computers.</summary>
public sealed class SyreViaConfig
{
    public static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyreVia", "settings.json");

    public string DeskId { get; set; } = string.Empty;
    public bool EnableUnattendedAccess { get; set; }
    public string UnattendedPassword { get; set; } = string.Empty;
    public bool RequireManualConfirmation { get; set; } = true;
    public string PreferredRelayUrl { get; set; } = EmbeddedLocalRelayServer.DefaultLocalUrl;
    public List<SavedClientDesk> AddressBook { get; set; } = new();

    /// <summary>Reads the settings file; a missing or unreadable one is created anew with a new Desk ID.</summary>
    public static SyreViaConfig LoadOrCreate()
    {
        SyreViaConfig? config = null;
        try
        {
            if (File.Exists(SettingsPath))
            {
                config = JsonSerializer.Deserialize<SyreViaConfig>(File.ReadAllText(SettingsPath));
            }
        }
        catch (JsonException) { }

        if (config == null || config.DeskId.Length != 9 || !config.DeskId.All(char.IsDigit))
        {
            config ??= new SyreViaConfig();
            config.DeskId = GenerateRandomPassword(9);
            config.Save();
        }
        return config;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>A string of random decimal digits from the cryptographic generator.</summary>
    public static string GenerateRandomPassword(int length)
    {
        using var rng = RandomNumberGenerator.Create();
        var digits = new StringBuilder(length);
        var one = new byte[1];
        while (digits.Length < length)
        {
            rng.GetBytes(one);
            // Bytes from 250 up are dropped so that each digit is equally likely.
            if (one[0] < 250)
            {
                digits.Append((char)('0' + one[0] % 10));
            }
        }
        return digits.ToString();
    }

    /// <summary>Shows a 9-digit Desk ID in groups of three: "123 456 789".</summary>
    public static string FormatDeskId(string deskId)
    {
        var digits = new string((deskId ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length == 9 ? $"{digits.Substring(0, 3)} {digits.Substring(3, 3)} {digits.Substring(6)}" : digits;
    }
}
