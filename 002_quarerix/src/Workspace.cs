using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;

/// <summary>
/// The licence channel that Connect creates in EnsureChannel (its field reporter) and asks
/// before the licensed jobs. It reads the stored key and the trial through a SyncSession
/// (EntryFactory), whose BuildStatus validates every saved key candidate with SessionValidator:
/// - IsActive: the status is active, i.e. a saved key carries a valid signature of the add-in's
///   key, is bound to this machine and has days left.
/// - IsExpired: such a valid, machine-bound key exists but its days are used up (BuildStatus's
///   label for an expired key). A trial, running or over, is neither: it only sets the days
///   that the activation window shows and the free uses of ConsumeQuota.
/// - GetHardwareId: this machine's code, which the licence key must be issued for.
/// - NotifyUnavailable: shows the activation window (DeviceCodeDialog); when the licence state
///   differs after it closes, the handlers run (Connect restarts its services).
/// </summary>
internal sealed class Workspace
{
    private readonly string publicKeyPem;
    private readonly string volumePath;
    private readonly string storagePath;
    private readonly Dictionary<string, ConfigEntry2> entries;
    private readonly string noticeText;
    private readonly int trialDays;
    private readonly SyncSession session;
    private Action handlers;

    /// <summary>
    /// A null key means the add-in's own public key; a null volume path means the system volume;
    /// a storage path that is not rooted lies in the add-in's application-data folder.
    /// </summary>
    internal Workspace(string publicKeyPem, string volumePath, string storagePath,
        Dictionary<string, ConfigEntry2> entries, string noticeText, int trialDays)
    {
        this.publicKeyPem = publicKeyPem ?? ReadProductKey();
        this.volumePath = volumePath;
        this.storagePath = string.IsNullOrEmpty(storagePath) || Path.IsPathRooted(storagePath)
            ? storagePath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.Get(-281336764), storagePath);
        this.entries = entries ?? new Dictionary<string, ConfigEntry2>();
        this.noticeText = noticeText;
        this.trialDays = trialDays;
        this.session = EntryFactory.CreateEntry(this.publicKeyPem, this.volumePath, this.entries, this.trialDays, this.storagePath);
    }

    internal bool IsActive()
    {
        return session.BuildStatus().hwr();
    }

    internal bool IsExpired()
    {
        StatusResult status = session.BuildStatus();
        return !status.hwr() && status.ney() == Strings.dkd(-281436172);
    }

    internal string GetHardwareId()
    {
        string id = session.GetSessionKey();
        VolumeInfo.ndn("licence channel: machine code " + id);
        return id;
    }

    internal void NotifyUnavailable()
    {
        bool wasActive = IsActive();
        bool wasExpired = IsExpired();
        using (DeviceCodeDialog dialog = new DeviceCodeDialog(publicKeyPem, volumePath, storagePath, null, entries, trialDays, noticeText))
        {
            dialog.ShowPrompt();
            VolumeInfo.ndn("licence channel: activation window closed, verified=" + dialog.IsVerifiedState());
        }
        if (IsActive() != wasActive || IsExpired() != wasExpired)
        {
            handlers?.Invoke();
        }
    }

    internal void AddHandler(Action handler)
    {
        handlers += handler;
    }

    internal void RemoveHandler(Action handler)
    {
        handlers -= handler;
    }

    /// <summary>
    /// The add-in's public key (ManifestVerifier's) as the PEM text that SessionValidator reads.
    /// </summary>
    private static string ReadProductKey()
    {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        using (StringWriter text = new StringWriter())
        {
            rsa.FromXmlString(ManifestVerifier.PublicKeyXml);
            RSAParameters parameters = rsa.ExportParameters(false);
            PemWriter pem = new PemWriter(text);
            pem.WriteObject(new RsaKeyParameters(false, new BigInteger(1, parameters.Modulus), new BigInteger(1, parameters.Exponent)));
            pem.Writer.Flush();
            return text.ToString();
        }
    }
}
