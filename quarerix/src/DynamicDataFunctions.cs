/// <summary>
/// Looks up a message text by its key in the add-in's resources; a key the resources do not hold
/// is answered with the key itself.
/// </summary>
internal static class DynamicDataFunctions
{
    public static string GetCode(string key)
    {
        try
        {
            return LocalizedResources.GetResourceManager().GetString(key, LocalizedResources.GetResourceCulture()) ?? key;
        }
        catch (System.Exception)
        {
            return key;
        }
    }
}
