/// <summary>
/// A marker with no members; it only tags the type it is put on ([Marker]).
/// </summary>
internal sealed class MarkerAttribute : System.Attribute {
}
