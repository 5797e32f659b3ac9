/*
 * Tracks the licensing state for one session. At construction it restores the first-seen time, the
 * last-seen time and per-item usage counts from a ConfigStore, reads the last stamped key from a
 * StampStore and builds a UsageCounter from them. BuildStatus validates candidate keys, picks the
 * best one, re-commits it when the stored copies disagree and derives the remaining days, falling
 * back to the counter's days. ResolveItem validates and optionally persists a key. ConsumeQuota
 * and CheckQuota call BuildStatus first and then check per-item counts, and only ConsumeQuota
 * increments and saves them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using quarerix;

internal sealed partial class SyncSession
{
    /// <summary>
    /// These collaborators are set once by the constructor and used by every other method.
    /// </summary>
    internal SessionValidator Session;
    internal UsageCounter Quota;
    internal ConfigStore StateStore;
    internal StampStore ManifestSource;

    private string folderPath;
    /// <summary>
    /// Holds the last known key: the constructor seeds it from the stamp, BuildStatus replaces it
    /// with the best valid candidate, and ResolveItem replaces it after a successful commit.
    /// </summary>
    private string activeKey;

    internal SyncSession(string projectBasePath, string pipelineDir,
        Dictionary<string, ConfigEntry2> subscriptions, int syncFolderLimitMb,
        string syncFolder)
    {
        Stopwatch swTotal = Stopwatch.StartNew();
        LogWriter.WriteLog("[生命周期] 开始核心命令生命周期初始化");

        Stopwatch swStun = LogWriter.StartTimer("StunClient初始化");
        this.Session = new SessionValidator(projectBasePath, pipelineDir);
        LogWriter.LogElapsed("StunClient初始化", swStun, null);

        this.folderPath = syncFolder;
        this.activeKey = null;

        Stopwatch swCs = LogWriter.StartTimer("时间服务初始化");
        DateTime now = ClockProvider.GetCurrentTime();
        LogWriter.LogElapsed("时间服务初始化", swCs, null);

        // Both times start at now and the counts start empty, so a missing or unreadable store
        // still yields a usable counter.
        DateTime firstSeen = now;
        Dictionary<string, int> counts = new Dictionary<string, int>();
        DateTime lastSeen = now;

        string sessionId = this.Session.GetSessionId();
        VolumeInfo.ndn(sessionId);
        VolumeInfo.ndn("开始构造 BackupHandler");

        this.StateStore = new ConfigStore(sessionId, Strings.dkd(-281439454));
        VolumeInfo.ndn(Strings.dkd(-281439457));

        this.ManifestSource = new StampStore(syncFolder);

        ActivationService.SetCachePath(syncFolder);
        VolumeInfo.ndn(Strings.dkd(-281439502));

        // A null result means there is no stored state; the else branch below then writes a fresh
        // record.
        Dictionary<string, object> syncData = this.StateStore.Load();
        VolumeInfo.ndn(Strings.dkd(-281439549));

        Stopwatch swReadSync = LogWriter.StartTimer("读取同步数据");
        // The time is read again after loading, so the future-date check compares against the
        // current moment.
        now = ClockProvider.GetCurrentTime();
        LogWriter.LogElapsed("读取同步数据", swReadSync, null);

        if (syncData != null)
        {
            VolumeInfo.ndn(Strings.dkd(-281439641));
            try
            {
                if (syncData.ContainsKey(Strings.dkd(-281439662)))
                {
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281439679), syncData[Strings.dkd(-281439662)]));
                    // The stored first-seen value must already be a DateTime; any other stored
                    // type fails this cast and drops to the catch, which resets the record. A
                    // first-seen time later than now is clamped to now.
                    firstSeen = (DateTime)syncData[Strings.dkd(-281439662)];
                    if (firstSeen > now)
                    {
                        VolumeInfo.ndn(Strings.dkd(-281439688));
                        firstSeen = now;
                    }
                }

                if (syncData.ContainsKey(Strings.dkd(-281436673)))
                {
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281436716), syncData[Strings.dkd(-281436673)]));
                    try
                    {
                        // A last-seen value that does not parse is ignored, and lastSeen stays at
                        // now.
                        lastSeen = DateTime.Parse(syncData[Strings.dkd(-281436673)].ToString());
                    }
                    catch
                    {
                    }
                }

                if (syncData.ContainsKey(Strings.dkd(-281436725)))
                {
                    string text = syncData[Strings.dkd(-281436725)].ToString();
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281436761), text));
                    // Counts are stored as a JSON string that maps item keys to use counts.
                    counts = global::Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(text);
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281436770), counts.Count));
                }
            }
            catch (Exception ex)
            {
                VolumeInfo.ndn(Strings.dkd(-281436841) + ex.StackTrace);
                try
                {
                    // On any read failure the whole record is rewritten with first-seen and
                    // last-seen set to now and with whatever counts were read before the failure;
                    // a failed save is only logged.
                    firstSeen = now;
                    Dictionary<string, object> fields = new Dictionary<string, object>
                    {
                        { Strings.dkd(-281439662), firstSeen.ToString(Strings.dkd(-281436862)) },
                        { Strings.dkd(-281436673), now.ToString(Strings.dkd(-281436862)) },
                        { Strings.dkd(-281436725), global::Newtonsoft.Json.JsonConvert.SerializeObject(counts) }
                    };
                    bool result = this.StateStore.SaveAll(fields);
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281436872), result));
                }
                catch (Exception ex2)
                {
                    VolumeInfo.ndn(Strings.dkd(-281436919) + ex2.StackTrace);
                }
            }
        }
        else
        {
            VolumeInfo.ndn(Strings.dkd(-281436950));
            try
            {
                // On first run the record is created with both times at now and an empty count
                // map.
                firstSeen = now;
                Dictionary<string, object> fields = new Dictionary<string, object>
                {
                    { Strings.dkd(-281439662), firstSeen.ToString(Strings.dkd(-281436862)) },
                    { Strings.dkd(-281436673), now.ToString(Strings.dkd(-281436862)) },
                    { Strings.dkd(-281436725), global::Newtonsoft.Json.JsonConvert.SerializeObject(counts) }
                };
                bool result = this.StateStore.SaveAll(fields);
                VolumeInfo.ndn(string.Format(Strings.dkd(-281436872), result));
            }
            catch (Exception ex3)
            {
                VolumeInfo.ndn(Strings.dkd(-281436991) + ex3.StackTrace);
            }
        }

        // The stamp value becomes the initial active key, which BuildStatus later validates as its
        // third candidate.
        this.activeKey = this.ManifestSource.ReadStampValue();
        if (!string.IsNullOrEmpty(this.activeKey))
        {
            VolumeInfo.ndn(string.Format(Strings.dkd(-281437018), this.activeKey));
        }
        else
        {
            VolumeInfo.ndn(Strings.dkd(-281437041));
        }

        // The counter is built last so that it receives the first-seen time after the clamping and
        // reset rules above; last-seen and counts are applied afterwards.
        this.Quota = new UsageCounter(subscriptions, syncFolderLimitMb, firstSeen);
        this.Quota.SetLastSeen(lastSeen);
        this.Quota.MergeCounts(counts);
        VolumeInfo.ndn(Strings.dkd(-281437098));
    }

    internal string GetSessionKey()
    {
        return this.Session.GetSessionId();
    }

    /// <summary>
    /// Candidates from the stamp, the registry value and activeKey are passed to AddCandidate. Each
    /// collected key is validated, and only enabled ones with values are kept, with an expiry read
    /// from their values. The list is then sorted with the cached comparison, and the first item
    /// wins.
    /// </summary>
    internal StatusResult BuildStatus()
    {
        SyncSession.ItemCollection collection = new SyncSession.ItemCollection();
        StatusResult status = new StatusResult();
        status.hws(this.Session.GetSessionId());
        status.hws(ClockProvider.GetCurrentTime());

        StateRecord stamp = this.ManifestSource.ReadStamp();
        string registryValue = this.ManifestSource.ReadRegistryValue();
        DateTime? registryTime = this.ManifestSource.ReadRegistryTimestamp();
        collection.items = new List<SyncSession.ItemRecord>();
        Action<string, DateTime?> addCandidate = collection.AddCandidate;
        addCandidate(stamp.GetLabel(), stamp.GetExpiry());
        addCandidate(registryValue, registryTime);
        // activeKey carries no timestamp, so it is added with a null time.
        addCandidate(this.activeKey, null);

        List<SyncSession.ItemRecord> list = new List<SyncSession.ItemRecord>();
        foreach (SyncSession.ItemRecord item in collection.items)
        {
            ClientOptions validated = this.Session.Validate(item.GetKey(), false);
            if (validated.IsEnabled() && validated.GetValues() != null)
            {
                item.SetValues(validated.GetValues());
                // Only the date part of the parsed expiry is kept, so a time of day in the stored
                // value does not shift the day count.
                DateTime parsed = ParseFlexibleDate(validated.GetValues()[Strings.dkd(-281448632)].ToString());
                item.SetExpiry(parsed.Date);
                list.Add(item);
            }
        }

        list.Sort(SyncSession.DelegateCache.sortComparison ?? (SyncSession.DelegateCache.sortComparison = new Comparison<SyncSession.ItemRecord>(SyncSession.DelegateCache.instance.CompareItems)));

        bool expired = false;
        if (list.Count > 0)
        {
            SyncSession.ItemRecord top = list[0];
            this.activeKey = top.GetKey();
            // The winning key is written back whenever the stamp is inactive or either stored copy
            // differs from it, which keeps the stamp and the registry value in step with the
            // chosen key.
            if (!stamp.IsActive() ||
                !string.Equals(stamp.GetLabel(), top.GetKey(), StringComparison.Ordinal) ||
                !string.Equals(registryValue, top.GetKey(), StringComparison.Ordinal))
            {
                bool committed = this.ManifestSource.CommitStamp(top.GetKey());
                VolumeInfo.ndn(string.Format(Strings.dkd(-281437119), committed));
            }

            DateTime dateTime2 = status.nfb();
            DateTime date = dateTime2.Date;
            // Days left include today: an expiry on day 10 with today on day 8 gives 2 + 1 = 3, an
            // expiry of today gives 1, and an expiry two days ago gives -1, which is then set to
            // 0.
            status.hwr((int)(top.GetExpiry() - date).TotalDays + 1);
            if (status.nfa() < 0)
            {
                status.hwr(0);
            }

            if (status.nfa() > 0)
            {
                status.hwr(true);
                // When the value under this field equals that same constant string, one label is
                // set, otherwise the other; the method then returns without consulting the quota.
                if (top.GetValues()[Strings.dkd(-281448638)].ToString() == Strings.dkd(-281448638))
                {
                    status.hwr(Strings.dkd(-281446939));
                }
                else
                {
                    status.hwr(Strings.dkd(-281446956));
                }

                status.hwr(top.GetExpiry());
                return status;
            }

            // A valid key with no days left is marked expired, which only changes the label chosen
            // below.
            expired = true;
        }

        status.hwr(false);
        status.hwr(expired ? Strings.dkd(-281436172) : Strings.dkd(-281446956));
        DateTime expiryDate;
        // Without a usable key the result comes from the quota counter: the expiry is the status
        // time plus the counter's remaining days, or the status time itself when none remain.
        if (this.Quota.GetRemainingDays() <= 0)
        {
            expiryDate = status.nfb();
        }
        else
        {
            DateTime dateTime2 = status.nfb();
            expiryDate = dateTime2.AddDays(this.Quota.GetRemainingDays());
        }

        status.hwr(expiryDate);
        status.hwr(this.Quota.GetRemainingDays());
        return status;
    }

    /// <summary>
    /// Validates wpath and, depending on the flags, confirms it remotely and stores it. With
    /// requireStrictRule the remote text must arrive before anything is stored. With persist the
    /// stamp is committed, and activeKey is updated only if the commit succeeds. Persist without
    /// strict mode also starts a background fetch after the commit.
    /// </summary>
    internal ClientOptions ResolveItem(string wpath, bool persist, bool requireStrictRule)
    {
        VolumeInfo.ndn(string.Format(Strings.dkd(-281436189), persist, requireStrictRule));
        VolumeInfo.ndn(string.Format(Strings.dkd(-281436268), this.GetSessionKey()));
        VolumeInfo.ndn(string.Format(Strings.dkd(-281436315), string.IsNullOrEmpty(wpath) ? 0 : wpath.Length));

        ClientOptions options = this.Session.Validate(wpath, false);
        VolumeInfo.ndn(string.Format(Strings.dkd(-281436366), options.IsEnabled(), options.GetName()));

        if (!options.IsEnabled())
        {
            VolumeInfo.ndn(string.Format(Strings.dkd(-281436425), options.GetName()));
            // A rejected key returns a new disabled result that keeps the validator's name and
            // values.
            return new ClientOptions(false, options.GetName(), options.GetValues());
        }

        if (requireStrictRule)
        {
            VolumeInfo.ndn(Strings.dkd(-281436476));
            string text = ActivationService.FetchRemoteText(wpath, SyncSession.DelegateCache.clearAction ?? (SyncSession.DelegateCache.clearAction = new Action(SyncSession.DelegateCache.instance.OnFetchCompleted)));

            VolumeInfo.ndn(string.Format(Strings.dkd(-281436501), (text == null) ? Strings.dkd(-281336305) : text));

            // A null reply and one specific reply both reject the key before anything is
            // persisted.
            if (text == null)
            {
                VolumeInfo.ndn(Strings.dkd(-281436548));
                return new ClientOptions(false, Strings.dkd(-281436597), null);
            }
            if (text == Strings.dkd(-281339745))
            {
                VolumeInfo.ndn(Strings.dkd(-281436652));
                return new ClientOptions(false, Strings.dkd(-281437715), null);
            }

            VolumeInfo.ndn(string.Format(Strings.dkd(-281437770), text));
        }

        if (persist)
        {
            VolumeInfo.ndn(Strings.dkd(-281437817));
            bool flag = this.ManifestSource.CommitStamp(wpath);
            VolumeInfo.ndn(string.Format(Strings.dkd(-281437864), flag));
            if (!flag)
            {
                VolumeInfo.ndn(Strings.dkd(-281437907));
                // A failed commit leaves activeKey unchanged and reports failure with the
                // validated values.
                return new ClientOptions(false, Strings.dkd(-281438020), options.GetValues());
            }
            this.activeKey = wpath;
        }

        if (!requireStrictRule && persist)
        {
            // UpdateContext captures the path, the store and this session so that its Apply
            // callback can run when the background fetch completes.
            SyncSession.UpdateContext context = new SyncSession.UpdateContext();
            context.path = wpath;
            context.store = this.ManifestSource;
            context.owner = this;
            VolumeInfo.ndn(Strings.dkd(-281438115));
            ActivationService.StartBackgroundFetch(context.path, new Action(context.Apply), SyncSession.DelegateCache.logAction ?? (SyncSession.DelegateCache.logAction = new Action<string>(SyncSession.DelegateCache.instance.OnFetchFailed)));
        }

        VolumeInfo.ndn(Strings.dkd(-281438178));
        return new ClientOptions(true, options.GetName(), options.GetValues());
    }

    /// <summary>
    /// When BuildStatus reports a true flag, the matching label and days above zero, the call
    /// succeeds with -1 remaining and nothing is counted. Otherwise an expired counter denies the
    /// call. If neither applies, the per-item limit from Tokens (0 when wpath has no entry) minus
    /// the used count decides.
    /// </summary>
    internal ConsumeResult ConsumeQuota(string wpath)
    {
        StatusResult status = this.BuildStatus();
        if (status.hwr() && status.ney() == Strings.dkd(-281446939) && status.nfa() > 0)
        {
            return new ConsumeResult(true, Strings.dkd(-281446939), Strings.dkd(-281437213), new Dictionary<string, object>
            {
                { Strings.dkd(-281458169), -1 },
                { Strings.dkd(-281446926), status.nfa() }
            });
        }

        if (this.Quota.IsExpired())
        {
            return new ConsumeResult(false, Strings.dkd(-281437224), Strings.dkd(-281437235), new Dictionary<string, object>
            {
                { Strings.dkd(-281458169), 0 },
                { Strings.dkd(-281446926), 0 }
            });
        }

        int used = this.Quota.GetCount(wpath);
        int total = this.Quota.Tokens.ContainsKey(wpath) ? this.Quota.Tokens[wpath].msn : 0;
        if (total - used <= 0)
        {
            return new ConsumeResult(false, Strings.dkd(-281437224), Strings.dkd(-281437256), new Dictionary<string, object>
            {
                { Strings.dkd(-281458169), 0 },
                { Strings.dkd(-281446926), this.Quota.GetRemainingDays() }
            });
        }

        // The increment and the save happen only after the check passes: with a limit of 5 and 4
        // used, the call succeeds, the count becomes 5, and 0 remaining is returned.
        this.Quota.Increment(wpath);
        this.PersistCounts();
        int remaining = total - this.Quota.GetCount(wpath);
        return new ConsumeResult(true, Strings.dkd(-281437224), Strings.dkd(-281437291), new Dictionary<string, object>
        {
            { Strings.dkd(-281458169), remaining },
            { Strings.dkd(-281446926), this.Quota.GetRemainingDays() }
        });
    }

    /// <summary>
    /// Makes the same decision as ConsumeQuota without incrementing or saving, so remaining is the
    /// count before use: with a limit of 5 and 4 used, it reports 1.
    /// </summary>
    internal ConsumeResult CheckQuota(string wpath)
    {
        StatusResult status = this.BuildStatus();
        if (status.hwr() && status.ney() == Strings.dkd(-281446939) && status.nfa() > 0)
        {
            return new ConsumeResult(true, Strings.dkd(-281446939), Strings.dkd(-281437213), new Dictionary<string, object>
            {
                { Strings.dkd(-281458169), -1 },
                { Strings.dkd(-281446926), status.nfa() }
            });
        }

        if (this.Quota.IsExpired())
        {
            return new ConsumeResult(false, Strings.dkd(-281437224), Strings.dkd(-281437235), new Dictionary<string, object>
            {
                { Strings.dkd(-281458169), 0 },
                { Strings.dkd(-281446926), 0 }
            });
        }

        int used = this.Quota.GetCount(wpath);
        int remaining = (this.Quota.Tokens.ContainsKey(wpath) ? this.Quota.Tokens[wpath].msn : 0) - used;
        if (remaining <= 0)
        {
            return new ConsumeResult(false, Strings.dkd(-281437224), Strings.dkd(-281437256), new Dictionary<string, object>
            {
                { Strings.dkd(-281458169), 0 },
                { Strings.dkd(-281446926), this.Quota.GetRemainingDays() }
            });
        }

        return new ConsumeResult(true, Strings.dkd(-281437224), Strings.dkd(-281437291), new Dictionary<string, object>
        {
            { Strings.dkd(-281458169), remaining },
            { Strings.dkd(-281446926), this.Quota.GetRemainingDays() }
        });
    }

    /// <summary>
    /// Reloads the stored record and replaces only the counts field, so the saved first-seen and
    /// last-seen entries are kept; an absent record starts a new map.
    /// </summary>
    private void PersistCounts()
    {
        Dictionary<string, object> dictionary = this.StateStore.Load() ?? new Dictionary<string, object>();
        dictionary[Strings.dkd(-281436725)] = global::Newtonsoft.Json.JsonConvert.SerializeObject(this.Quota.CloneCounts());
        this.StateStore.SaveAll(dictionary);
    }

    internal string GetLatestVersion()
    {
        return this.ManifestSource.ReadStampValue();
    }

    public UsageCounter GetQuotaLedger()
    {
        return this.Quota;
    }

    /// <summary>
    /// Tries a direct parse with the current culture first. If that fails, listed fragments are
    /// removed ignoring case, further fragments are removed, certain characters become '-', ':' or
    /// space separators, and a regex replacement is applied. Exact formats and then an
    /// invariant-culture parse are tried last. Null or blank input throws ArgumentException, and
    /// text that no step accepts throws FormatException.
    /// </summary>
    private static DateTime ParseFlexibleDate(string v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            throw new ArgumentException(Strings.dkd(-281437300));
        }

        v = v.Trim();
        if (DateTime.TryParse(v, out var result))
        {
            return result;
        }

        string text = v;
        string[] array = new string[]
        {
            Strings.dkd(-281437319),
            Strings.dkd(-281437334),
            Strings.dkd(-281437345),
            Strings.dkd(-281437376),
            Strings.dkd(-281437387),
            Strings.dkd(-281437402),
            Strings.dkd(-281437397),
            Strings.dkd(-281437412),
            Strings.dkd(-281437437),
            Strings.dkd(-281437450),
            Strings.dkd(-281437443),
            Strings.dkd(-281437472),
            Strings.dkd(-281437481),
            Strings.dkd(-281437478),
            Strings.dkd(-281437503),
            Strings.dkd(-281437518)
        };

        foreach (string pattern in array)
        {
            // Each fragment is escaped so that it is matched literally rather than as a regex
            // pattern.
            text = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(pattern), string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        text = text.Replace(Strings.dkd(-281437511), string.Empty)
                   .Replace(Strings.dkd(-281437524), string.Empty)
                   .Replace(Strings.dkd(-281437549), string.Empty)
                   .Replace(Strings.dkd(-281437544), string.Empty)
                   .Replace(Strings.dkd(-281437567), string.Empty)
                   .Replace(Strings.dkd(-281437578), string.Empty)
                   .Replace('\u5e74', '-')
                   .Replace('\u6708', '-')
                   .Replace('\u65e5', ' ')
                   .Replace('\u65f6', ':')
                   .Replace('\u5206', ':')
                   .Replace(Strings.dkd(-281437569), string.Empty)
                   .Replace('\u3000', ' ')
                   .Replace('\t', ' ');

        // The pattern and its replacement both come from Strings.dkd, and the result is trimmed
        // before the exact formats are tried.
        text = System.Text.RegularExpressions.Regex.Replace(text, Strings.dkd(-281437596), Strings.dkd(-281330820)).Trim();

        string[] array2 = new string[]
        {
            Strings.dkd(-281437590),
            Strings.dkd(-281437603),
            Strings.dkd(-281437623),
            Strings.dkd(-281437664),
            Strings.dkd(-281437677),
            Strings.dkd(-281437681),
            Strings.dkd(-281442842),
            Strings.dkd(-281442850),
            Strings.dkd(-281447090),
            Strings.dkd(-281442892)
        };

        if (DateTime.TryParseExact(text, array2, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            return result;
        }

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            return result;
        }

        throw new FormatException(string.Format(Strings.dkd(-281442907), v));
    }

    private sealed partial class ItemRecord
    {
        /// <summary>
        /// Holds one candidate key with its validated values and expiry; BuildStatus sorts a list
        /// of these and takes the first.
        /// </summary>
        private string key;
        private DateTime? startDate;
        private Dictionary<string, object> values;
        private DateTime expiry;
    }

    private sealed partial class UpdateContext
    {
        /// <summary>
        /// Captured state for the background-fetch callback started in ResolveItem.
        /// </summary>
        public StampStore store;
        public string path;
        public SyncSession owner;
    }

    private sealed partial class ItemCollection
    {
        /// <summary>
        /// The list that AddCandidate fills in BuildStatus; it is assigned before the first call.
        /// </summary>
        public List<SyncSession.ItemRecord> items;
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Delegates are created on first use and stored here, so later calls reuse the same
        /// instances.
        /// </summary>
        public static Comparison<SyncSession.ItemRecord> sortComparison;

        public static Action clearAction;

        public static Action<string> logAction;

        /// <summary>
        /// A single instance whose methods back the cached delegates.
        /// </summary>
        public static readonly SyncSession.DelegateCache instance = new SyncSession.DelegateCache();
    }

    private sealed partial class PendingItem
    {
        public string pendingId;
    }
}
