using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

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
/// Keys are checked against the add-in's public key. Connect passes none; the key is then the
/// public-key file that the start-up licence check (ManifestVerifier) pins by its hash, read
/// only while that check passes. Without it no key can be valid: the channel is neither active
/// nor expired, and NotifyUnavailable can only tell the machine code.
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
    private readonly string machineCode;
    private Action handlers;

    /// <summary>
    /// A null key means the pinned public-key file; a null volume path means the system volume;
    /// a storage path that is not rooted lies in the add-in's application-data folder.
    /// </summary>
    internal Workspace(string publicKeyPem, string volumePath, string storagePath,
        Dictionary<string, ConfigEntry2> entries, string noticeText, int trialDays)
    {
        this.publicKeyPem = publicKeyPem ?? ReadPinnedKey();
        this.volumePath = volumePath;
        this.storagePath = string.IsNullOrEmpty(storagePath) || Path.IsPathRooted(storagePath)
            ? storagePath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.Get(-281336764), storagePath);
        this.entries = entries ?? new Dictionary<string, ConfigEntry2>();
        this.noticeText = noticeText;
        this.trialDays = trialDays;
        if (this.publicKeyPem != null)
        {
            this.session = EntryFactory.CreateEntry(this.publicKeyPem, this.volumePath, this.entries, this.trialDays, this.storagePath);
            this.machineCode = this.session.GetSessionKey();
        }
        else
        {
            VolumeInfo.ndn("licence channel: no public key of the add-in, no licence key can be checked");
            this.machineCode = VolumeInfo.fuu(this.volumePath).GetName();
        }
    }

    internal bool IsActive()
    {
        return session != null && session.BuildStatus().hwr();
    }

    internal bool IsExpired()
    {
        if (session == null)
        {
            return false;
        }
        StatusResult status = session.BuildStatus();
        return !status.hwr() && status.ney() == Strings.dkd(-281436172);
    }

    internal string GetHardwareId()
    {
        VolumeInfo.ndn("licence channel: machine code " + machineCode);
        return machineCode;
    }

    internal void NotifyUnavailable()
    {
        if (session == null)
        {
            // Without the add-in's public key nothing can be activated: only the machine code is told.
            MessageBox.Show(noticeText + Environment.NewLine + "机器码：" + machineCode, "激活不可用", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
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
    /// The public-key file beside the assembly whose hash the signed licence file pins; null
    /// when that licence check fails or the file cannot be read.
    /// </summary>
    private static string ReadPinnedKey()
    {
        try
        {
            ManifestVerifier.VerifyManifest();
            string baseDir = (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/');
            return File.ReadAllText(Path.Combine(baseDir, "\u0062\u0069\u006e\u002f\u0072\u0065\u006c\u0065\u0061\u0073\u0065\u002f\u0070\u0075\u0062\u006c\u0069\u0063\u002e\u006b\u0065\u0079"));
        }
        catch (Exception ex)
        {
            VolumeInfo.ndn("licence channel: " + ex.Message);
            return null;
        }
    }
}
