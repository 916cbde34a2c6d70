/*
 * Reads and deserializes a JSON file and turns read or parse failures into null instead of
 * exceptions.
 */
using System.Text.Json;

namespace ZendaTix;

static class JsonFile
{
    // Null where the file is missing or unreadable.
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            // A file whose content is the JSON literal null also yields null.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
