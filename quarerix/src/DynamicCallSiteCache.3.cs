internal sealed partial class DynamicCallSiteCache
{
}
