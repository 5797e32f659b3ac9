namespace quarerix
{
    /// <summary>
    /// Holder of the project-to-JSON export that Connect.ExportModules reaches by reflection
    /// through a hidden member name; no caller names a member, so none is written here.
    /// </summary>
    internal static class ModuleUtils
    {
    }
}
