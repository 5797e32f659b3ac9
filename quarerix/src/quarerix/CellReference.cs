using Newtonsoft.Json;

namespace quarerix
{
    /// <summary>
    /// 选择提示项（SELECTION_PROMPT_RESPONSE 的 selectionRanges 字段）：一个打开的工作簿及其当前选区
    /// </summary>
    internal sealed class CellReference
    {
        /// <summary>
        /// 工作簿名称
        /// </summary>
        [JsonProperty("workbookName")]
        public string WorkbookName { get; set; }

        /// <summary>
        /// 工作表名称
        /// </summary>
        [JsonProperty("sheetName")]
        public string SheetName { get; set; }

        /// <summary>
        /// 选区地址
        /// </summary>
        [JsonProperty("address")]
        public string Address { get; set; }
    }
}
