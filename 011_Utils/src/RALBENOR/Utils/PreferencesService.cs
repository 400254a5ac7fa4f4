/*
 * Stores objects as XML files and reads them back. Save serializes the object into an in-memory
 * string, then writes it to disk under a shared lock. Load returns a fresh default instance when
 * the file is missing or reading fails. Both public methods log exceptions instead of throwing
 * them.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Serilog;

namespace RALBENOR.Utils;

public static class PreferencesService
{
    private static readonly XmlWriterSettings settings;
    private static readonly object locker;

    public static T Load<T>(string path) where T : class, new()
    {
        // Created first, so a missing file or a caught exception still returns a usable default
        // object.
        T result = new();
        try
        {
            if (!File.Exists(path)) return result;
            result = XMLDeserializeFromFile<T>(path);
            Log.Debug($"Deserialized into file: {path}");
        }
        catch (Exception exception)
        {
            Log.Error($"Error in Load<T> while deserializing {path}||| {exception}");
        }
        return result;
    }

    public static void Save<T>(T obj, string path)
    {
        try
        {
            Log.Debug($"Serializing object into file: {path}");
            XmlSerializeToFile<T>(obj!, path);
        }
        catch (Exception exception)
        {
            Log.Error(exception, $"Error serializing object to file: {path}");
        }
    }

    private static void XmlSerializeToFile<T>(object chestSettings, string path)
    {
        string utf8;
        // Serializes by the type argument T, not by the runtime type of the object passed in.
        var mySerializer = new XmlSerializer(typeof(T));

        var dir = Path.GetDirectoryName(path);
        // A bare file name has an empty directory part, so no directory is created.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir!);

        // Use a custom StringWriter that outputs utf8 and not utf16
        using var utf8StringWriter = new Utf8StringWriter();
        using (var xmlWriter = XmlWriter.Create(utf8StringWriter, settings))
        {
            mySerializer.Serialize(xmlWriter, chestSettings);
            utf8 = utf8StringWriter.ToString();
        }
        // Only the disk write is locked, so concurrent saves serialize in parallel and then write
        // one at a time.
        lock (locker)
        {
            File.WriteAllText(path, utf8);
        }
    }

    private static T XMLDeserializeFromFile<T>(string path) where T : class
    {
        var myDeserializer = new XmlSerializer(typeof(T));
        using var memoryStream = new MemoryStream(File.ReadAllBytes(path));
        var returnValue = myDeserializer.Deserialize(memoryStream) as T;
        return returnValue!;
    }
    
    static PreferencesService()
    {
        // Unindented, single-line output.
        settings = new XmlWriterSettings
        {
            Indent = false,
            NewLineOnAttributes = false,
            Encoding = Encoding.UTF8
        };
        locker = new object();
    }
}
