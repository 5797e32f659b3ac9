/// <summary>
/// The file a release ships: its name, used for the downloaded copy, and its length in bytes
/// (0 when the feed gives none).
/// </summary>
internal sealed class Package
{
    public Package(string name, long size)
    {
        Name = name;
        Size = size;
    }

    public string Name { get; }

    public long Size { get; }
}
