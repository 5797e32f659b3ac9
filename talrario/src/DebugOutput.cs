using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talrario
{
    /// <summary>
    /// Console view of command results. By default the view is compact; --detailed-output shows
    /// the full payload, and --result-file &lt;file&gt; keeps the full payload in a file.
    /// </summary>
    internal static class DebugOutput
    {
        private const int MaxStringLength = 400;
        private static bool detailed;
        private static string resultFile;

        /// <summary>Takes --detailed-output and --result-file &lt;file&gt; off the arguments and returns the rest.</summary>
        internal static string[] Configure(string[] args)
        {
            detailed = false;
            resultFile = null;
            if (args == null) return null;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--detailed-output", StringComparison.OrdinalIgnoreCase)) { detailed = true; continue; }
                if (string.Equals(args[i], "--result-file", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length) throw new ArgumentException("--result-file requires a value.");
                    resultFile = Path.GetFullPath(args[++i]);
                    continue;
                }
                rest.Add(args[i]);
            }
            return rest.ToArray();
        }

        /// <summary>
        /// Writes the full payload to the --result-file when one was given, and returns what the
        /// console shows: the payload itself under --detailed-output, else a compact copy without
        /// nulls and with long strings cut.
        /// </summary>
        internal static JToken Present(JToken payload)
        {
            if (resultFile != null)
            {
                string parent = Path.GetDirectoryName(resultFile);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                File.WriteAllText(resultFile, (payload ?? new JObject()).ToString(Formatting.None), new UTF8Encoding(false));
            }
            if (detailed || payload == null) return payload;
            bool cut = false;
            var view = Compact(payload, ref cut);
            if (cut && view is JObject obj) obj["outputTruncated"] = "输出已精简；使用 --detailed-output 查看完整 JSON，或 --result-file <file> 保存完整结果。";
            return view;
        }

        private static JToken Compact(JToken token, ref bool cut)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = new JObject();
                    foreach (var property in ((JObject)token).Properties())
                    {
                        if (property.Value is JValue value && value.Value == null) continue;
                        obj[property.Name] = Compact(property.Value, ref cut);
                    }
                    return obj;
                case JTokenType.Array:
                    var array = new JArray();
                    foreach (var item in (JArray)token) array.Add(Compact(item, ref cut));
                    return array;
                case JTokenType.String:
                    string text = (string)token;
                    if (text == null || text.Length <= MaxStringLength) return token.DeepClone();
                    cut = true;
                    return text.Substring(0, MaxStringLength) + "…";
                default:
                    return token.DeepClone();
            }
        }
    }
}
