using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

/// <summary>
/// The trial's saved state (SyncSession: first-seen time, last-seen time, per-item counts): a
/// JSON file in the add-in's folder under the user's application data, one record per machine
/// id. Load answers null when this machine has no record; date texts come back as DateTime.
/// </summary>
internal sealed class ConfigStore
{
    private readonly string sessionId;
    private readonly string filePath;

    internal ConfigStore(string sessionId, string name)
    {
        this.sessionId = sessionId ?? string.Empty;
        this.filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.Get(-281336764), name);
    }

    internal Dictionary<string, object> Load()
    {
        Dictionary<string, Dictionary<string, object>> all = ReadAll();
        if (all == null || !all.TryGetValue(sessionId, out Dictionary<string, object> fields) || fields == null)
        {
            return null;
        }
        Dictionary<string, object> result = new Dictionary<string, object>();
        foreach (KeyValuePair<string, object> pair in fields)
        {
            object value = pair.Value;
            if (value is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                value = date;
            }
            result[pair.Key] = value;
        }
        return result;
    }

    internal bool SaveAll(Dictionary<string, object> fields)
    {
        try
        {
            Dictionary<string, Dictionary<string, object>> all = ReadAll() ?? new Dictionary<string, Dictionary<string, object>>();
            all[sessionId] = fields;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, JsonConvert.SerializeObject(all, Formatting.Indented));
            return true;
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("ConfigStore.SaveAll: " + ex.Message);
            return false;
        }
    }

    private Dictionary<string, Dictionary<string, object>> ReadAll()
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            JsonSerializerSettings settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(filePath), settings);
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("ConfigStore.Load: " + ex.Message);
            return null;
        }
    }
}
