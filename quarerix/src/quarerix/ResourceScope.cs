namespace quarerix
{
    /// <summary>The module manager's name for the COM-reference tracker (Track, Detach, Enumerate,
    /// GetHandle); it is the same class.</summary>
    internal sealed class ResourceScope : DynamicSource
    {
    }
}
