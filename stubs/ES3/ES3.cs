// Stand-in for Easy Save 3 (ES3): a key/value store, one JSON file per save file name under ES3.SaveFolder.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class ES3
{
    static string folder;
    // Stand-in only: where save files live (default: the current directory). Files are re-read on every call.
    public static string SaveFolder { get => folder ?? Directory.GetCurrentDirectory(); set => folder = value; }

    static string PathOf(string filePath) => Path.Combine(SaveFolder, filePath);

    static JObject Read(string filePath)
    {
        string path = PathOf(filePath);
        return File.Exists(path) ? JsonConvert.DeserializeObject<JObject>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) : null;
    }

    static void Write(string filePath, JObject data)
    {
        string path = Path.GetFullPath(PathOf(filePath)), temp = path + "." + System.Environment.ProcessId + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(temp, data.ToString(Formatting.Indented));
        File.Move(temp, path, true);
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath)?.ContainsKey(key) == true;

    public static T Load<T>(string key, string filePath)
    {
        JObject data = Read(filePath) ?? throw new FileNotFoundException("File \"" + PathOf(filePath) + "\" could not be found.");
        return data.TryGetValue(key, out JToken value) ? value.ToObject<T>() : throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\".");
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        JObject data = Read(filePath) ?? new JObject();
        // Values are stored as plain JSON under their key, whereas Easy Save 3 wraps each value in
        // an object holding its type and value.
        data[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        Write(filePath, data);
    }

    public static void DeleteKey(string key, string filePath)
    {
        JObject data = Read(filePath);
        if (data != null && data.Remove(key)) Write(filePath, data);
    }
}
