using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
internal sealed class DeviceCodeDialog : Form
{
    private string serviceAddress;
    private string productCode;
    private string storagePath;
    private Form owner;
    private Dictionary<string, ConfigEntry2> entries;
    private int settingValue;
    private string noticeText;
    private SyncSession session;
    private string savedKey;
    private StatusResult status;
    private string statusText;
    private bool verified;
    private Dictionary<string, object> claims;
    private System.Action closeHandlers;
    private bool closeNotified;
    private System.ComponentModel.IContainer components;
    private TextBox machineCodeBox;
    private TextBox keyBox;
    private Label resultLabel;
    private Label statusLabel;
    private Label machineCodeLabel;
    private Label keyLabel;
    private Button copyButton;
    private Button verifyButton;
    private Button closeButton;
    private Label noticeLabel;
    private LinkLabel homeLink;
    private PictureBox codePicture;
    private Label contactLabel;
    private LinkLabel helpLink;
    private LinkLabel siteLink;
    /// <summary>
    /// The session is created before InitializeComponent, and the saved key and status are read
    /// from it at that point. The dialog starts unverified with null claims until a load or a
    /// button press proves otherwise.
    /// </summary>
    internal DeviceCodeDialog(string serviceAddress, string productCode, string storagePath, Form owner, Dictionary<string, ConfigEntry2> entries, int settingValue, string noticeText)
    {
        this.serviceAddress = serviceAddress;
        this.productCode = productCode;
        this.storagePath = storagePath;
        this.owner = owner;
        this.entries = entries;
        this.settingValue = settingValue;
        this.noticeText = noticeText;
        this.session = EntryFactory.CreateEntry( this.serviceAddress, this.productCode, this.entries, this.settingValue, this.storagePath);
        this.savedKey = this.session.GetLatestVersion();
        this.status = this.session.BuildStatus();
        this.SetStatusText(Strings.dkd(-281451876));
        this.SetVerified(false);
        this.SetClaims((Dictionary<string, object>)null);
        this.InitializeComponent();
    }
    public string GetStatusText ()
    {
        return this.statusText;
    }
    private void SetStatusText (string value)
    {
        this.statusText = value;
    }
    public bool IsVerifiedState ()
    {
        return this.verified;
    }
    private void SetVerified (bool value)
    {
        this.verified = value;
    }
    public Dictionary<string, object> GetClaims ()
    {
        return this.claims;
    }
    private void SetClaims (Dictionary<string, object> value)
    {
        this.claims = value;
    }
    /// <summary>
    /// Adds a handler without a lock. A compare-and-swap loop retries until no other thread has
    /// replaced the delegate between the read and the write.
    /// </summary>
    public void AddCloseHandler (System.Action handler)
    {
        System.Action current = this.closeHandlers;
        System.Action expected;
        do
        {
            expected = current;
            System.Action combined = (System.Action)Delegate.Combine(expected, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.closeHandlers, combined, expected);
        } while ((object)current != (object)expected);
    }
    /// <summary>
    /// This is the mirror of AddCloseHandler. Removing a handler that was never added leaves the
    /// list unchanged.
    /// </summary>
    public void RemoveCloseHandler (System.Action handler)
    {
        System.Action current = this.closeHandlers;
        System.Action expected;
        do
        {
            expected = current;
            System.Action remaining = (System.Action)Delegate.Remove(expected, handler);
            current = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.closeHandlers, remaining, expected);
        } while ((object)current != (object)expected);
    }
    /// <summary>
    /// The machine code is filled at load rather than in the constructor, because the controls only
    /// exist after InitializeComponent.
    /// </summary>
    private void DialogLoad (object sender, EventArgs e)
    {
        this.machineCodeBox.Text = this.session.GetSessionKey();
        this.noticeLabel.Text = this.noticeText;
        this.UpdateStatusDisplay();
        // Revalidation runs only when the session returned a non-empty saved key. Otherwise
        // resultLabel keeps the default text set in InitializeComponent.
        if (!string.IsNullOrEmpty ( this.savedKey))
        {
            this.keyBox.Text = this.savedKey;
            this.RevalidateSavedKey();
        }
    }
    private void CopyButtonClick (object sender, EventArgs e)
    {
        // An empty machine code is not copied, and no message is shown.
        if (string.IsNullOrWhiteSpace ( this.machineCodeBox.Text))
        {
            return;
        }
        try
        {
            Clipboard.SetText(this.machineCodeBox.Text);
            MessageBox.Show(this, Strings.dkd(-281451892), Strings.dkd(-281396518), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        catch (System.Exception ex) when (ex is System.Runtime.InteropServices.ExternalException || ex is System.Threading.ThreadStateException)
        {
            MessageBox.Show(this, Strings.dkd(-281451933), Strings.dkd(-281451994), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }
    private void VerifyButtonClick (object sender, EventArgs e)
    {
        ClientOptions result;
        string message;
        string key = this.keyBox.Text.Trim();
        string licenseType;
        // The config path is built only so its location can be written to the log below; nothing
        // in this method reads the file.
        string configPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Strings.dkd(-281451467));
        if (string.IsNullOrEmpty ( key))
        {
            this.resultLabel.Text = Strings.dkd(-281451991);
            MessageBox.Show(Strings.dkd(-281451991), Strings.dkd(-281452028), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        }
        VolumeInfo.ndn(Strings.dkd(-281452021));
        VolumeInfo.ndn(string.Format(Strings.dkd(-281449028), (object)configPath));
        VolumeInfo.ndn(string.Format(Strings.dkd(-281449085), (object)this.session.GetSessionKey()));
        VolumeInfo.ndn(string.Format(Strings.dkd(-281449112), (object)key.Length));
        // The key is logged only by its length and its masked form, never in full.
        VolumeInfo.ndn(string.Format(Strings.dkd(-281449167), (object)DeviceCodeDialog.MaskKey(key)));
        VolumeInfo.ndn(string.Format(Strings.dkd(-281449210), (object)this.machineCodeBox.Text, (object)(string.IsNullOrEmpty ( this.savedKey)
        ? 0
        : this.savedKey.Length)));
        try
        {
            VolumeInfo.ndn(Strings.dkd(-281449293));
            VolumeInfo.ndn(Strings.dkd(-281449358));
            // A button press passes true as the second argument, while revalidating at load passes
            // false.
            result = this.session.ResolveItem(key, true, false);
            VolumeInfo.ndn(string.Format(Strings.dkd(-281449433), (object)result.IsEnabled(),(object)result.GetName()));
            if (result.IsEnabled())
            {
                VolumeInfo.ndn(Strings.dkd(-281448480));
                // The log line reads the three claims only when the dictionary exists. Missing
                // claims are shown with a fallback text rather than throwing.
                if (result.GetValues() != null)
                {
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281448533), result.GetValues().ContainsKey(Strings.dkd(-281448638)) ? result.GetValues()[Strings.dkd(-281448638)] : Strings.dkd(-281475684), result.GetValues().ContainsKey(Strings.dkd(-281448632)) ? result.GetValues()[Strings.dkd(-281448632)] : Strings.dkd(-281475684), result.GetValues().ContainsKey(Strings.dkd(-281448642)) ? result.GetValues()[Strings.dkd(-281448642)] : Strings.dkd(-281475684)));
                }
                this.resultLabel.Text = string.Format(Strings.dkd(-281448668), (object)result.GetName());
                this.savedKey = key;
                this.SetVerified(true);
                // Claims must be set before UpdateStatusDisplay, because the status line is built
                // from them.
                this.SetClaims(result.GetValues());
                VolumeInfo.ndn(Strings.dkd(-281448683));
                this.UpdateStatusDisplay();
                licenseType = result.GetValues().ContainsKey(Strings.dkd(-281448638)) ? result.GetValues()[Strings.dkd(-281448638)].ToString() : Strings.dkd(-281379148);
                string expiry = result.GetValues().ContainsKey(Strings.dkd(-281448632)) ? result.GetValues()[Strings.dkd(-281448632)].ToString() : Strings.dkd(-281379148);
                string extra = result.GetValues().ContainsKey(Strings.dkd(-281448642)) ? result.GetValues()[Strings.dkd(-281448642)].ToString() : Strings.dkd(-281379148);
                message = Strings.dkd(-281448736);
                // These are the same two licence-type comparisons that UpdateStatusDisplay uses.
                // Keep the two places in step.
                if (licenseType == Strings.dkd(-281448638))
                {
                    message += Strings.dkd(-281448739);
                }
                else if (licenseType == Strings.dkd(-281448770))
                {
                    message += Strings.dkd(-281448795);
                }
                else
                {
                    message = message + string.Format(Strings.dkd(-281448808), (object)licenseType);
                }
                message = message + string.Format(Strings.dkd(-281448833), (object)expiry);
                message = message + string.Format(Strings.dkd(-281448878), (object)extra);
                message += Strings.dkd(-281448887);
                message += Strings.dkd(-281448914);
                VolumeInfo.ndn(Strings.dkd(-281450007));
                MessageBox.Show(message, Strings.dkd(-281450078), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                VolumeInfo.ndn(Strings.dkd(-281450091));
                VolumeInfo.ndn(Strings.dkd(-281450186));
                // Finish stores the status text before it raises the close handlers, so listeners
                // can read GetStatusText.
                this.Finish(Strings.dkd(-281377955));
            }
            else
            {
                VolumeInfo.ndn(string.Format(Strings.dkd(-281450265), (object)result.GetName()));
                // A rejected key is wiped from storage by passing an empty string. savedKey is
                // then cleared too, so the next load does not revalidate it.
                bool cleared = this.session.ManifestSource.CommitStamp(string.Empty);
                VolumeInfo.ndn(string.Format(Strings.dkd(-281450314), (object)cleared));
                this.savedKey = string.Empty;
                this.SetVerified(false);
                this.SetClaims((Dictionary<string, object>)null);
                // The status is rebuilt after the key is cleared. UpdateStatusDisplay then falls
                // back to the count in status, because the claims are now null.
                this.status = this.session.BuildStatus();
                VolumeInfo.ndn(Strings.dkd(-281450367));
                this.UpdateStatusDisplay();
                this.resultLabel.Text = string.Format(Strings.dkd(-281450446), (object)result.GetName());
                VolumeInfo.ndn(Strings.dkd(-281450461));
                MessageBox.Show(result.GetName(), Strings.dkd(-281449502), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                VolumeInfo.ndn(Strings.dkd(-281449515));
            }
        }
        catch (System.Exception ex)
        {
            VolumeInfo.ndn(string.Format(Strings.dkd(-281449598), (object)ex.Message,(object)ex.StackTrace));
            bool cleared = this.session.ManifestSource.CommitStamp(string.Empty);
            VolumeInfo.ndn(string.Format(Strings.dkd(-281449659), (object)cleared));
            string errorMessage = string.Format(Strings.dkd(-281449704), (object)ex.Message);
            this.resultLabel.Text = string.Format(Strings.dkd(-281450446), (object)errorMessage);
            this.savedKey = string.Empty;
            this.SetVerified(false);
            this.SetClaims((Dictionary<string, object>)null);
            this.status = this.session.BuildStatus();
            this.UpdateStatusDisplay();
            VolumeInfo.ndn(Strings.dkd(-281449731));
            MessageBox.Show(errorMessage, Strings.dkd(-281390227), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            VolumeInfo.ndn(Strings.dkd(-281449800));
        }
    }
    /// <summary>
    /// Keys of up to 24 characters come back whole. Longer keys keep the first 12 and the last 12
    /// characters, so the two parts never overlap. For example, a 30-character key shows characters
    /// 0–11 and 18–29.
    /// </summary>
    private static string MaskKey (string key)
    {
        if (string.IsNullOrEmpty ( key))
        {
            return Strings.dkd(-281449879);
        }
        if (key.Length <= 24)
        {
            return key;
        }
        return string.Format(Strings.dkd(-281449893), (object)key.Substring(0, 12),
         (object)key.Substring(key.Length - 12));
    }
    private void CloseButtonClick (object sender, EventArgs e)
    {
        this.Finish(Strings.dkd(-281451876));
    }
    /// <summary>
    /// Runs once at load for a key that was saved earlier. Unlike a button press, a failure here
    /// only resets the in-memory state. It neither clears the stored key nor shows a message box.
    /// </summary>
    private void RevalidateSavedKey ()
    {
        try
        {
            VolumeInfo.ndn(Strings.dkd(-281449909));
            VolumeInfo.ndn(string.Format(Strings.dkd(-281449085), (object)this.session.GetSessionKey()));
            if (!string.IsNullOrEmpty ( this.savedKey))
            {
                VolumeInfo.ndn(string.Format(Strings.dkd(-281438734), (object)this.savedKey.Length));
                ClientOptions result = this.session.ResolveItem(this.savedKey, false, false);
                VolumeInfo.ndn(string.Format(Strings.dkd(-281438769), (object)result.IsEnabled(), (object)result.GetName()));
                if (result.IsEnabled())
                {
                    this.SetVerified(true);
                    this.SetClaims(result.GetValues());
                    this.UpdateStatusDisplay();
                    this.resultLabel.Text = Strings.dkd(-281438836);
                }
                else
                {
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281438877), (object)result.GetName()));
                    this.SetVerified(false);
                    this.SetClaims((Dictionary<string, object>)null);
                    this.resultLabel.Text = Strings.dkd(-281438922);
                }
            }
            else
            {
                VolumeInfo.ndn(Strings.dkd(-281438957));
                this.SetVerified(false);
                this.SetClaims((Dictionary<string, object>)null);
                this.resultLabel.Text = Strings.dkd(-281438978);
            }
        }
        catch (System.Exception ex)
        {
            VolumeInfo.ndn(string.Format(Strings.dkd(-281439019), (object)ex.Message));
            this.SetVerified(false);
            this.SetClaims((Dictionary<string, object>)null);
            this.resultLabel.Text = Strings.dkd(-281439048);
        }
    }
    /// <summary>
    /// Claims take priority. Without claims, a positive nfa() count from status is shown, and
    /// otherwise a default text. Any exception is swallowed, so a bad claim value cannot stop the
    /// dialog from opening.
    /// </summary>
    private void UpdateStatusDisplay ()
    {
        try
        {
            if (this.GetClaims() != null)
            {
                string licenseType = this.GetClaims().ContainsKey(Strings.dkd(-281448638)) ? this.GetClaims()[Strings.dkd(-281448638)].ToString() : Strings.dkd(-281379148);
                string text = this.GetClaims().ContainsKey(Strings.dkd(-281448632)) ? this.GetClaims()[Strings.dkd(-281448632)].ToString() : Strings.dkd(-281379148);
                if (text != Strings.dkd(-281379148))
                {
                    try
                    {
                        // Only the part before the first 'T' is kept, which drops the time portion
                        // of a timestamp. A value without a 'T' stays unchanged.
                        text = text.Split(new char[]
                        { 'T'
                        })[0];
                    }
                    catch
                    {
                    }
                }
                if (licenseType == Strings.dkd(-281448638))
                {
                    this.statusLabel.Text = string.Format(Strings.dkd(-281439077), (object)text);
                }
                else if (licenseType == Strings.dkd(-281448770))
                {
                    this.statusLabel.Text = string.Format(Strings.dkd(-281439122), (object)text);
                }
                else
                {
                    this.statusLabel.Text = Strings.dkd(-281439177);
                }
            }
            else if (this.status != null && this.status.nfa() > 0)
            {
                this.statusLabel.Text = string.Format(Strings.dkd(-281439218), (object)this.status.nfa());
            }
            else
            {
                this.statusLabel.Text = Strings.dkd(-281438225);
            }
            // The window title repeats the status line, so it must be set after statusLabel.Text.
            this.Text = Strings.dkd(-281438258) + AppInfo.GetAssemblyVersion() + Strings.dkd(-281319318) + this.statusLabel.Text;
        }
        catch
        {
        }
    }
    /// <summary>
    /// The order matters: status text first, then listeners, then Close.
    /// </summary>
    private void Finish (string text)
    {
        this.SetStatusText(text);
        this.RaiseClosed();
        this.Close();
    }
    /// <summary>
    /// This covers closing by the window's close box or by Alt+F4, which do not go through Finish.
    /// The status text then keeps the value set in the constructor.
    /// </summary>
    protected override void OnFormClosing (FormClosingEventArgs e)
    {
        this.RaiseClosed();
        base.OnFormClosing(e);
    }
    /// <summary>
    /// Handlers run at most once. Finish calls this method and then Close, and Close reaches
    /// OnFormClosing, which calls it again. The flag stops that second call.
    /// </summary>
    private void RaiseClosed ()
    {
        if (!this.closeNotified)
        {
            this.closeNotified = true;
            // With no subscribers the delegate is null, so invoking it would throw.
            if ( this.closeHandlers != null)
            {
                this.closeHandlers();
            }
        }
    }
    /// <summary>
    /// The dialog is shown modally, parented to owner when one was given.
    /// </summary>
    public void ShowPrompt ()
    {
        if (this.owner != null)
        {
            ShowDialog(this.owner);
            return;
        }
        ShowDialog();
    }
    private void HomeLinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
    {
        Process.Start(Strings.dkd(-281438275));
    }
    private void HelpLinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
    {
        Process.Start(Strings.dkd(-281438351));
    }
    private void SiteLinkClicked (object sender, LinkLabelLinkClickedEventArgs e)
    {
        Process.Start(Strings.dkd(-281438391));
    }
    protected override void Dispose (bool disposing)
    {
        if (disposing && this.components != null)
        {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }
    private void InitializeComponent ()
    {
        this.machineCodeBox = new TextBox();
        this.keyBox = new TextBox();
        this.resultLabel = new Label();
        this.statusLabel = new Label();
        this.machineCodeLabel = new Label();
        this.keyLabel = new Label();
        this.copyButton = new Button();
        this.verifyButton = new Button();
        this.closeButton = new Button();
        this.noticeLabel = new Label();
        this.homeLink = new LinkLabel();
        this.contactLabel = new Label();
        this.codePicture = new PictureBox();
        this.helpLink = new LinkLabel();
        this.siteLink = new LinkLabel();
        ((System.ComponentModel.ISupportInitialize)this.codePicture).BeginInit();
        this.SuspendLayout();
        this.machineCodeBox.BackColor = System.Drawing.Color.White;
        this.machineCodeBox.Font = new System.Drawing.Font(Strings.dkd(-281358998), 10f);
        this.machineCodeBox.Location = new System.Drawing.Point(20, 36);
        this.machineCodeBox.Name = Strings.dkd(-281438460);
        this.machineCodeBox.ReadOnly = true;
        this.machineCodeBox.Size = new System.Drawing.Size(363, 25);
        this.machineCodeBox.TabIndex = 0;
        this.keyBox.Font = new System.Drawing.Font(Strings.dkd(-281358998), 10f);
        this.keyBox.Location = new System.Drawing.Point(20, 95);
        this.keyBox.Multiline = true;
        this.keyBox.Name = Strings.dkd(-281438477);
        this.keyBox.ScrollBars = ScrollBars.Vertical;
        this.keyBox.Size = new System.Drawing.Size(539, 148);
        this.keyBox.TabIndex = 1;
        this.resultLabel.Font = new System.Drawing.Font(Strings.dkd(-281368979), 9.163636f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.resultLabel.Location = new System.Drawing.Point(132, 70);
        this.resultLabel.Name = Strings.dkd(-281438482);
        this.resultLabel.Size = new System.Drawing.Size(221, 20);
        this.resultLabel.TabIndex = 2;
        this.resultLabel.Text = Strings.dkd(-281438978);
        this.statusLabel.Font = new System.Drawing.Font(Strings.dkd(-281368979), 9f);
        this.statusLabel.Location = new System.Drawing.Point(20, 306);
        this.statusLabel.Name = Strings.dkd(-281438497);
        this.statusLabel.Size = new System.Drawing.Size(363, 26);
        this.statusLabel.TabIndex = 3;
        this.statusLabel.Text = Strings.dkd(-281438520);
        this.machineCodeLabel.Font = new System.Drawing.Font(Strings.dkd(-281368979), 9.163636f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.machineCodeLabel.Location = new System.Drawing.Point(20, 6);
        this.machineCodeLabel.Name = Strings.dkd(-281438549);
        this.machineCodeLabel.Size = new System.Drawing.Size(100, 20);
        this.machineCodeLabel.TabIndex = 4;
        this.machineCodeLabel.Text = Strings.dkd(-281447105);
        this.keyLabel.Font = new System.Drawing.Font(Strings.dkd(-281368979), 9.163636f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.keyLabel.Location = new System.Drawing.Point(20, 68);
        this.keyLabel.Name = Strings.dkd(-281438586);
        this.keyLabel.Size = new System.Drawing.Size(100, 20);
        this.keyLabel.TabIndex = 5;
        this.keyLabel.Text = Strings.dkd(-281438607);
        this.copyButton.BackColor = System.Drawing.Color.FromArgb(0, 123, 255);
        this.copyButton.FlatStyle = FlatStyle.Flat;
        this.copyButton.Font = new System.Drawing.Font(Strings.dkd(-281368979), 9.163636f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.copyButton.ForeColor = System.Drawing.Color.White;
        this.copyButton.Location = new System.Drawing.Point(389, 33);
        this.copyButton.Name = Strings.dkd(-281438622);
        this.copyButton.Size = new System.Drawing.Size(170, 30);
        this.copyButton.TabIndex = 6;
        this.copyButton.Text = Strings.dkd(-281438627);
        this.copyButton.UseVisualStyleBackColor = false;
        this.copyButton.Click += new System.EventHandler(this.CopyButtonClick);
        this.verifyButton.BackColor = System.Drawing.Color.FromArgb(40, 167, 69);
        this.verifyButton.FlatStyle = FlatStyle.Flat;
        this.verifyButton.Font = new System.Drawing.Font(Strings.dkd(-281368979), 9.163636f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.verifyButton.ForeColor = System.Drawing.Color.White;
        this.verifyButton.Location = new System.Drawing.Point(20, 256);
        this.verifyButton.Name = Strings.dkd(-281438646);
        this.verifyButton.Size = new System.Drawing.Size(120, 35);
        this.verifyButton.TabIndex = 7;
        this.verifyButton.Text = Strings.dkd(-281438683);
        this.verifyButton.UseVisualStyleBackColor = false;
        this.verifyButton.Click += new System.EventHandler(this.VerifyButtonClick);
        this.closeButton.BackColor = System.Drawing.Color.FromArgb(108, 117, 125);
        // Because the DialogResult is Cancel, the modal dialog would close on this button even
        // without the Click handler. The handler is still needed to run Finish.
        this.closeButton.DialogResult = DialogResult.Cancel;
        this.closeButton.FlatStyle = FlatStyle.Flat;
        this.closeButton.Font = new System.Drawing.Font(Strings.dkd(-281368979), 9.163636f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.closeButton.ForeColor = System.Drawing.Color.White;
        this.closeButton.Location = new System.Drawing.Point(576, 258);
        this.closeButton.Name = Strings.dkd(-281438702);
        this.closeButton.Size = new System.Drawing.Size(144, 35);
        this.closeButton.TabIndex = 8;
        this.closeButton.Text = Strings.dkd(-281438717);
        this.closeButton.UseVisualStyleBackColor = false;
        this.closeButton.Click += new System.EventHandler(this.CloseButtonClick);
        this.noticeLabel.Font = new System.Drawing.Font(Strings.dkd(-281368979), 12f);
        this.noticeLabel.ForeColor = System.Drawing.Color.Blue;
        this.noticeLabel.Location = new System.Drawing.Point(146, 256);
        this.noticeLabel.Name = Strings.dkd(-281439754);
        this.noticeLabel.Size = new System.Drawing.Size(413, 35);
        this.noticeLabel.TabIndex = 9;
        this.noticeLabel.Text = Strings.dkd(-281439773);
        this.noticeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.homeLink.AutoSize = true;
        this.homeLink.Font = new System.Drawing.Font(Strings.dkd(-281368979), 10.47273f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.homeLink.Location = new System.Drawing.Point(586, 305);
        this.homeLink.Name = Strings.dkd(-281439790);
        this.homeLink.Size = new System.Drawing.Size(116, 21);
        this.homeLink.TabIndex = 10;
        this.homeLink.TabStop = true;
        this.homeLink.Text = Strings.dkd(-281439805);
        this.homeLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.HomeLinkClicked);
        this.contactLabel.Font = new System.Drawing.Font(Strings.dkd(-281368979), 10.47273f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.contactLabel.ForeColor = System.Drawing.Color.Blue;
        this.contactLabel.Location = new System.Drawing.Point(571, 36);
        this.contactLabel.Name = Strings.dkd(-281439814);
        this.contactLabel.Size = new System.Drawing.Size(137, 25);
        this.contactLabel.TabIndex = 12;
        this.contactLabel.Text = Strings.dkd(-281439825);
        this.contactLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        this.codePicture.BackgroundImage = ResourceImages.LoadResourceImage();
        this.codePicture.BackgroundImageLayout = ImageLayout.Zoom;
        this.codePicture.Location = new System.Drawing.Point(576, 95);
        this.codePicture.Name = Strings.dkd(-281439856);
        this.codePicture.Size = new System.Drawing.Size(144, 148);
        this.codePicture.TabIndex = 11;
        this.codePicture.TabStop = false;
        this.helpLink.AutoSize = true;
        this.helpLink.Font = new System.Drawing.Font(Strings.dkd(-281368979), 10.47273f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.helpLink.Location = new System.Drawing.Point(403, 305);
        this.helpLink.Name = Strings.dkd(-281439858);
        this.helpLink.Size = new System.Drawing.Size(148, 21);
        this.helpLink.TabIndex = 13;
        this.helpLink.TabStop = true;
        this.helpLink.Text = Strings.dkd(-281439873);
        this.helpLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.HelpLinkClicked);
        this.siteLink.AutoSize = true;
        this.siteLink.Font = new System.Drawing.Font(Strings.dkd(-281368979), 10.47273f, System.Drawing.FontStyle.Regular,
         System.Drawing.GraphicsUnit.Point, 134);
        this.siteLink.Location = new System.Drawing.Point(601, 5);
        this.siteLink.Name = Strings.dkd(-281439918);
        this.siteLink.Size = new System.Drawing.Size(74, 21);
        this.siteLink.TabIndex = 14;
        this.siteLink.TabStop = true;
        this.siteLink.Text = Strings.dkd(-281439933);
        this.siteLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.SiteLinkClicked);

        this.AutoScaleDimensions = new System.Drawing.SizeF(7f, 14f);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.White;
        this.ClientSize = new System.Drawing.Size(732, 340);
        this.Controls.Add(this.siteLink);
        this.Controls.Add(this.helpLink);
        this.Controls.Add(this.contactLabel);
        this.Controls.Add(this.codePicture);
        this.Controls.Add(this.homeLink);
        this.Controls.Add(this.noticeLabel);
        this.Controls.Add(this.closeButton);
        this.Controls.Add(this.verifyButton);
        this.Controls.Add(this.copyButton);
        this.Controls.Add(this.keyLabel);
        this.Controls.Add(this.machineCodeLabel);
        this.Controls.Add(this.statusLabel);
        this.Controls.Add(this.resultLabel);
        this.Controls.Add(this.keyBox);
        this.Controls.Add(this.machineCodeBox);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = Strings.dkd(-281439950);
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = Strings.dkd(-281439963);
        this.Load += new System.EventHandler(this.DialogLoad);
        ((System.ComponentModel.ISupportInitialize)this.codePicture).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
/// <summary>
/// Data carrier for a JSON response. The attribute names must match the JSON field names exactly.
/// </summary>
internal sealed class ProjectResponse : StatusMessage
{
    private bool success;
    private string projectId;
    private string projectName;
    private string hostFilePath;
    private string message;
    private string error;
    /// <summary>
    /// Null when the JSON omits the field. No empty list is created by default.
    /// </summary>
    private System.Collections.Generic.List<ProjectInfo2> availableProjects;
    public ProjectResponse()
    {
    }
    [Newtonsoft.Json.JsonPropertyAttribute("success")]
    public bool Success
    {
        get
        {
            return this.success;
        }
        set
        {
            this.success = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("projectId")]
    public string ProjectId
    {
        get
        {
            return this.projectId;
        }
        set
        {
            this.projectId = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("projectName")]
    public string ProjectName
    {
        get
        {
            return this.projectName;
        }
        set
        {
            this.projectName = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("hostFilePath")]
    public string HostFilePath
    {
        get
        {
            return this.hostFilePath;
        }
        set
        {
            this.hostFilePath = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("message")]
    public string Message
    {
        get
        {
            return this.message;
        }
        set
        {
            this.message = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("error")]
    public string Error
    {
        get
        {
            return this.error;
        }
        set
        {
            this.error = value;
        }
    }
    [Newtonsoft.Json.JsonPropertyAttribute("availableProjects")]
    public System.Collections.Generic.List<ProjectInfo2> AvailableProjects
    {
        get
        {
            return this.availableProjects;
        }
        set
        {
            this.availableProjects = value;
        }
    }
}
