/// <summary>
/// Target type of DynamicCallSites5.InvokeSilently, which calls its logging member late-bound by a
/// hidden name; that call and its failure stay inside InvokeSilently's own catch.
/// </summary>
internal static class DebugLogger
{
}
