/*
 * Reads and writes the client's settings as indented JSON in Settings.json beside the executable.
 * Load returns ClientSettings.Default when the file is missing, unreadable or malformed, and
 * otherwise passes the result through Normalize, which swaps out-of-range values for defaults or
 * null. Save writes to a uniquely named temporary file and moves it into place while holding a
 * named mutex derived from the target path, so saves to one file within a session run one at a
 * time.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PrivoRa.Client;

internal static class ClientSettingsStore
{
    /// <summary>
    /// Resolved once from the application base directory, so the location does not depend on the
    /// current working directory.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "Settings.json");

    public static ClientSettings Load()
    {
        return Load(FilePath);
    }

    internal static ClientSettings Load(string filePath)
    {
        if (!File.Exists(filePath))
            return ClientSettings.Default;

        try
        {
            // Sharing ReadWrite and Delete lets a read proceed while another process has the file
            // open or is replacing it during a save.
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var settings = JsonSerializer.Deserialize<ClientSettings>(stream);
            // A file containing the JSON literal null deserialises to null, which also yields the
            // defaults.
            return settings is null ? ClientSettings.Default : Normalize(settings);
        }
        catch (IOException)
        {
            return ClientSettings.Default;
        }
        catch (JsonException)
        {
            return ClientSettings.Default;
        }
    }

    public static void Save(ClientSettings settings)
    {
        Save(settings, FilePath);
    }

    internal static void Save(ClientSettings settings, string filePath)
    {
        // Hashing the uppercased full path gives a fixed-length hex name with no path separators,
        // and different casings or relative spellings of one path map to the same mutex.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(filePath).ToUpperInvariant())));
        // The Local prefix limits the mutex to the current session.
        using var mutex = new Mutex(false, @"Local\PrivoRa.Settings." + hash);
        try
        {
            // An AbandonedMutexException still grants ownership, so the save carries on after a
            // previous holder exited without releasing.
            mutex.WaitOne();
        }
        catch (AbandonedMutexException)
        {
        }

        // A fresh GUID per call keeps concurrent writers off each other's temporary file.
        var temporaryPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            // File.Replace swaps the existing file in one step; Move covers the first save, when
            // there is nothing to replace.
            if (File.Exists(filePath))
                File.Replace(temporaryPath, filePath, null);
            else
                File.Move(temporaryPath, filePath);
        }
        finally
        {
            try
            {
                // After a successful replace or move the temporary file no longer exists, so this
                // only removes leftovers from a failed write.
                File.Delete(temporaryPath);
            }
            finally
            {
                // Release sits in an inner finally so the mutex is freed even if the cleanup
                // delete throws.
                mutex.ReleaseMutex();
            }
        }
    }

    private static ClientSettings Normalize(ClientSettings settings)
    {
        var defaults = ClientSettings.Default;
        // Held in a local so the pattern below can bind it and pass its size to the BeltWindow
        // check.
        var beltLayout = settings.BeltLayout;
        // Fields are checked independently and unlisted ones are kept as loaded; for example a
        // MiniMapLayout 700 wide exceeds its 600 maximum and becomes null, a port of 70000 falls
        // back to 7000, and controller layouts lose negative keys, with a missing dictionary
        // treated as empty.
        return settings with
        {
            WindowMode = Enum.IsDefined(settings.WindowMode) ? settings.WindowMode : defaults.WindowMode,
            SceneScaling = Enum.IsDefined(settings.SceneScaling) ? settings.SceneScaling : defaults.SceneScaling,
            MusicVolume = NormalizeVolume(settings.MusicVolume, defaults.MusicVolume),
            SystemSoundsVolume = NormalizeVolume(settings.SystemSoundsVolume, defaults.SystemSoundsVolume),
            MonsterEffectsVolume = NormalizeVolume(settings.MonsterEffectsVolume, defaults.MonsterEffectsVolume),
            PlayerEffectsVolume = NormalizeVolume(settings.PlayerEffectsVolume, defaults.PlayerEffectsVolume),
            Language = Enum.IsDefined(settings.Language) ? settings.Language : defaults.Language,
            FrameRate = Enum.IsDefined(settings.FrameRate) ? settings.FrameRate : defaults.FrameRate,
            Resolution = Enum.IsDefined(settings.Resolution) ? settings.Resolution : defaults.Resolution,
            ServerAddress = NormalizeServerAddress(settings.ServerAddress),
            ServerPort = settings.ServerPort is >= 0 and <= 65535 ? settings.ServerPort : 7000,
            KeyBindings = ClientShortcutCatalog.Normalize(settings.KeyBindings),
            ControllerLayouts = (settings.ControllerLayouts ?? new Dictionary<long, ControllerBinding[]>())
                .Where(pair => pair.Key >= 0)
                .ToDictionary(pair => pair.Key, pair => ControllerBindingCatalog.Normalize(pair.Value)),
            MiniMapLayout = IsValid(settings.MiniMapLayout, 200f, 600f, 200f, 600f) ? settings.MiniMapLayout : null,
            MainViewLayout = IsValid(settings.MainViewLayout, 264f, 264f, 84f, 84f) ? settings.MainViewLayout : null,
            MonsterTargetLayout = IsValid(settings.MonsterTargetLayout, 264f, 264f, 52f, 148f) ? settings.MonsterTargetLayout : null,
            BeltLayout = IsValid(beltLayout, 64f, 424f, 50f, 410f)
                && beltLayout is { } belt
                && World.BeltWindow.IsSupportedSize(belt.Width, belt.Height)
                    ? beltLayout
                    : null,
            MagicBarLayout = IsValid(settings.MagicBarLayout, 504f, 504f, 50f, 50f) ? settings.MagicBarLayout : null,
            InventoryLayout = IsValid(settings.InventoryLayout, 372f, 372f, 360f, 360f) ? settings.InventoryLayout : null,
            EquipmentLayout = IsValid(settings.EquipmentLayout, 323f, 323f, 457f, 457f) ? settings.EquipmentLayout : null,
            StorageLayout = IsValid(settings.StorageLayout, 366f, 366f, 360f, 360f) ? settings.StorageLayout : null,
            BestiaryLayout = IsValid(settings.BestiaryLayout, 960f, 1600f, 600f, 1000f) ? settings.BestiaryLayout : null,
            MapWindowLayout = IsValid(settings.MapWindowLayout, 960f, 1600f, 600f, 1000f) ? settings.MapWindowLayout : null,
            MagicWindowLayout = IsValid(settings.MagicWindowLayout, 700f, 700f, 590f, 590f) ? settings.MagicWindowLayout : null,
            ChatOverlayLayout = IsValid(settings.ChatOverlayLayout, 320f, 850f, 170f, 540f) ? settings.ChatOverlayLayout : null
        };
    }

    private static int NormalizeVolume(int volume, int defaultVolume)
    {
        // Bounds are inclusive: 0 and 100 are kept, while -1 or 150 return the default.
        return volume is >= 0 and <= 100 ? volume : defaultVolume;
    }

    private static string? NormalizeServerAddress(string? address)
    {
        // Trimming first makes a whitespace-only address count as empty.
        var trimmed = address?.Trim();
        // CheckHostName returns Unknown for text that is neither a DNS name nor an IP address,
        // such as one containing spaces, and that value is dropped.
        return string.IsNullOrEmpty(trimmed) || Uri.CheckHostName(trimmed) == UriHostNameType.Unknown ? null : trimmed;
    }

    private static bool IsValid(PrivoRa.Client.UserInterface.UiWindowLayout? layout, float minimumWidth, float maximumWidth, float minimumHeight, float maximumHeight)
    {
        // A null layout passes, so null stays null; otherwise positions must be finite fractions
        // from 0 to 1 and sizes finite and within the inclusive bounds, so NaN fails.
        return layout is not { } value
            || float.IsFinite(value.HorizontalPosition)
                && value.HorizontalPosition is >= 0 and <= 1
                && float.IsFinite(value.VerticalPosition) && value.VerticalPosition is >= 0 and <= 1
                && float.IsFinite(value.Width) && value.Width >= minimumWidth && value.Width <= maximumWidth
                && float.IsFinite(value.Height) && value.Height >= minimumHeight && value.Height <= maximumHeight;
    }
}
