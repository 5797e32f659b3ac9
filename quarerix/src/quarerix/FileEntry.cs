using Newtonsoft.Json;

namespace quarerix
{
    /// <summary>
    /// 模块列表项（GET_MODULE_LIST_RESPONSE 的 modules 字段）
    /// </summary>
    internal sealed class FileEntry
    {
        /// <summary>
        /// 模块名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// 模块类型（VbaModuleType 的名称）
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// 代码行数
        /// </summary>
        [JsonProperty("lineCount")]
        public int LineCount { get; set; }
    }
}
