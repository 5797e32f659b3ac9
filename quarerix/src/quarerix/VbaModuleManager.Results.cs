using Extensibility;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using quarerix.UserConfig;
using Timer = System.Timers.Timer;
using VBIDE = Microsoft.Vbe.Interop;

namespace quarerix
{
    public partial class VbaModuleManager
    {
    }

    #region 数据模型类

    /// <summary>
    /// VBA操作结果类
    /// </summary>
    public class VbaOperationResult
    {
        /// <summary>
        /// 操作是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 结果消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// 模块名称
        /// </summary>
        public string ModuleName { get; set; }
    }

    /// <summary>
    /// VBA模块名称验证结果类
    /// </summary>
    public class VbaModuleNameValidationResult
    {
        /// <summary>
        /// 是否有效
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 建议的名称
        /// </summary>
        public string SuggestedName { get; set; }
    }
    

    #endregion
}
