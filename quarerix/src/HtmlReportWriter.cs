/*
 * Writes an HTML page into a folder, next to a file copied out of an embedded resource, and
 * returns the page's path. WriteReport creates the folder if needed, extracts the resource under
 * the same base name as the page, then builds the markup with width and height converted to twips.
 * WriteTempReport does the same in a new, uniquely named folder under the temp path, which
 * TryDeleteDirectory can later remove.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

internal static class HtmlReportWriter
{
    public static string WriteReport(string directory, string name, string title, float width, float height)
    {
        if (string.IsNullOrEmpty(directory))
        {
            throw new ArgumentNullException(Strings.Get(-281380855));
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException(Strings.Get(-281379844), Strings.Get(-281379875));
        }
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        string htmlPath = Path.Combine(directory, name + Strings.Get(-281342993));
        // The resource file is written before the page, so a missing resource throws before any
        // HTML is written.
        ExtractResource(Path.Combine(directory, name + Strings.Get(-281343444)));
        string html = BuildHtml(name, title ?? name, width, height);
        File.WriteAllText(htmlPath, html, Encoding.Default);
        return htmlPath;
    }

    public static string WriteTempReport(string name, out string directory, string title, float width, float height)
    {
        // The folder name ends in the first 12 characters of a new GUID's text, and the folder is
        // handed back through the out parameter so the caller can delete it later.
        directory = Path.Combine(Path.GetTempPath(), Strings.Get(-281379904) + Guid.NewGuid().ToString(Strings.Get(-281344380)).Substring(0, 12));
        return WriteReport(directory, name, title, width, height);
    }

    private static void ExtractResource(string path)
    {
        using (Stream resource = typeof(HtmlReportWriter).Assembly.GetManifestResourceStream(Strings.Get(-281379911)))
        {
            if (resource == null)
            {
                throw new InvalidOperationException(Strings.Get(-281379943));
            }
            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                resource.CopyTo(output);
            }
        }
    }

    private static string BuildHtml(string name, string title, float width, float height)
    {
        // Width and height fall back to 4080 and 2700 twips when they are not positive finite
        // numbers.
        int widthTwips = ToTwips(width, 4080);
        int heightTwips = ToTwips(height, 2700);
        StringBuilder html = new StringBuilder(384);
        html.Append(Strings.Get(-281380098));
        // name is appended as it stands, while title goes through SanitizeText first.
        html.Append(Strings.Get(-281380117)).Append(Strings.Get(-281380132)).Append(' ').Append(name).Append(Strings.Get(-281380191));
        html.Append(Strings.Get(-281380201)).Append(SanitizeText(title)).Append(Strings.Get(-281380234));
        html.Append(Strings.Get(-281380228)).Append(heightTwips.ToString(CultureInfo.InvariantCulture)).Append(Strings.Get(-281343543));
        html.Append(Strings.Get(-281380258));
        html.Append(Strings.Get(-281380292));
        html.Append(Strings.Get(-281380325)).Append(widthTwips.ToString(CultureInfo.InvariantCulture)).Append(Strings.Get(-281343543));
        html.Append(Strings.Get(-281385475)).Append(name).Append(Strings.Get(-281385508));
        html.Append(Strings.Get(-281385525));
        html.Append(Strings.Get(-281385560));
        html.Append(Strings.Get(-281385572)).Append(name).Append(Strings.Get(-281380234));
        html.Append(Strings.Get(-281385616));
        html.Append(Strings.Get(-281385659));
        html.Append(Strings.Get(-281385684));
        html.Append(Strings.Get(-281385742));
        return html.ToString();
    }

    private static int ToTwips(float value, int fallback)
    {
        if (value <= 0f || float.IsNaN(value) || float.IsInfinity(value))
        {
            return fallback;
        }
        // Multiplies by 15 and rounds halves away from zero; for example 10.5 gives 157.5, which
        // becomes 158.
        return (int)Math.Round(value * 15f, MidpointRounding.AwayFromZero);
    }

    private static string SanitizeText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // Carriage returns and line feeds become spaces so the title stays on one line, then one
        // more substring replacement is applied.
        return text.Replace('\r', ' ').Replace('\n', ' ').Replace(Strings.Get(-281345888), Strings.Get(-281345880));
    }

    public static void TryDeleteDirectory(string directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }
        try
        {
            if (Directory.Exists(directory))
            {
                // Any failure to delete, such as a file that is still open, is swallowed, so
                // cleanup does not throw.
                Directory.Delete(directory, recursive: true);
            }
        }
        catch
        {
        }
    }
}
