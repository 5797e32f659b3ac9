using System;
using System.IO;

/// <summary>
/// Moves UserForms between the editor and the workspace folder through the editor's own Export and
/// Import, and brings module text into the editor's form (CRLF line ends, no byte order mark).
/// </summary>
internal static class ComDeployer
{
    public static string EncodeContent(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return content ?? string.Empty;
        }
        if (content[0] == '\uFEFF')
        {
            content = content.Substring(1);
        }
        return content.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
    }

    /// <summary>
    /// Exports a form as &lt;folder&gt;\&lt;name&gt;.frm (the editor writes the .frx beside it). With
    /// replace set, files left from an earlier export are deleted first, so the editor does not
    /// refuse to overwrite them.
    /// </summary>
    public static void ExportForm(object component, string folder, bool replace)
    {
        dynamic form = component;
        string name = form.Name;
        Directory.CreateDirectory(folder);
        string frm = Path.Combine(folder, name + ".frm");
        if (replace)
        {
            File.Delete(frm);
            File.Delete(Path.ChangeExtension(frm, ".frx"));
        }
        form.Export(frm);
    }

    /// <summary>
    /// Draws a UserForm's layout (its frame and, when asked, each visible control's box and
    /// caption) into &lt;folder&gt;\&lt;name&gt;.png. The component's designer is drawn when it has one,
    /// else the object itself is taken as the form. Sizes are in points (4/3 pixel each).
    /// </summary>
    public static void CaptureComponentPng(object component, string folder, bool withControls)
    {
        dynamic form = component;
        try
        {
            form = ((dynamic)component).Designer ?? component;
        }
        catch (Exception)
        {
        }
        string name = form.Name;
        int width = Math.Max(1, (int)Math.Ceiling((float)form.Width * 4 / 3));
        int height = Math.Max(1, (int)Math.Ceiling((float)form.Height * 4 / 3));
        using (var bitmap = new System.Drawing.Bitmap(width, height))
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 8f))
        {
            graphics.Clear(System.Drawing.SystemColors.Control);
            graphics.DrawRectangle(System.Drawing.Pens.Black, 0, 0, width - 1, height - 1);
            if (withControls)
            {
                foreach (dynamic control in form.Controls)
                {
                    if (!(bool)control.Visible)
                    {
                        continue;
                    }
                    var box = new System.Drawing.RectangleF((float)control.Left * 4 / 3, (float)control.Top * 4 / 3, (float)control.Width * 4 / 3, (float)control.Height * 4 / 3);
                    graphics.DrawRectangle(System.Drawing.Pens.DimGray, box.X, box.Y, box.Width, box.Height);
                    graphics.DrawString((string)control.Caption ?? (string)control.Name, font, System.Drawing.Brushes.Black, box);
                }
            }
            Directory.CreateDirectory(folder);
            bitmap.Save(Path.Combine(folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}

/// <summary>
/// Imports a UserForm from its .frm/.frx pair into a project. A form of the same name is removed
/// first, since the editor would otherwise import the file under a new name; the optional code file
/// then replaces the imported form's code.
/// </summary>
internal sealed class FilePatcher
{
    private readonly object host;

    public FilePatcher(object host)
    {
        this.host = host;
    }

    public bool ImportForm(string name, string frmPath, string frxPath, string codePath, object project)
    {
        if (project == null || !File.Exists(frmPath) || !File.Exists(frxPath))
        {
            return false;
        }
        dynamic components = ((dynamic)project).VBComponents;
        dynamic existing = null;
        try
        {
            existing = components.Item(name);
        }
        catch (Exception)
        {
        }
        if (existing != null)
        {
            components.Remove(existing);
        }
        dynamic form = components.Import(frmPath);
        if (form == null)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(codePath) && File.Exists(codePath))
        {
            string code = ComDeployer.EncodeContent(FileReader.ReadTextDetectEncoding(codePath));
            dynamic module = form.CodeModule;
            int count = module.CountOfLines;
            if (count > 0)
            {
                module.DeleteLines(1, count);
            }
            if (!string.IsNullOrEmpty(code))
            {
                module.InsertLines(1, code);
            }
        }
        return true;
    }
}
