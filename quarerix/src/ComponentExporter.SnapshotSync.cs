using System;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics.Eventing;
using System.Runtime.ConstrainedExecution;
using System.Linq;
using Fleck;

internal sealed partial class ComponentExporter
{
    /// <summary>
    /// Compares each tracked module's code with its snapshot and exports the ones that changed,
    /// then forgets modules that no longer exist.
    /// </summary>
    private void SyncItems(object source, Dictionary<string, string> snapshots)
    {
        var dynamicSource = new DynamicSource();
        try
        {
            if (SyncDisabled) return;

            if (BackupInProgress || ActionGate.IsRunning() || IsHoldActive()) return;

            var newPids = new HashSet<string>();

            foreach (var process in dynamicSource.Enumerate(((dynamic)source).VBComponents))
            {
                if (IsHoldActive())
                    break;
                try
                {
                    var id = process.Id;
                    newPids.Add(id);

                    if (!seenKeys.Contains(id))
                    {
                        if (ShouldTrack(process))
                        {
                            seenKeys.Add(id);
                        }
                        else
                        {
                            // Modules that ShouldTrack rejects are left out of the current set, so
                            // they are never treated as removed.
                            newPids.Remove(id);
                            continue;
                        }
                    }

                    var module = GetCodeModule(process);
                    if (module == null)
                    {
                        // A module without code is skipped but stays in the current set, so its
                        // entry is kept.
                        continue;
                    }

                    var content = ReadContent(module);
                    if (snapshots.ContainsKey(id))
                    {
                        if (snapshots[id] != content)
                        {
                            bool recentlyWritten = false;
                            lock (fileLock)
                            {
                                DateTime last;
                                if (fileTimestamps.TryGetValue((string)id, out last))
                                {
                                    // A module written from file within the last 30 seconds is
                                    // treated as just loaded. Its new code becomes the snapshot
                                    // and is not exported back. An entry 30 seconds or older is
                                    // dropped, so the next change exports normally.
                                    if ((DateTime.Now - last).TotalSeconds < 30)
                                    {
                                        recentlyWritten = true;
                                    }
                                    else
                                    {
                                        fileTimestamps.Remove((string)id);
                                    }
                                }
                            }

                            if (recentlyWritten)
                            {
                                snapshots[id] = content;
                            }
                            else
                            {
                                MarkAttempt(id);
                                lastProbeTime = DateTime.Now;
                                if (TryRegister(process, content, HashToBase64(content)))
                                {
                                    // The snapshot moves only when the export succeeds, so a
                                    // failed export is tried again on a later pass.
                                    snapshots[id] = content;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The first time a module is seen, only its snapshot is recorded and
                        // nothing is exported.
                        snapshots[id] = content;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Removal runs only while no hold is active. A hold that starts partway through stops
            // it.
            if (!IsHoldActive())
            {
                foreach (var removedPid in seenKeys.Except(newPids).ToList())
                {
                    if (IsHoldActive())
                        break;
                    DeleteEntry(removedPid);
                    snapshots.Remove(removedPid);
                }
            }
            // The ids seen on this pass become the baseline for the next pass's removal check.
            seenKeys = newPids;
        }
        finally
        {
            ((IDisposable)dynamicSource).Dispose();
        }
    }
}
