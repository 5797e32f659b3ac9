using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

/// <summary>
/// Where an entered licence key is kept (SyncSession, DeviceCodeDialog): the stamp file at the
/// given path and a copy in the user's registry with the time it was written. Each is read as a
/// key candidate; CommitStamp writes both, and an empty key clears both.
/// </summary>
internal sealed class StampStore
{
    private const string KeyValueName = "Key";
    private const string TimeValueName = "Time";

    private readonly string stampPath;
    private readonly string registryPath;

    internal StampStore(string stampPath)
    {
        this.stampPath = stampPath;
        string name = string.IsNullOrEmpty(stampPath) ? string.Empty : Path.GetFileNameWithoutExtension(stampPath);
        this.registryPath = @"Software\" + Strings.Get(-281336764) + @"\" + name;
    }

    internal string ReadStampValue()
    {
        try
        {
            if (string.IsNullOrEmpty(stampPath) || !File.Exists(stampPath))
            {
                return null;
            }
            string text = File.ReadAllText(stampPath).Trim();
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("StampStore.ReadStampValue: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Active when the stamp holds a key; its date is when the stamp was written.
    /// </summary>
    internal StateRecord ReadStamp()
    {
        string key = ReadStampValue();
        if (key == null)
        {
            return new StateRecord(false, null);
        }
        DateTime? written = null;
        try
        {
            written = File.GetLastWriteTime(stampPath);
        }
        catch
        {
        }
        return new StateRecord(true, key, written);
    }

    internal string ReadRegistryValue()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                string text = key?.GetValue(KeyValueName) as string;
                return string.IsNullOrEmpty(text) ? null : text;
            }
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("StampStore.ReadRegistryValue: " + ex.Message);
            return null;
        }
    }

    internal DateTime? ReadRegistryTimestamp()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                string text = key?.GetValue(TimeValueName) as string;
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime time))
                {
                    return time;
                }
            }
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("StampStore.ReadRegistryTimestamp: " + ex.Message);
        }
        return null;
    }

    internal bool CommitStamp(string value)
    {
        try
        {
            if (string.IsNullOrEmpty(value))
            {
                if (!string.IsNullOrEmpty(stampPath) && File.Exists(stampPath))
                {
                    File.Delete(stampPath);
                }
                Registry.CurrentUser.DeleteSubKeyTree(registryPath, false);
                return true;
            }
            string folder = Path.GetDirectoryName(stampPath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(stampPath, value);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
            {
                key.SetValue(KeyValueName, value);
                key.SetValue(TimeValueName, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            }
            return true;
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("StampStore.CommitStamp: " + ex.Message);
            return false;
        }
    }
}
