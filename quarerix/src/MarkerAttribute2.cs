using System;

/// <summary>
/// Declares an empty attribute class that itself carries the Marker attribute.
/// </summary>
[Marker]
internal sealed class MarkerAttribute2 : Attribute
{
}
