using Microsoft.Vbe.Interop;

namespace quarerix
{
    internal static class ModuleScanner
    {
        /// <summary>
        /// The modules of the active project that hold code (the watchdog does not unload the
        /// add-in while there are any); -1 when there is no active project.
        /// </summary>
        internal static int CountModulesWithCode(VBE vbe, VbaModuleManager moduleManager)
        {
            VBProject project = vbe?.ActiveVBProject;
            if (project == null)
            {
                return -1;
            }
            int count = 0;
            foreach (VBComponent component in project.VBComponents)
            {
                if (component.CodeModule != null && component.CodeModule.CountOfLines > 0)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
