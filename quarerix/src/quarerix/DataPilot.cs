using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO.Compression;
using Microsoft.Vbe.Interop;
using System.Reflection.Emit;

namespace quarerix
{
    /// <summary>
    /// Accepts a signed token only when it verifies and any session id it carries matches this
    /// machine's id. The id is read once, from the volume path, at construction.
    /// </summary>
    internal sealed class SessionValidator
    {
        private string volumePath;
        private PemSignatureVerifier verifier;
        private string sessionId;

        private string publicKey;

        public SessionValidator(string publicKey, string volumePath)
        {
            this.volumePath = volumePath;
            this.publicKey = publicKey;
            verifier = new PemSignatureVerifier(publicKey);
            ConfigEntry entry = VolumeInfo.fuu(volumePath);
            sessionId = entry.GetName();
            VolumeInfo.ndn(sessionId);
        }

        internal string GetSessionId()
        {
            return sessionId;
        }

        /// <summary>
        /// Never throws. Any failure, including a bad signature format, is logged and returned as a
        /// rejected result whose message carries the exception text.
        /// </summary>
        internal ClientOptions Validate(string token, bool strict)
        {
            try
            {
                VolumeInfo.ndn(string.Format(Strings.dkd(-281442938), strict));
                RequestState result = verifier.VerifyToken(token);
                VolumeInfo.ndn(string.Format(Strings.dkd(-281443003), result.GetEnabled(), result.GetLabel()));
                // A token that fails verification is rejected with the verifier's own label, and
                // no values are returned.
                if (!result.GetEnabled())
                {
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281443070), result.GetLabel()));
                    return new ClientOptions(false, result.GetLabel(), null);
                }

                Dictionary<string, object> values = result.GetValues();
                // The fallback text here is used only for logging. A token with no session id
                // skips the match check below and can still be accepted.
                string tokenSessionId = values.ContainsKey(Strings.dkd(-281448642)) ? values[Strings.dkd(-281448642)].ToString() : Strings.dkd(-281443109);
                VolumeInfo.ndn(string.Format(Strings.dkd(-281443150), tokenSessionId));
                VolumeInfo.ndn(string.Format(Strings.dkd(-281443197), sessionId));
                VolumeInfo.ndn(string.Format(Strings.dkd(-281443248), tokenSessionId == sessionId));
                // Only a session id that is present and different causes rejection.
                if (values.ContainsKey(Strings.dkd(-281448642)) && values[Strings.dkd(-281448642)].ToString() != sessionId)
                {
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281443285), tokenSessionId, sessionId));
                    return new ClientOptions(false, Strings.dkd(-281442366), null);
                }

                // This check runs only in strict mode, and only when the token carries this key.
                // Tokens without the key pass.
                if (strict && values.ContainsKey(Strings.dkd(-281448638)) && values[Strings.dkd(-281448638)].ToString() != Strings.dkd(-281448638))
                {
                    VolumeInfo.ndn(string.Format(Strings.dkd(-281442383), values[Strings.dkd(-281448638)]));
                    return new ClientOptions(false, Strings.dkd(-281442422), null);
                }

                VolumeInfo.ndn(Strings.dkd(-281442457));
                // On success the caller gets the token's full value dictionary.
                return new ClientOptions(true, Strings.dkd(-281442494), values);
            }
            catch (Exception ex)
            {
                VolumeInfo.ndn(string.Format(Strings.dkd(-281442507), ex.Message, ex.StackTrace));
                return new ClientOptions(false, string.Format(Strings.dkd(-281442550), ex.Message), null);
            }
        }
    }

    internal sealed class MessageHeader : ByteSource
    {
        private int major;
        private int minor;

        public MessageHeader() { }

        public int Major()
        {
            return major;
        }

        public void SetMajor(int value)
        {
            major = value;
        }

        public int Minor()
        {
            return minor;
        }

        public void SetMinor(int value)
        {
            minor = value;
        }

        /// <summary>
        /// Always returns 3, whatever the major and minor values are.
        /// </summary>
        public override byte ReadByte()
        {
            return 3;
        }
    }

    /// <summary>
    /// The JSON property names are the field names used on the wire between clients. Renaming a C#
    /// property leaves the message format unchanged, but editing an attribute changes it.
    /// </summary>
    internal sealed class ModuleOperationRequest : StatusMessage
    {
        public ModuleOperationRequest()
        {
        }

        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; } = Strings.dkd(-281363443);
        [Newtonsoft.Json.JsonProperty("requestId")]
        public string RequestId { get; set; }
        [Newtonsoft.Json.JsonProperty("operationType")]
        public string OperationType { get; set; }
        [Newtonsoft.Json.JsonProperty("direction")]
        public string Direction { get; set; }
        [Newtonsoft.Json.JsonProperty("moduleName")]
        public string ModuleName { get; set; }
        [Newtonsoft.Json.JsonProperty("newModuleName")]
        public string NewModuleName { get; set; }
        [Newtonsoft.Json.JsonProperty("moduleType")]
        public string ModuleType { get; set; }
        [Newtonsoft.Json.JsonProperty("content")]
        public string Content { get; set; }
        [Newtonsoft.Json.JsonProperty("sourceClientId")]
        public string SourceClientId { get; set; }
    }

    /// <summary>
    /// Writes a settings tree as indented text. Keys are sorted case-insensitively, so the same
    /// tree always gives the same text whatever order its dictionaries hold.
    /// </summary>
    internal static class ConfigFormatter
    {
        /// <summary>
        /// Throws when the context is null or its name is blank. Otherwise it writes the name, a
        /// four-value box line, the remaining non-default settings, and then each top-level node at
        /// indent 2.
        /// </summary>
        public static string Format(CallContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(Strings.dkd(-281456977));
            }

            if (string.IsNullOrWhiteSpace(context.GetName()))
            {
                throw new InvalidOperationException(Strings.dkd(-281457006));
            }

            StringBuilder builder = new StringBuilder(Strings.dkd(-281457039));
            builder.AppendLine();
            builder.AppendLine(Strings.dkd(-281457051) + Quote(context.GetName()));
            // The four box keys are written together on one line here and are skipped in the loop
            // below, so they never appear twice.
            string[] boxValues = GetBoxValues(context.GetProperties());
            builder.AppendLine(Strings.dkd(-281457068) + string.Join(Strings.dkd(-281341371), boxValues) + Strings.dkd(-281374069));
            foreach (KeyValuePair<string, string> entry in context.GetProperties().OrderBy((KeyValuePair<string, string> k) => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                // These extra value and key checks apply only at the root, on top of the shared
                // default rules in IsDefault.
                if (IsBoxKey(entry.Key) || IsDefault(null, entry.Key, entry.Value))
                {
                    continue;
                }

                if (entry.Value == Strings.dkd(-281379224) && (entry.Key.Equals(Strings.dkd(-281382757), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281382853), StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (entry.Value == Strings.dkd(-281339745) && (entry.Key.Equals(Strings.dkd(-281382785), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281382600), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281382582), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281382688), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281382703), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281382708), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281382726), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281382742), StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (entry.Value == Strings.dkd(-281457084) && entry.Key.Equals(Strings.dkd(-281382889), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (entry.Value == Strings.dkd(-281366609) && entry.Key.Equals(Strings.dkd(-281382848), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                builder.AppendLine(Strings.dkd(-281382460) + entry.Key + Strings.dkd(-281329765) + FormatValue(entry.Value));
            }

            builder.AppendLine(Strings.dkd(-281457080));
            // A null node list still writes the section header and simply leaves it empty.
            if (context.GetControls() != null)
            {
                foreach (ConfigNode node in context.GetControls())
                {
                    AppendNode(builder, node, 2);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// A node with neither states nor children is written as a single inline line at this
        /// indent. Any other node is written as a block whose nested entries sit 4 spaces deeper.
        /// </summary>
        private static void AppendNode(StringBuilder builder, ConfigNode node, int indent)
        {
            string prefix;
            List<string> parts;
            // States count only for one node type, and only when the list is non-empty. An empty
            // list falls through to the children check or the inline form.
            bool hasStates = string.Equals(node.GetControlType(), Strings.dkd(-281331752), StringComparison.OrdinalIgnoreCase) && node.GetPages() != null && node.GetPages().Count > 0;
            bool hasChildren = node.GetChildren() != null && node.GetChildren().Count > 0;
            prefix = new string(' ', indent);
            string[] boxValues;
            // Inline form. Its parts are joined with the same separator used for the box values.
            if (!hasStates && !hasChildren)
            {
                parts = new List<string>();
                parts.Add(Strings.dkd(-281457096) + Quote(node.GetControlType() ?? string.Empty));
                parts.Add(Strings.dkd(-281457107) + Quote(node.GetName() ?? string.Empty));
                parts.Add(Strings.dkd(-281457122) + string.Join(Strings.dkd(-281341371), GetBoxValues(node.GetProperties())) + Strings.dkd(-281374069));
                foreach (KeyValuePair<string, string> entry in node.GetProperties().OrderBy(l => l.Key, StringComparer.OrdinalIgnoreCase))
                {
                    if (IsBoxKey(entry.Key) || IsDefault(node.GetControlType(), entry.Key, entry.Value))
                    {
                        continue;
                    }

                    if (entry.Value == Strings.dkd(-281379224) && entry.Key.Equals(Strings.dkd(-281378948), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (entry.Value == Strings.dkd(-281339745) && (entry.Key.Equals(Strings.dkd(-281300281), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281378941), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281378921), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281381917), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281378886), StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    parts.Add(entry.Key + Strings.dkd(-281329765) + FormatValue(entry.Value));
                }

                builder.AppendLine(prefix + Strings.dkd(-281457152) + string.Join(Strings.dkd(-281341371), parts) + Strings.dkd(-281371212));
                return;
            }

            builder.AppendLine(prefix + Strings.dkd(-281458186) + Quote(node.GetControlType() ?? string.Empty));
            builder.AppendLine(prefix + Strings.dkd(-281457051) + Quote(node.GetName() ?? string.Empty));
            boxValues = GetBoxValues(node.GetProperties());
            builder.AppendLine(prefix + Strings.dkd(-281457068) + string.Join(Strings.dkd(-281341371), boxValues) + Strings.dkd(-281374069));
            foreach (KeyValuePair<string, string> entry in node.GetProperties().OrderBy(l => l.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (IsBoxKey(entry.Key) || IsDefault(node.GetControlType(), entry.Key, entry.Value))
                {
                    continue;
                }

                if (entry.Value == Strings.dkd(-281379224) && entry.Key.Equals(Strings.dkd(-281378948), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (entry.Value == Strings.dkd(-281339745) && (entry.Key.Equals(Strings.dkd(-281300281), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281378941), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281378921), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281381917), StringComparison.OrdinalIgnoreCase) || entry.Key.Equals(Strings.dkd(-281378886), StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                builder.AppendLine(prefix + Strings.dkd(-281382460) + entry.Key + Strings.dkd(-281329765) + FormatValue(entry.Value));
            }

            // States take precedence over children. When a node has states, the method returns
            // after them and its children are never written.
            if (hasStates)
            {
                builder.AppendLine(prefix + Strings.dkd(-281458183));
                foreach (SyncState state in node.GetPages())
                {
                    builder.AppendLine(prefix + Strings.dkd(-281458200) + Quote(state.GetTitle() ?? string.Empty));
                    foreach (KeyValuePair<string, string> setting in state.GetSettings().OrderBy(l => l.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        // State settings are checked against a fixed node type rather than this
                        // node's own type.
                        if (!IsBoxKey(setting.Key) && !IsDefault(Strings.dkd(-281392602), setting.Key, setting.Value))
                        {
                            builder.AppendLine(prefix + Strings.dkd(-281282733) + setting.Key + Strings.dkd(-281329765) + FormatValue(setting.Value));
                        }
                    }

                    builder.AppendLine(prefix + Strings.dkd(-281458215));
                    // A state with no entries still writes its entries header.
                    if (state.GetEntries() != null)
                    {
                        foreach (ConfigNode child in state.GetEntries())
                        {
                            AppendNode(builder, child, indent + 4);
                        }
                    }
                }

                return;
            }

            if (hasChildren)
            {
                builder.AppendLine(prefix + Strings.dkd(-281458251));
                foreach (ConfigNode child in node.GetChildren())
                {
                    AppendNode(builder, child, indent + 4);
                }
            }
        }

        /// <summary>
        /// Always returns exactly four values in a fixed key order. Missing keys become the same
        /// zero string GetNumber returns, so the box line never has gaps.
        /// </summary>
        private static string[] GetBoxValues(Dictionary<string, string> values)
        {
            return new string[4] { GetNumber(values, Strings.dkd(-281382488)), GetNumber(values, Strings.dkd(-281382497)), GetNumber(values, Strings.dkd(-281382523)), GetNumber(values, Strings.dkd(-281382519)) };
        }

        /// <summary>
        /// Returns the zero string for a missing or blank value. A whole number is printed without
        /// decimals, so "12.0" becomes "12" while "12.5" stays "12.5". Text that does not parse as
        /// a number is returned unchanged.
        /// </summary>
        private static string GetNumber(Dictionary<string, string> values, string key)
        {
            string text;
            if (!values.TryGetValue(key, out text) || string.IsNullOrWhiteSpace(text))
            {
                return Strings.dkd(-281339745);
            }

            // Invariant culture keeps the decimal separator fixed whatever the machine's locale
            // is.
            if (float.TryParse(text, global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                if (number == Math.Truncate(number))
                {
                    return ((int)number).ToString(global::System.Globalization.CultureInfo.InvariantCulture);
                }

                return number.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            }

            return text;
        }

        /// <summary>
        /// Null becomes the same token Quote uses for empty text. Boolean words, matched in any
        /// case, are normalised to one fixed spelling. Everything else goes through Quote.
        /// </summary>
        private static string FormatValue(string value)
        {
            if (value == null)
            {
                return Strings.dkd(-281345880);
            }

            if (string.Equals(value, Strings.dkd(-281379236), StringComparison.OrdinalIgnoreCase))
            {
                return Strings.dkd(-281458269);
            }

            if (string.Equals(value, Strings.dkd(-281379224), StringComparison.OrdinalIgnoreCase))
            {
                return Strings.dkd(-281458282);
            }

            return Quote(value);
        }

        /// <summary>
        /// Null and empty both map to one empty token. Text is wrapped in delimiters only when
        /// NeedsQuotes says it would otherwise be misread.
        /// </summary>
        private static string Quote(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Strings.dkd(-281345880);
            }

            if (NeedsQuotes(value))
            {
                // The first replacement runs before the delimiter itself is escaped. This order
                // means the escapes added by the second replacement are not rewritten again.
                return Strings.dkd(-281345888) + value.Replace(Strings.dkd(-281331086), Strings.dkd(-281465421)).Replace(Strings.dkd(-281345888), Strings.dkd(-281458278)) + Strings.dkd(-281345888);
            }

            return value;
        }

        /// <summary>
        /// Text needs quoting when it has a character that means something in the output syntax, or
        /// when it spells a reserved word. Reserved words are matched after lower-casing, so "TRUE"
        /// and "true" are both caught.
        /// </summary>
        private static bool NeedsQuotes(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            if (value.StartsWith(Strings.dkd(-281458301), StringComparison.Ordinal))
            {
                return true;
            }

            if (value.IndexOf(':') >= 0)
            {
                return true;
            }

            if (value.IndexOf(',') >= 0)
            {
                return true;
            }

            if (value.IndexOf('{') >= 0 || value.IndexOf('}') >= 0)
            {
                return true;
            }

            if (value.IndexOf('[') >= 0 || value.IndexOf(']') >= 0)
            {
                return true;
            }

            if (value.IndexOf('&') >= 0 || value.IndexOf('*') >= 0)
            {
                return true;
            }

            if (value.IndexOf('?') >= 0 || value.IndexOf('!') >= 0)
            {
                return true;
            }

            if (value.IndexOf('|') >= 0 || value.IndexOf('>') >= 0)
            {
                return true;
            }

            if (value.IndexOf('%') >= 0 || value.IndexOf('@') >= 0)
            {
                return true;
            }

            if (value.IndexOf('`') >= 0 || value.IndexOf('"') >= 0)
            {
                return true;
            }

            if (value.IndexOf('\'') >= 0)
            {
                return true;
            }

            string lower = value.ToLowerInvariant();
            if (lower == Strings.dkd(-281458269) || lower == Strings.dkd(-281458282) || lower == Strings.dkd(-281458293) || lower == Strings.dkd(-281458319) || lower == Strings.dkd(-281458330) || lower == Strings.dkd(-281458321) || lower == Strings.dkd(-281379135) || lower == Strings.dkd(-281458347))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether a setting can be left out of the output. Null or empty values are always
        /// omitted. Keys in the first list are always written, whatever their value. Keys in the
        /// second list are always omitted. The remaining keys are omitted only when their value
        /// equals that key's default.
        /// </summary>
        private static bool IsDefault(string nodeType, string key, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            // This check comes before every default rule, so these keys are kept even when they
            // are false or zero.
            if (key.Equals(Strings.dkd(-281300293), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382636), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281381948), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382374), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382348), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382332), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382534), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382275), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382304), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool isFalse = string.Equals(value, Strings.dkd(-281379224), StringComparison.OrdinalIgnoreCase);
            bool isTrue = string.Equals(value, Strings.dkd(-281379236), StringComparison.OrdinalIgnoreCase);
            // Zero is compared exactly, so a value such as "0.0" does not count as zero.
            bool isZero = value == Strings.dkd(-281339745);
            // These keys are omitted for any non-empty value, not only defaults.
            if (key.Equals(Strings.dkd(-281300248), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281381943), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382000), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379560), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379787), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281378870), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281381982), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (isFalse)
            {
                if (key.Equals(Strings.dkd(-281379405), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379368), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382387), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379632), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379602), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281378852), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382757), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379205), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (isTrue)
            {
                if (key.Equals(Strings.dkd(-281381934), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379329), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382038), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379643), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (isZero && (key.Equals(Strings.dkd(-281379562), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379474), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379469), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382908), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382688), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382726), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382742), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382708), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382703), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281378989), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281378998), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382848), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382826), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281379099), StringComparison.OrdinalIgnoreCase) || key.Equals(Strings.dkd(-281382316), StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // Some keys accept two spellings of their default, and either one is omitted.
            if (key.Equals(Strings.dkd(-281382813), StringComparison.OrdinalIgnoreCase))
            {
                return value == Strings.dkd(-281458339) || value == Strings.dkd(-281339745);
            }

            if (key.Equals(Strings.dkd(-281379596), StringComparison.OrdinalIgnoreCase))
            {
                return value == Strings.dkd(-281458365);
            }

            if (key.Equals(Strings.dkd(-281379668), StringComparison.OrdinalIgnoreCase))
            {
                return value == Strings.dkd(-281458357);
            }

            if (key.Equals(Strings.dkd(-281382564), StringComparison.OrdinalIgnoreCase))
            {
                return value == Strings.dkd(-281377469) || value == Strings.dkd(-281458381);
            }

            return key.Equals(Strings.dkd(-281300277), StringComparison.OrdinalIgnoreCase) && (value == Strings.dkd(-281377469) || value == Strings.dkd(-281458381));
        }

        /// <summary>
        /// Box keys are compared case-insensitively, matching the lookups the rest of the formatter
        /// uses.
        /// </summary>
        private static bool IsBoxKey(string key)
        {
            return string.Equals(key, Strings.dkd(-281382488), StringComparison.OrdinalIgnoreCase) || string.Equals(key, Strings.dkd(-281382497), StringComparison.OrdinalIgnoreCase) || string.Equals(key, Strings.dkd(-281382523), StringComparison.OrdinalIgnoreCase) || string.Equals(key, Strings.dkd(-281382519), StringComparison.OrdinalIgnoreCase);
        }
    }
}
