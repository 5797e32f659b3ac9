/// <summary>
/// Call-site delegate for a late-bound call whose last argument is passed by reference
/// (DynamicCallSites5.2's named lookup and its call-site caches).
/// </summary>
internal delegate TResult MapHandler<T0, T1, T2, T3, T4, TResult>(T0 site, T1 type, T2 source, T3 name, ref T4 matchedName);
