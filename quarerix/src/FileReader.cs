using System;
using System.IO;
using System.Text;

/// <summary>
/// Reads and writes the workspace's module files. Files are written as UTF-8 without a byte order
/// mark; reading honours a byte order mark, takes text that is valid UTF-8 as UTF-8 and falls back
/// to the system's ANSI code page, which is how the editor saves modules.
/// </summary>
internal static class FileReader
{
    public static string ReadTextDetectEncoding(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
        {
            return new UTF8Encoding(false).GetString(bytes, 3, bytes.Length - 3);
        }
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        }
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Default.GetString(bytes);
        }
    }

    public static void WriteTextUtf8(string path, string text)
    {
        File.WriteAllText(path, text ?? string.Empty, new UTF8Encoding(false));
    }
}

/// <summary>
/// Brings module text into the form the editor keeps: CRLF line ends and no byte order mark. A
/// file or text already in that form is reported as unchanged.
/// </summary>
internal static class FileTransformer
{
    public static ModuleDescriptor NormalizeText(string text)
    {
        string normalized = ComDeployer.EncodeContent(text);
        return new ModuleDescriptor(normalized, !string.Equals(normalized, text ?? string.Empty, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the transformed text of the file, or null when the transform leaves it as it is
    /// (or when there is no transform), so the caller reads the file itself.
    /// </summary>
    public static string TransformFile(string path, Func<string, string> transform, Action<string> log)
    {
        if (transform == null || string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }
        string raw = FileReader.ReadTextDetectEncoding(path);
        string result = transform(raw);
        if (result == null || string.Equals(result, raw, StringComparison.Ordinal))
        {
            return null;
        }
        log?.Invoke(Path.GetFileName(path));
        return result;
    }
}

/// <summary>The outcome of <see cref="FileTransformer.NormalizeText(string)"/>: IsChanged tells whether the code
/// changed, GetCode gives the code to use.</summary>
internal sealed class ModuleDescriptor
{
    private readonly string code;

    private readonly bool changed;

    public ModuleDescriptor(string code, bool changed)
    {
        this.code = code;
        this.changed = changed;
    }

    public bool IsChanged() => changed;

    public string GetCode() => code;
}
