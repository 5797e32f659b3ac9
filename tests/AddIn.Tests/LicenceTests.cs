using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using LicenceServer;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using quarerix;
using Xunit;

namespace AddIn.Tests
{
    // The licence channel and its checks, on a machine with no licence key. The add-in's
    // public key is not in the repository; where a session needs one, a throwaway key stands in
    // for it, and no token that it would accept for this machine is ever made.
    public class LicenceTests : IDisposable
    {
        private static readonly AsymmetricCipherKeyPair Throwaway = NewKeyPair();
        private static readonly AsymmetricCipherKeyPair Other = NewKeyPair();

        private readonly string folder = Path.Combine(Path.GetTempPath(), "g9-licence-" + Guid.NewGuid().ToString("N"));

        private string Stamp => Path.Combine(folder, "licence.dat");

        public void Dispose()
        {
            new StampStore(Stamp).CommitStamp(string.Empty);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>The trial and key session as EntryFactory builds it (7 trial days), and the channel over it.</summary>
        private SyncSession Session()
        {
            return EntryFactory.CreateEntry(Pem(Throwaway.Public), null, new Dictionary<string, ConfigEntry2>(), 7, Stamp);
        }

        private Workspace Channel()
        {
            return new Workspace(Pem(Throwaway.Public), null, Stamp, null, "notice", 7);
        }

        private static string D(int id)
        {
            return Strings.dkd(id);
        }

        /// <summary>Runs show and closes the window of type T once it is up; says whether it came up.</summary>
        internal static bool CloseWindow<T>(Action show) where T : Form
        {
            bool shown = false;
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is T)
                        {
                            shown = true;
                            timer.Stop();
                            form.Close();
                            return;
                        }
                    }
                };
                timer.Start();
                show();
            }
            return shown;
        }

        [Fact]
        public void ChannelWithoutKeyIsNotAliveAndNotifies()
        {
            // As Connect creates it: no public key of the add-in here, so nothing can be activated.
            Workspace bare = new Workspace(null, null, Stamp, null, "notice", 7);
            Assert.False(bare.IsActive() || bare.IsExpired());
            Assert.Equal(VolumeInfo.fuu(null).GetName(), bare.GetHardwareId());
            Assert.True(CloseWindow<Form>(bare.NotifyUnavailable));

            Workspace channel = Channel();
            int raised = 0;
            channel.AddHandler(() => raised++);
            Assert.False(channel.IsActive() || channel.IsExpired());
            Assert.Equal(bare.GetHardwareId(), channel.GetHardwareId());
            Assert.True(CloseWindow<DeviceCodeDialog>(channel.NotifyUnavailable));
            Assert.Equal(0, raised);
            Assert.Null(new StampStore(Stamp).ReadStampValue());
        }

        [Fact]
        public void InvalidKeyIsRefusedBeforeAndByTheLicenceServer()
        {
            int port;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string savedUrl = quarerix.UserConfig.AppSettings.Instance.LicenceServerUrl;
            using (RefusingLicenceServer server = new RefusingLicenceServer(port))
            {
                quarerix.UserConfig.AppSettings.Instance.LicenceServerUrl = server.Url;
                try
                {
                    SyncSession session = Session();
                    ClientOptions result = session.ResolveItem("not-a-licence-key", true, true);
                    Assert.False(result.IsEnabled());
                    Assert.Null(session.ManifestSource.ReadStampValue());
                    Assert.Equal(0, server.Requests);

                    Assert.Equal(0, ActivationService.RefreshStatus("not-a-licence-key"));
                    Assert.Null(ActivationService.FetchRemoteText("not-a-licence-key", () => throw new InvalidOperationException("revoked")));
                    Assert.Equal(2, server.Requests);
                    Assert.False(File.Exists(Path.Combine(folder, "licence.cache")));
                }
                finally
                {
                    quarerix.UserConfig.AppSettings.Instance.LicenceServerUrl = savedUrl;
                }
            }
        }

        [Fact]
        public void TrialRunningOrOverLeavesTheChannelClosed()
        {
            string machine = VolumeInfo.fuu(null).GetName();
            ConfigStore store = new ConfigStore(machine, D(-281439454));
            Dictionary<string, object> saved = store.Load();
            try
            {
                Workspace fresh = Channel();
                Assert.False(fresh.IsActive() || fresh.IsExpired());
                Assert.Equal(7, Session().BuildStatus().nfa());

                DateTime now = DateTime.Now;
                SaveTrial(store, now.AddDays(-30), now.AddDays(-30));
                SyncSession over = Session();
                Assert.True(over.GetQuotaLedger().IsExpired());
                Assert.False(over.BuildStatus().hwr());
                Assert.False(over.CheckQuota("item").Allowed);
                Workspace expired = Channel();
                Assert.False(expired.IsActive() || expired.IsExpired());

                // A clock turned back behind the last time seen gives no days back.
                SaveTrial(store, now.AddDays(-3), now.AddDays(10));
                SyncSession turnedBack = Session();
                Assert.Equal(0, turnedBack.GetQuotaLedger().GetRemainingDays());
                SaveTrial(store, now.AddDays(-3), now.AddDays(-3));
                Assert.Equal(4, Session().BuildStatus().nfa());
            }
            finally
            {
                store.SaveAll(saved ?? new Dictionary<string, object>());
            }
        }

        private static void SaveTrial(ConfigStore store, DateTime firstSeen, DateTime lastSeen)
        {
            store.SaveAll(new Dictionary<string, object>
            {
                { D(-281439662), firstSeen },
                { D(-281436673), lastSeen },
                { D(-281436725), "{}" }
            });
        }

        [Fact]
        public void TokenSignedByAnotherKeyIsRejected()
        {
            string machine = VolumeInfo.fuu(null).GetName();
            string token = SignToken(Other, machine);

            ClientOptions result = new SessionValidator(Pem(Throwaway.Public), null).Validate(token, false);
            Assert.False(result.IsEnabled());
            Assert.Equal(D(-281442098), result.GetName());

            // Saved as the licence key, neither opens the channel.
            Assert.True(new StampStore(Stamp).CommitStamp(token));
            Workspace channel = Channel();
            Assert.False(channel.IsActive() || channel.IsExpired());
        }

        [Fact]
        public void GatedJobsStopAtTheChannel()
        {
            VBE vbe = new VBE(4242);
            vbe.OpenProject("VBAProject", Path.Combine(folder, "Book1.xlsm"));
            Connect connect = new Connect();
            Field("vbe").SetValue(connect, vbe);
            object[] click = { null, false };

            // Start AI programming: the channel is not alive, so it notifies (no key here: the
            // machine-code message) and goes no further.
            Assert.True(CloseWindow<Form>(() => Method("HandleOpenButtonClick").Invoke(connect, click)));
            Assert.Null(Field("moduleManager").GetValue(connect));

            // SyncNow on a project without its folder: the machine code is asked, nothing starts.
            Assert.False(CloseWindow<Form>(() => Method("HandleButtonClick").Invoke(connect, click)));
            Assert.Null(Field("Bridge").GetValue(connect));

            // Bridge processing: a write the bridge would make is stopped and the services with it.
            Method("CreateBridge").Invoke(connect, null);
            global::ComponentExporter bridge = (global::ComponentExporter)Field("Bridge").GetValue(connect);
            bridge.StartMonitoring();
            try
            {
                string target = Path.Combine(folder, "Module1.bas");
                typeof(global::ComponentExporter).GetMethod("WriteSynchronized", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(bridge, new object[] { "Module1", "Sub A()\r\nEnd Sub\r\n", "hash", target });
                Assert.False(File.Exists(target));
                Assert.False(bridge.IsRunning());
            }
            finally
            {
                bridge.Stop();
            }
        }

        private static FieldInfo Field(string name)
        {
            return typeof(Connect).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private static MethodInfo Method(string name)
        {
            return typeof(Connect).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private static AsymmetricCipherKeyPair NewKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        private static string Pem(AsymmetricKeyParameter key)
        {
            using (StringWriter text = new StringWriter())
            {
                PemWriter pem = new PemWriter(text);
                pem.WriteObject(key);
                pem.Writer.Flush();
                return text.ToString();
            }
        }

        /// <summary>A token in the envelope PemSignatureVerifier reads, RSA-PSS signed with the given key.</summary>
        private static string SignToken(AsymmetricCipherKeyPair key, string machine)
        {
            Dictionary<string, object> claims = new Dictionary<string, object>
            {
                { D(-281448642), machine },
                { D(-281448632), DateTime.Today.AddYears(1).ToString("yyyy-MM-dd") },
                { D(-281448638), D(-281448638) }
            };
            string inner = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(claims)));
            byte[] payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Dictionary<string, object> { { D(-281341899), inner } }));
            PssSigner signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
            signer.Init(true, key.Private);
            signer.BlockUpdate(payload, 0, payload.Length);
            Dictionary<string, object> envelope = new Dictionary<string, object>
            {
                { D(-281334504), D(-281440450) },
                { D(-281440698), Convert.ToBase64String(payload) },
                { D(-281440715), Convert.ToBase64String(signer.GenerateSignature()) }
            };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope)));
        }
    }
}
