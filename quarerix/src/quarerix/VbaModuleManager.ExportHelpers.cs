using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// With GetProperty, any args are passed as indexer arguments, so one helper covers plain
        /// and indexed property reads.
        /// </summary>
        private static object GetDynamicMember(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, target, args);
        }

        /// <summary>
        /// Returns null when either input is null or nothing matches. An item whose read throws is
        /// skipped rather than ending the search.
        /// </summary>
        private object FindMatchingItem(object owner, object target)
        {
            if (owner == null || target == null)
            {
                return null;
            }
            foreach (object item in (IEnumerable)GetDynamicMember(owner, StringTable.dkd(-281296735)))
            {
                try
                {
                    object value = GetDynamicMember(item, StringTable.dkd(-281296773));
                    if (value == null)
                    {
                        continue;
                    }
                    try
                    {
                        // A failed dynamic comparison is swallowed so the case-insensitive string
                        // comparison below still runs.
                        if ((dynamic)value == (dynamic)target)
                        {
                            return item;
                        }
                    }
                    catch
                    {
                    }
                    if (string.Equals((string)GetDynamicMember(value, StringTable.dkd(-281345224)), (string)GetDynamicMember(target, StringTable.dkd(-281345224)), StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        private string FormatQualifiedName(string kind, string value)
        {
            // These two kinds are returned as they are, and the value is ignored.
            if (kind.Equals(StringTable.dkd(-281296557), StringComparison.OrdinalIgnoreCase) || kind.Equals(StringTable.dkd(-281384641), StringComparison.OrdinalIgnoreCase))
            {
                return kind;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                // A blank value falls back to using the kind itself as the inner text.
                return kind + StringTable.dkd(-281331899) + kind + StringTable.dkd(-281341390);
            }
            string text = value.Trim();
            // Input that is already wrapped is returned trimmed, which keeps it from being wrapped
            // twice.
            if (text.StartsWith(kind + StringTable.dkd(-281331899), StringComparison.OrdinalIgnoreCase) && text.EndsWith(StringTable.dkd(-281341390), StringComparison.Ordinal))
            {
                return text;
            }
            return kind + StringTable.dkd(-281331899) + text + StringTable.dkd(-281341390);
        }

        private void WriteCodeToFile(object component, string path)
        {
            object module = GetDynamicMember(component, StringTable.dkd(-281345254));
            if ((dynamic)GetDynamicMember(module, StringTable.dkd(-281345233)) > 0)
            {
                object code = GetDynamicMember(module, StringTable.dkd(-281345269), 1, GetDynamicMember(module, StringTable.dkd(-281345233)));
                typeof(File).InvokeMember(StringTable.dkd(-281281584), BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { path, code, new UTF8Encoding(false) });
                return;
            }
            // An empty module still produces a file. Both writes use UTF-8 without a byte-order
            // mark.
            File.WriteAllText(path, string.Empty, (Encoding)new UTF8Encoding(false));
        }

        private void DeployToFolder(object component, string folder)
        {
            // Creating a folder that already exists does nothing, and the deployer gets a folder
            // that exists.
            Directory.CreateDirectory(folder);
            typeof(ComDeployer).InvokeMember(StringTable.dkd(-281453817), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { component, folder, true });
        }
    }
}
