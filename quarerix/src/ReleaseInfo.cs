/*
 * Plain mutable record of one release that holds its version, download URL, checksum, release time
 * and Package. Each field is exposed through a getter and setter pair with no validation or
 * conversion.
 */
using System;

internal sealed class ReleaseInfo
{
    private string version;
    private string downloadUrl;
    private string checksum;
    /// <summary>
    /// Defaults to DateTime.MinValue until SetReleasedAt is called, while the string fields and the
    /// package default to null.
    /// </summary>
    private DateTime releasedAt;
    private Package package;

    public ReleaseInfo()
    {
    }

    public string GetVersion()
    {
        return version;
    }

    public void SetVersion(string value)
    {
        version = value;
    }

    public string GetDownloadUrl()
    {
        return downloadUrl;
    }

    public void SetDownloadUrl(string value)
    {
        downloadUrl = value;
    }

    public string GetChecksum()
    {
        return checksum;
    }

    public void SetChecksum(string value)
    {
        checksum = value;
    }

    public DateTime GetReleasedAt()
    {
        return releasedAt;
    }

    public void SetReleasedAt(DateTime value)
    {
        releasedAt = value;
    }

    public Package GetPackage()
    {
        return package;
    }

    public void SetPackage(Package value)
    {
        package = value;
    }
}
