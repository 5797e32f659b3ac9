using System;
using System.Collections.Generic;

/// <summary>
/// The members of SyncSession's nested classes that BuildStatus and ResolveItem call.
/// </summary>
internal sealed partial class SyncSession
{
    private sealed partial class ItemRecord
    {
        internal ItemRecord(string key, DateTime? startDate)
        {
            this.key = key;
            this.startDate = startDate;
        }

        internal string GetKey()
        {
            return key;
        }

        internal DateTime? GetStartDate()
        {
            return startDate;
        }

        internal Dictionary<string, object> GetValues()
        {
            return values;
        }

        internal void SetValues(Dictionary<string, object> value)
        {
            values = value;
        }

        internal DateTime GetExpiry()
        {
            return expiry;
        }

        internal void SetExpiry(DateTime value)
        {
            expiry = value;
        }
    }

    private sealed partial class ItemCollection
    {
        /// <summary>
        /// Empty keys are no candidates, and a key already listed is not listed twice.
        /// </summary>
        internal void AddCandidate(string key, DateTime? startDate)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            foreach (SyncSession.ItemRecord item in items)
            {
                if (string.Equals(item.GetKey(), key, StringComparison.Ordinal))
                {
                    return;
                }
            }
            items.Add(new SyncSession.ItemRecord(key, startDate));
        }
    }

    private sealed partial class UpdateContext
    {
        /// <summary>
        /// The licence server revoked the key saved in the background check: the stamp and the
        /// session forget it, unless another key was saved in the meantime.
        /// </summary>
        internal void Apply()
        {
            VolumeInfo.ndn("licence server revoked the saved key");
            if (string.Equals(store.ReadStampValue(), path, StringComparison.Ordinal))
            {
                store.CommitStamp(string.Empty);
            }
            if (string.Equals(owner.activeKey, path, StringComparison.Ordinal))
            {
                owner.activeKey = null;
            }
        }
    }

    private sealed partial class DelegateCache
    {
        /// <summary>
        /// The key that runs longest comes first; between equal expiry dates, the one saved last.
        /// </summary>
        internal int CompareItems(SyncSession.ItemRecord left, SyncSession.ItemRecord right)
        {
            int byExpiry = right.GetExpiry().CompareTo(left.GetExpiry());
            if (byExpiry != 0)
            {
                return byExpiry;
            }
            return Nullable.Compare(right.GetStartDate(), left.GetStartDate());
        }

        internal void OnFetchCompleted()
        {
            VolumeInfo.ndn("licence server revoked the key being checked");
        }

        internal void OnFetchFailed(string message)
        {
            VolumeInfo.ndn("licence server check: " + message);
        }
    }
}
