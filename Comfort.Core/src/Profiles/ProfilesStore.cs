/*
 * Stores car profiles as indented JSON files in one folder, one file per profile, named from the
 * sanitized profile name plus the first eight characters of its id. LoadAll reads every .json file
 * and skips any that cannot be read or parsed. Save writes the file and records its path on the
 * profile, so a later save after a rename can remove the old file. Delete and Import find profiles
 * by that recorded path or by id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Comfort.Core.Profiles;

public static class ProfilesStore
{
    /// <summary>Папка профилей. По умолчанию — <c>AppDataPaths.UserData("profiles")</c>, но харнессу можно задать временную папку.</summary>
    public static string ProfilesDir { get; set; } =
        AppDataPaths.UserData("profiles");

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Replaces each invalid file-name character with '_', trims spaces and dots, and caps the
    /// result at 60 characters; for example "a/b." becomes "a_b". A blank name, or one that is
    /// blank after cleaning, becomes "profile".
    /// </summary>
    private static string SanitizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "profile";
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        safe = safe.Trim().Trim('.');
        if (safe.Length > 60)
            safe = safe.Substring(0, 60);
        return string.IsNullOrWhiteSpace(safe) ? "profile" : safe;
    }

    private static string GetFileName(CarProfile profile)
    {
        var safe = SanitizeName(profile.Name);
        // An id shorter than eight characters is used whole.
        var idPart = profile.Id.Length >= 8 ? profile.Id.Substring(0, 8) : profile.Id;
        return $"{safe}_{idPart}.json";
    }

    public static System.Collections.Generic.List<CarProfile> LoadAll()
    {
        var list = new System.Collections.Generic.List<CarProfile>();
        if (!Directory.Exists(ProfilesDir))
            return list;
        foreach (var file in Directory.GetFiles(ProfilesDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var profile = JsonSerializer.Deserialize<CarProfile>(json, _jsonOpts);
                if (profile != null)
                {
                    // The recorded path lets Save find the old file after a rename and lets Delete
                    // target this exact file.
                    profile.CurrentFilePath = file;
                    list.Add(profile);
                }
            }
            catch
            {
                // Ignore unreadable/corrupted profiles.
            }
        }
        // Sorts by name, ignoring case, so the list order does not depend on file order.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    public static void Save(CarProfile profile)
    {
        Directory.CreateDirectory(ProfilesDir);
        // Set before serializing, so the written JSON holds the new time.
        profile.UpdatedAt = DateTime.Now;
        var fileName = GetFileName(profile);
        var path = Path.Combine(ProfilesDir, fileName);
        // A renamed profile maps to a new file name, so the file it was last loaded from or saved
        // to is removed; a failed delete is ignored.
        if (!string.IsNullOrEmpty(profile.CurrentFilePath) &&
            !string.Equals(profile.CurrentFilePath, path, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(profile.CurrentFilePath))
        {
            try { File.Delete(profile.CurrentFilePath); } catch { }
        }
        var json = JsonSerializer.Serialize(profile, _jsonOpts);
        File.WriteAllText(path, json);
        profile.CurrentFilePath = path;
    }

    public static void Delete(CarProfile profile)
    {
        var path = profile.CurrentFilePath;
        if (string.IsNullOrEmpty(path))
            path = Path.Combine(ProfilesDir, GetFileName(profile));
        if (File.Exists(path))
            File.Delete(path);
        // Also removes a file named only by the id, when that differs from the path already
        // handled.
        var oldPath = Path.Combine(ProfilesDir, profile.Id + ".json");
        if (!string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase) && File.Exists(oldPath))
            File.Delete(oldPath);
    }

    public static (CarProfile profile, bool existsById) Import(string filePath)
    {
        var json = File.ReadAllText(filePath);
        var imported = JsonSerializer.Deserialize<CarProfile>(json, _jsonOpts)
            ?? throw new System.InvalidOperationException("Файл не является профилем.");
        // existsById is true when any stored profile has the same id; the imported profile is not
        // saved here.
        var existing = System.Linq.Enumerable.FirstOrDefault(LoadAll(), x => x.Id == imported.Id);
        return (imported, existing != null);
    }
}
