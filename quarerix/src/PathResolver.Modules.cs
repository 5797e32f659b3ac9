/// <summary>Connect's two lookups on the editor and a project that PathResolver's other parts lacked.</summary>
internal static partial class PathResolver
{
    /// <summary>The name of the module open in the active code pane, else of the selected component.</summary>
    public static string GetModuleName(object editor)
    {
        dynamic host = editor;
        dynamic pane = host.ActiveCodePane;
        return pane != null ? (string)pane.CodeModule.Parent.Name : (string)host.SelectedVBComponent?.Name;
    }

    /// <summary>The workspace folder (the local repository) of a project's host document.</summary>
    public static string ResolveGitRepoPath(object project) => GetExportPath(ResolveFilePath(project));
}
