// Stand-in for the VBA editor's module import/export (part of the Microsoft.Vbe.Interop stand-in):
// reads and writes the .bas/.cls/.frm text format. Form designer data (.frx) is not kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Vbe.Interop
{
    /// <summary>The header lines a module file carries around its Attribute VB_Name line.</summary>
    internal sealed class ModuleHeader
    {
        public readonly List<string> Block = new List<string>();
        public readonly List<string> Attributes = new List<string>();

        public static ModuleHeader Default(vbext_ComponentType type, string name)
        {
            var header = new ModuleHeader();
            if (type == vbext_ComponentType.vbext_ct_StdModule) return header;
            if (type == vbext_ComponentType.vbext_ct_MSForm)
            {
                header.Block.AddRange(new[] { "VERSION 5.00", "Begin {C62A69F0-16DC-11CE-9E98-00AA00574A4F} " + name, "   Caption = \"" + name + "\"", "End" });
            }
            else
            {
                header.Block.AddRange(new[] { "VERSION 1.0 CLASS", "BEGIN", "  MultiUse = -1  'True", "END" });
            }
            header.Attributes.Add("Attribute VB_GlobalNameSpace = False");
            header.Attributes.Add("Attribute VB_Creatable = False");
            header.Attributes.Add("Attribute VB_PredeclaredId = " + (type == vbext_ComponentType.vbext_ct_MSForm ? "True" : "False"));
            header.Attributes.Add("Attribute VB_Exposed = False");
            return header;
        }
    }

    internal sealed class ModuleFile
    {
        // The editor writes the system's ANSI code page, without a byte order mark.
        private static readonly Encoding FileEncoding =
            Encoding.Default.CodePage == 65001 ? new UTF8Encoding(false) : Encoding.Default;

        public string Name;
        public vbext_ComponentType Type;
        public ModuleHeader Header = new ModuleHeader();
        public string Code;

        public static ModuleFile Read(string path)
        {
            var lines = new List<string>(File.ReadAllText(path, FileEncoding).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            var file = new ModuleFile { Name = Path.GetFileNameWithoutExtension(path) };
            int index = 0;
            // A VERSION line opens a header block (class settings, form designer) that runs up to
            // the Attribute lines.
            if (index < lines.Count && lines[index].StartsWith("VERSION ", StringComparison.OrdinalIgnoreCase))
            {
                while (index < lines.Count && !lines[index].StartsWith("Attribute VB_", StringComparison.OrdinalIgnoreCase))
                {
                    file.Header.Block.Add(lines[index++]);
                }
            }
            while (index < lines.Count && lines[index].StartsWith("Attribute VB_", StringComparison.OrdinalIgnoreCase))
            {
                string line = lines[index++];
                if (line.StartsWith("Attribute VB_Name", StringComparison.OrdinalIgnoreCase))
                {
                    file.Name = line.Substring(line.IndexOf('=') + 1).Trim().Trim('"');
                }
                else
                {
                    file.Header.Attributes.Add(line);
                }
            }
            file.Code = string.Join("\r\n", lines.GetRange(index, lines.Count - index));
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".frm")
            {
                file.Type = vbext_ComponentType.vbext_ct_MSForm;
            }
            else if (extension == ".cls")
            {
                bool document = file.Header.Attributes.Exists(a => a.StartsWith("Attribute VB_Base", StringComparison.OrdinalIgnoreCase));
                file.Type = document ? vbext_ComponentType.vbext_ct_Document : vbext_ComponentType.vbext_ct_ClassModule;
            }
            else
            {
                file.Type = vbext_ComponentType.vbext_ct_StdModule;
            }
            return file;
        }

        public static void Write(string path, ModuleHeader header, string name, string code)
        {
            var text = new StringBuilder();
            foreach (string line in header.Block) text.Append(line).Append("\r\n");
            text.Append("Attribute VB_Name = \"").Append(name).Append("\"\r\n");
            foreach (string line in header.Attributes) text.Append(line).Append("\r\n");
            if (code.Length > 0) text.Append(code).Append("\r\n");
            File.WriteAllText(path, text.ToString(), FileEncoding);
        }
    }
}
