internal sealed partial class DynamicCallSites5
{
    /// <summary>
    /// The project of the application's editor whose file is the path (same full path, or same file
    /// name as FindWindow accepts), with its name; null when none.
    /// </summary>
    private static object eal(dynamic application, string path, out string projectName)
    {
        projectName = null;
        foreach (dynamic project in application.VBE.VBProjects)
        {
            string fileName = null;
            try
            {
                fileName = project.FileName as string;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(fileName))
            {
                continue;
            }
            if (PathResolver.ArePathsEquivalent(fileName, path) || PathResolver.AreSameFileName(fileName, path))
            {
                try
                {
                    projectName = project.Name as string;
                }
                catch
                {
                }
                return project;
            }
        }
        return null;
    }
}
