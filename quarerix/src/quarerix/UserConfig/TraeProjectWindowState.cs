using Newtonsoft.Json;

namespace quarerix.UserConfig
{
    /// <summary>
    /// Trae项目窗口状态
    /// 用于保存和恢复窗口位置、大小和状态
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class TraeProjectWindowState
    {
        /// <summary>
        /// 窗口左边界位置
        /// </summary>
        [JsonProperty]
        public int Left { get; set; }

        /// <summary>
        /// 窗口上边界位置
        /// </summary>
        [JsonProperty]
        public int Top { get; set; }

        /// <summary>
        /// 窗口右边界位置
        /// </summary>
        [JsonProperty]
        public int Right { get; set; }

        /// <summary>
        /// 窗口下边界位置
        /// </summary>
        [JsonProperty]
        public int Bottom { get; set; }

        /// <summary>
        /// 窗口显示状态命令
        /// </summary>
        [JsonProperty]
        public int ShowCmd { get; set; }

        /// <summary>
        /// 是否为置顶窗口
        /// </summary>
        [JsonProperty]
        public bool TopMost { get; set; }
    }
}
