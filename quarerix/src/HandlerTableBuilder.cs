/// <summary>
/// PartialTrustDetector reads this assembly's attributes through typeof(HandlerTableBuilder); the
/// type holds nothing else.
/// </summary>
internal static class HandlerTableBuilder {
}
