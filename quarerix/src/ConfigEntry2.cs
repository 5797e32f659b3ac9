/// <summary>
/// One item of the trial allowance (UsageCounter.Tokens): msn is how many free uses the item has.
/// </summary>
internal sealed class ConfigEntry2
{
    internal int msn;
}
