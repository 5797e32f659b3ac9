using Extensibility;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Vbe.Interop;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using FormButton = System.Windows.Forms.Button;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Windows.Forms;
using Timer = System.Timers.Timer;
using quarerix.UserConfig;
using System.IO.Compression;
using VBIDE = Microsoft.Vbe.Interop;

/// <summary>
/// 同步方向枚举
/// </summary>
internal enum SyncDirection
{
    /// <summary>
    /// Values start at 1, so default(SyncDirection), which is 0, matches no named member and can
    /// flag an unset direction.
    /// </summary>
    VbaSyncToTrae = 1,
    /// <summary>
    /// The explicit numbers keep each member's value fixed if members are reordered or inserted,
    /// which matters wherever a direction is cast to or from int.
    /// </summary>
    TraeSyncToVba = 2,
    /// <summary>
    /// DirectOpen is a third choice alongside the two sync directions.
    /// </summary>
    DirectOpen = 3
}

/// <summary>
/// 工作区路径状态枚举
/// </summary>
internal enum WorkspacePathState
{
    /// <summary>
    /// PathUnavailable is 0, so a default or uninitialised WorkspacePathState reads as unavailable
    /// rather than ready.
    /// </summary>
    PathUnavailable = 0,
    /// <summary>
    /// Missing is set apart from PathUnavailable, so callers can tell a missing workspace from a
    /// path that cannot be found at all.
    /// </summary>
    Missing = 1,
    /// <summary>
    /// Ready is the only member here whose name implies the workspace can be used as is.
    /// </summary>
    Ready = 2,
    /// <summary>
    /// Incomplete and Unreadable come after Ready, so their values do not follow a worst-to-best
    /// order and must not be compared by size.
    /// </summary>
    Incomplete = 3,
    /// <summary>
    /// The explicit numbers fix each state's value no matter how the members are ordered.
    /// </summary>
    Unreadable = 4
}

namespace quarerix
{
    #region 枚举和数据模型定义

    /// <summary>
    /// 冲突解决选项枚举
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum ConflictResolveOption
    {
        /// <summary>
        /// 保留本地修改
        /// </summary>
        KeepLocal,
        /// <summary>
        /// 接受远程修改
        /// </summary>
        UseRemote,
        /// <summary>
        /// 取消
        /// </summary>
        Cancel
    }

    /// <summary>
    /// 同步消息类型枚举
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum SyncMessageType
    {
        /// <summary>
        /// 连接请求
        /// </summary>
        CONNECT,
        /// <summary>
        /// 连接确认
        /// </summary>
        CONFIRM,
        /// <summary>
        /// 同步请求
        /// </summary>
        SYNC_REQUEST,
        /// <summary>
        /// 同步响应
        /// </summary>
        SYNC_RESPONSE,
        /// <summary>
        /// 冲突检测
        /// </summary>
        CONFLICT_DETECT,
        /// <summary>
        /// 冲突解决
        /// </summary>
        CONFLICT_RESOLVE,
        /// <summary>
        /// 状态更新
        /// </summary>
        STATUS_UPDATE,
        /// <summary>
        /// 心跳
        /// </summary>
        HEARTBEAT,
        /// <summary>
        /// 断开连接
        /// </summary>
        DISCONNECT,
        /// <summary>
        /// 导出请求
        /// </summary>
        EXPORT_REQUEST,
        /// <summary>
        /// 导出响应
        /// </summary>
        EXPORT_RESPONSE,
        /// <summary>
        /// 导出开始
        /// </summary>
        EXPORT_START,
        /// <summary>
        /// 导出结束
        /// </summary>
        EXPORT_END,
        /// <summary>
        /// 文件操作
        /// </summary>
        FILE_OPERATION,
        /// <summary>
        /// 文件操作响应
        /// </summary>
        FILE_OPERATION_RESPONSE,
        /// <summary>
        /// 同步开始
        /// </summary>
        SYNC_START,
        /// <summary>
        /// 同步结束
        /// </summary>
        SYNC_END,
         /// <summary>
        ///模块选择
        /// </summary>
        MODULE_SELECT,
      /// <summary>
      /// The enum is serialised by StringEnumConverter, so the member name is the text sent over
      /// the wire. Renaming any member here breaks the other side of the sync link, but reordering
      /// does not.
      /// </summary>
      MODULE_REQUEST,
        /// <summary>
        /// 按宏名运行VBA宏
        /// </summary>
      RUN_MACRO,
        /// <summary>
        /// 按宏名运行VBA宏响应
        /// </summary>
        RUN_MACRO_RESPONSE,
        /// <summary>
        /// 获取选择提示词请求
        /// </summary>
        GET_SELECTION_PROMPT,
        /// <summary>
        /// 选择提示词响应
        /// </summary>
        SELECTION_PROMPT_RESPONSE,
        /// <summary>
        /// 检查模块存在性请求
        /// </summary>
        CHECK_MODULE_EXISTS,
        /// <summary>
        /// 检查模块存在性响应
        /// </summary>
        CHECK_MODULE_EXISTS_RESPONSE,
        /// <summary>
        /// 获取模块列表请求
        /// </summary>
        GET_MODULE_LIST,
        /// <summary>
        /// 获取模块列表响应
        /// </summary>
        GET_MODULE_LIST_RESPONSE,
        /// <summary>
        /// 重连请求
        /// </summary>
        RECONNECT_REQUEST,
        /// <summary>
        /// 触发AI编程
        /// </summary>
        START_AI_PROGRAMMING,
        /// <summary>
        /// 触发AI编程响应
        /// </summary>
        START_AI_PROGRAMMING_RESPONSE,
        /// <summary>
        /// 获取模块内容
        /// </summary>
        GET_MODULE_CONTENT,
        /// <summary>
        /// 获取模块内容响应
        /// </summary>
        GET_MODULE_CONTENT_RESPONSE,
        /// <summary>
        /// 请求同步到VBE
        /// </summary>
        REQUEST_SYNC_TO_VBE,
        /// <summary>
        /// 请求同步到VBE响应
        /// </summary>
        REQUEST_SYNC_TO_VBE_RESPONSE,
        /// <summary>
        /// VBA日志
        /// </summary>
        VBA_LOG
    }

    /// <summary>
    /// 文件操作类型枚举
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum FileOperationType
    {
        /// <summary>
        /// 创建
        /// </summary>
        CREATE,
        /// <summary>
        /// 删除
        /// </summary>
        DELETE,
        /// <summary>
        /// 重命名
        /// </summary>
        RENAME,
        /// <summary>
        /// 修改
        /// </summary>
        CHANGE
    }
    
    /// <summary>
    /// 连接状态枚举
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum ConnectionStatus
    {
        /// <summary>
        /// 断开连接
        /// </summary>
        Disconnected,
        /// <summary>
        /// 连接中
        /// </summary>
        Connecting,
        /// <summary>
        /// 已连接
        /// </summary>
        Connected,
        /// <summary>
        /// 重连中
        /// </summary>
        Reconnecting,
        /// <summary>
        /// 传输中（心跳：客户端的项目正被同步）
        /// </summary>
        Transferring
    }
    
    /// <summary>
    /// VBA模块类型枚举
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum VbaModuleType
    {
        /// <summary>
        /// 标准模块
        /// </summary>
        StandardModule = 0,

        /// <summary>
        /// 类模块
        /// </summary>
        ClassModule = 1,

        /// <summary>
        /// 用户窗体
        /// </summary>
        UserForm = 2,

        /// <summary>
        /// 文档模块
        /// </summary>
        Document = 3
    }
    
        /// <summary>
    /// 同步发送方枚举
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum SyncSender
    {
        /// <summary>
        /// VSCode发送方
        /// </summary>
        VSCode = 0,
        /// <summary>
        /// VBE发送方
        /// </summary>
        VbeSync = 1
    }

    #endregion

}

namespace quarerix.UserConfig
{
    #region 枚举定义

    /// <summary>
    /// 导出模式
    /// </summary>
    public enum ExportMode
    {
        /// <summary>
        /// 本地目录
        /// </summary>
        LocalDirectory,

        /// <summary>
        /// 自定义工作区
        /// </summary>
        CustomWorkspace,
    }

    #endregion
}
