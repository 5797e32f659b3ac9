using System;
using System.Collections.Generic;

/// <summary>
/// The workspace manifest written beside the exported modules: which host document the folder
/// belongs to and one entry per exported module, keyed by module name. The export writes it as
/// ProjectInfo and the import reads it back as VbaProject; both names are this one record.
/// </summary>
internal class VbaProject
{
    public string HostFile { get; set; }

    public string HostType { get; set; }

    public DateTime ExportTime { get; set; }

    public string LastExportSource { get; set; }

    public Dictionary<string, ModuleInfo> Modules { get; set; }
}

/// <summary>The name the export and the link service's pairing file use for <see cref="VbaProject"/>.</summary>
internal sealed class ProjectInfo : VbaProject
{
}

/// <summary>One module's entry in the manifest; File (and UiFile for a form's layout) are relative
/// to the workspace folder.</summary>
internal sealed class ModuleInfo
{
    public string Name { get; set; }

    public string Type { get; set; }

    public string File { get; set; }

    public string UiFile { get; set; }

    public DateTime LastModified { get; set; }
}
