/// <summary>
/// A call-site target whose last argument is passed by reference, so a late-bound member can fill
/// an out parameter (ComponentExporter's path lookup).
/// </summary>
internal delegate void WriteHandler<T0, T1, T2, T3>(T0 site, T1 target, T2 argument, ref T3 result);
