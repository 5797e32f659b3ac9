/// <summary>
/// Call-site delegate for a late-bound call whose last argument is passed by reference
/// (the named lookup in DynamicCallSites5.NamedLookup.cs and the call-site caches in
/// DynamicCallSites5.NestedTypes.cs).
/// </summary>
internal delegate TResult MapHandler<T0, T1, T2, T3, T4, TResult>(T0 site, T1 type, T2 source, T3 name, ref T4 matchedName);
