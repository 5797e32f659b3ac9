/*
 * Defines the message that the VBE side and the VSCode side exchange as JSON through Newtonsoft.
 * It also provides static factories that build each message kind. Every factory sets MessageType,
 * ProjectId and Timestamp, the current UTC time in Unix milliseconds, so the stamp does not depend
 * on the local time zone. Most factories also set Sender to the side that builds that kind. Each
 * factory fills only the fields its kind uses and leaves the rest at their defaults: null, false
 * or zero. FromJson turns text into a message and returns null on any failure, and toJSON writes a
 * message back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using quarerix;

/// <summary>
/// 协议消息结构
/// 使用JSON格式进行序列化，所有字段使用camelCase命名
/// </summary>
internal sealed partial class SyncMessage
{
    /// <summary>
    /// 消息类型
    /// </summary>
    [JsonProperty("type")]
    public SyncMessageType MessageType { get; set; }

    /// <summary>
    /// 项目ID
    /// </summary>
    [JsonProperty("projectId")]
    public string ProjectId { get; set; }

    /// <summary>
    /// VSCode工作区路径
    /// </summary>
    [JsonProperty("workspacePath")]
    public string WorkspacePath { get; set; }

    /// <summary>
    /// VBE宿主文件路径
    /// </summary>
    [JsonProperty("hostFilePath")]
    public string HostFilePath { get; set; }

    /// <summary>
    /// 宿主应用类型
    /// </summary>
    [JsonProperty("hostType")]
    public string HostType { get; set; }

    /// <summary>
    /// 消息发送方
    /// </summary>
    [JsonProperty("sender")]
    public SyncSender Sender { get; set; }

    /// <summary>
    /// 变更的文件列表
    /// </summary>
    [JsonProperty("changedFiles")]
    public List<string> ChangedFiles { get; set; }

    /// <summary>
    /// folders的路径列表（相对路径）
    /// </summary>
    [JsonProperty("changedFolders")]
    public List<string> ChangedFolders { get; set; }

    /// <summary>
    /// 时间戳
    /// </summary>
    [JsonProperty("timestamp")]
    public long Timestamp { get; set; }

    /// <summary>
    /// 是否成功
    /// </summary>
    [JsonProperty("success")]
    public bool Success { get; set; }

    /// <summary>
    /// 错误或状态信息
    /// </summary>
    [JsonProperty("message")]
    public string Message { get; set; }

    /// <summary>
    /// 冲突文件列表
    /// </summary>
    [JsonProperty("conflictedFiles")]
    public List<FileConflict> ConflictedFiles { get; set; }

    /// <summary>
    /// 解决方案选项
    /// </summary>
    [JsonProperty("resolveOption")]
    public ConflictResolveOption ResolveOption { get; set; }

    /// <summary>
    /// 连接状态
    /// </summary>
    [JsonProperty("status")]
    public ConnectionStatus ConnectionStatus { get; set; }

    /// <summary>
    /// 文件操作类型
    /// </summary>
    [JsonProperty("operationType")]
    public FileOperationType? OperationType { get; set; }

    /// <summary>
    /// VBA模块类型
    /// </summary>
    [JsonProperty("moduleType")]
    public VbaModuleType? ModuleType { get; set; }

    /// <summary>
    /// 模块名称
    /// </summary>
    [JsonProperty("moduleName")]
    public string ModuleName { get; set; }

    /// <summary>
    /// 强制操作标志
    /// </summary>
    [JsonProperty("force")]
    public bool Force { get; set; }

    /// <summary>
    /// 请求ID，用于区分重复请求
    /// </summary>
    [JsonProperty("requestId")]
    public string RequestId { get; set; }

    /// <summary>
    /// 已成功同步的模块列表
    /// </summary>
    [JsonProperty("syncedModules")]
    public List<string> SyncedModules { get; set; }

    /// <summary>
    /// 跳过的模块列表
    /// </summary>
    [JsonProperty("skippedModules")]
    public List<string> SkippedModules { get; set; }

    /// <summary>
    /// 旧模块名称（用于重命名模块）
    /// </summary>
    [JsonProperty("oldModuleName")]
    public string OldModuleName { get; set; }

    /// <summary>
    /// BuildExportRequestMessage and BuildFileOpenMessage fill this path. Every other factory
    /// leaves it null.
    /// </summary>
    [JsonProperty("filePath")]
    public string FilePath { get; set; }

    /// <summary>
    /// No factory in this class sets OldFilePath or OldModuleName. They carry values only when a
    /// caller assigns them or incoming JSON contains them.
    /// </summary>
    [JsonProperty("oldFilePath")]
    public string OldFilePath { get; set; }

    /// <summary>
    /// Holds module source text only in messages from BuildGetModuleContentResponseMessage.
    /// </summary>
    [JsonProperty("content")]
    public string Content { get; set; }

    /// <summary>
    /// No factory here fills this list. BuildRunMacroMessage puts the macro name into ModuleName
    /// and leaves the arguments null.
    /// </summary>
    [JsonProperty("macroArgs")]
    public List<string> MacroArgs { get; set; }

    /// <summary>
    /// The three position fields are nullable so a message can leave a position out.
    /// BuildFileOpenMessage defaults all three to null, and with default settings each null is
    /// written as JSON null.
    /// </summary>
    [JsonProperty("lineNumber")]
    public int? LineNumber { get; set; }

    [JsonProperty("columnNumber")]
    public int? ColumnNumber { get; set; }

    [JsonProperty("topLineNumber")]
    public int? TopLineNumber { get; set; }

    /// <summary>
    /// Filled only by BuildSelectionPromptResponseMessage.
    /// </summary>
    [JsonProperty("selectionRanges")]
    public List<CellReference> SelectionRanges { get; set; }

    /// <summary>
    /// Filled only by BuildRunMacroResponseMessage.
    /// </summary>
    [JsonProperty("dialogInfo")]
    public List<ErrorPromptModel> DialogInfo { get; set; }
    
    /// <summary>
    /// No factory in this class sets Data or OpSeq. Their values come from incoming JSON or from
    /// callers.
    /// </summary>
    [JsonProperty("data")]
    public string Data { get; set; }
    
    /// <summary>
    /// BuildFileOperationResponseMessage copies this from its opId argument. Nothing in this class
    /// generates an id.
    /// </summary>
    [JsonProperty("opId")]
    public string OpId { get; set; }
    
    [JsonProperty("opSeq")]
    public long? OpSeq { get; set; }
    
    /// <summary>
    /// Filled only by BuildGetModuleListResponseMessage.
    /// </summary>
    [JsonProperty("modules")]
    public List<FileEntry> Modules { get; set; }
    
    /// <summary>
    /// Because this is a plain bool, incoming JSON without "autoSync" deserializes to false. Force
    /// and Success behave the same way.
    /// </summary>
    [JsonProperty("autoSync")]
    public bool AutoSync { get; set; }

    /// <summary>
    /// 从JSON字符串解析消息
    /// </summary>
    public static SyncMessage FromJson(string json)
    {
        // Any deserialization failure returns null instead of throwing: malformed JSON, a value of
        // the wrong type, or a null argument. JSON that is just null also returns null, so callers
        // must null-check the result. Keys missing from the JSON leave their properties at
        // defaults. For example, {"type":...} alone gives a null ProjectId and a Success of false.
        try
        {
            return JsonConvert.DeserializeObject<SyncMessage>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 将消息转换为JSON字符串
    /// </summary>
    public string toJSON()
    {
        // Writes every property under its JsonProperty name. With default settings, unset strings
        // and lists appear as null, so a heartbeat also carries entries such as "changedFiles":
        // null.
        return JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// 创建连接消息
    /// </summary>
    public static SyncMessage BuildConnectMessage(string projectId, string workspacePath, string hostFilePath)
    {
        // The VBE side announces itself here with the workspace path and the host file path, and
        // Sender is fixed to VbeSync.
        return new SyncMessage
        {
            MessageType = SyncMessageType.CONNECT,
            ProjectId = projectId,
            WorkspacePath = workspacePath,
            HostFilePath = hostFilePath,
            Sender = SyncSender.VbeSync,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建连接确认消息
    /// </summary>
    public static SyncMessage BuildConfirmMessage(string projectId, bool success, string message)
    {
        // Sender is not set here, so it serializes as the enum's default value. The same holds for
        // the sync response, conflict detect, conflict resolve, status update, heartbeat and
        // disconnect factories.
        return new SyncMessage
        {
            MessageType = SyncMessageType.CONFIRM,
            ProjectId = projectId,
            Success = success,
            Message = message,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建同步请求消息
    /// </summary>
    public static SyncMessage BuildSyncRequestMessage(string projectId, SyncSender sender, List<string> changedFiles, List<string> changedFolders)
    {
        // Unlike most factories, this one takes the sender from the caller. Null file or folder
        // lists are replaced by new empty lists, so the receiver gets [] rather than null.
        return new SyncMessage
        {
            MessageType = SyncMessageType.SYNC_REQUEST,
            ProjectId = projectId,
            Sender = sender,
            ChangedFiles = changedFiles ?? new List<string>(),
            ChangedFolders = changedFolders ?? new List<string>(),
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建同步响应消息
    /// </summary>
    public static SyncMessage BuildSyncResponseMessage(string projectId, bool success, string message)
    {
        return new SyncMessage
        {
            MessageType = SyncMessageType.SYNC_RESPONSE,
            ProjectId = projectId,
            Success = success,
            Message = message,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建冲突检测消息
    /// </summary>
    public static SyncMessage BuildConflictDetectMessage(string projectId, List<FileConflict> conflictedFiles)
    {
        // The conflict list is stored as given, and a null argument stays null.
        return new SyncMessage
        {
            MessageType = SyncMessageType.CONFLICT_DETECT,
            ProjectId = projectId,
            ConflictedFiles = conflictedFiles,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建冲突解决消息
    /// </summary>
    public static SyncMessage BuildConflictResolveMessage(string projectId, ConflictResolveOption resolveOption, List<string> changedFiles)
    {
        // Unlike BuildSyncRequestMessage, this factory does not replace a null changedFiles, so a
        // null argument is serialized as null.
        return new SyncMessage
        {
            MessageType = SyncMessageType.CONFLICT_RESOLVE,
            ProjectId = projectId,
            ResolveOption = resolveOption,
            ChangedFiles = changedFiles,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建状态更新消息
    /// </summary>
    public static SyncMessage BuildStatusUpdateMessage(string projectId, ConnectionStatus status)
    {
        // The status is sent under the JSON key "status", not "connectionStatus".
        return new SyncMessage
        {
            MessageType = SyncMessageType.STATUS_UPDATE,
            ProjectId = projectId,
            ConnectionStatus = status,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建心跳消息
    /// </summary>
    public static SyncMessage BuildHeartbeatMessage(string projectId)
    {
        return new SyncMessage
        {
            MessageType = SyncMessageType.HEARTBEAT,
            ProjectId = projectId,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建断开连接消息
    /// </summary>
    public static SyncMessage BuildDisconnectMessage(string projectId)
    {
        return new SyncMessage
        {
            MessageType = SyncMessageType.DISCONNECT,
            ProjectId = projectId,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建导出消息
    /// </summary>
    public static SyncMessage BuildExportRequestMessage(string projectId, string moduleName, VbaModuleType? moduleType, string filePath)
    {
        // The request is marked as coming from VSCode. A null moduleType and a null filePath pass
        // through unchanged.
        return new SyncMessage
        {
            MessageType = SyncMessageType.EXPORT_REQUEST,
            ProjectId = projectId,
            Sender = SyncSender.VSCode,
            ModuleName = moduleName,
            ModuleType = moduleType,
            FilePath = filePath,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建导出响应消息
    /// </summary>
    public static SyncMessage BuildExportResponseMessage(string projectId, bool success, string message)
    {
        // The response is marked as coming from VbeSync, the opposite side from
        // BuildExportRequestMessage.
        return new SyncMessage
        {
            MessageType = SyncMessageType.EXPORT_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Success = success,
            Message = message,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建导出开始消息
    /// </summary>
    public static SyncMessage BuildExportStartMessage(string projectId)
    {
        // The start and end messages differ only in MessageType and carry no payload beyond the
        // identifying fields.
        return new SyncMessage
        {
            MessageType = SyncMessageType.EXPORT_START,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建导出结束消息
    /// </summary>
    public static SyncMessage BuildExportEndMessage(string projectId)
    {
        return new SyncMessage
        {
            MessageType = SyncMessageType.EXPORT_END,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建文件操作响应消息
    /// </summary>
    public static SyncMessage BuildFileOperationResponseMessage(string projectId, bool success, string message, FileOperationType? operationType, string opId)
    {
        // operationType and opId are copied unchanged, and a null operationType stays null in the
        // JSON.
        return new SyncMessage
        {
            MessageType = SyncMessageType.FILE_OPERATION_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Success = success,
            Message = message,
            OperationType = operationType,
            OpId = opId,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
    
    /// <summary>
    /// 创建同步开始消息
    /// </summary>
    public static SyncMessage CreateSyncStartMessage(string projectId)
    {
        // These factories are named Create rather than Build but follow the same pattern as the
        // export start and end messages.
        return new SyncMessage
        {
            MessageType = SyncMessageType.SYNC_START,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
    
    /// <summary>
    /// 创建同步结束消息
    /// </summary>
    public static SyncMessage CreateSyncEndMessage(string projectId)
    {
        return new SyncMessage
        {
            MessageType = SyncMessageType.SYNC_END,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建文件打开通知消息
    /// </summary>
    public static SyncMessage BuildFileOpenMessage(string projectId, string moduleName, VbaModuleType? moduleType = null, string filePath = null, int? lineNumber = null, int? columnNumber = null, int? topLineNumber = null)
    {
        // Although the factory is named for opening a file, it produces MODULE_SELECT. Every
        // argument after moduleName is optional and defaults to null.
        return new SyncMessage
        {
            MessageType = SyncMessageType.MODULE_SELECT,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            ModuleName = moduleName,
            ModuleType = moduleType,
            FilePath = filePath,
            LineNumber = lineNumber,
            ColumnNumber = columnNumber,
            TopLineNumber = topLineNumber,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建模块请求消息
    /// </summary>
    public static SyncMessage BuildModuleRequestMessage(string projectId)
    {
        // Carries only the identifying fields, sent as VbeSync.
        return new SyncMessage
        {
            MessageType = SyncMessageType.MODULE_REQUEST,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建宏运行消息
    /// </summary>
    public static SyncMessage BuildRunMacroMessage(string projectId, string macroName)
    {
        // The macro name travels in ModuleName. MacroArgs stays null.
        return new SyncMessage
        {
            MessageType = SyncMessageType.RUN_MACRO,
            ProjectId = projectId,
            Sender = SyncSender.VSCode,
            ModuleName = macroName,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建宏运行响应消息
    /// </summary>
    public static SyncMessage BuildRunMacroResponseMessage(string projectId, bool success, string message, List<ErrorPromptModel> dialogInfo)
    {
        // The dialog list is passed through as given, null included.
        return new SyncMessage
        {
            MessageType = SyncMessageType.RUN_MACRO_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Success = success,
            Message = message,
            DialogInfo = dialogInfo,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建获取选择提示数据消息
    /// </summary>
    public static SyncMessage BuildGetSelectionPromptMessage(string projectId)
    {
        // Carries only the identifying fields, sent as VSCode.
        return new SyncMessage
        {
            MessageType = SyncMessageType.GET_SELECTION_PROMPT,
            ProjectId = projectId,
            Sender = SyncSender.VSCode,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建选择提示数据响应消息
    /// </summary>
    public static SyncMessage BuildSelectionPromptResponseMessage(string projectId, bool success, string message, List<CellReference> selectionRanges)
    {
        // The selection ranges are stored as given alongside the success flag and message.
        return new SyncMessage
        {
            MessageType = SyncMessageType.SELECTION_PROMPT_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Success = success,
            Message = message,
            SelectionRanges = selectionRanges,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建检查模块是否存在响应消息
    /// </summary>
    public static SyncMessage BuildCheckModuleExistsResponseMessage(string projectId, string moduleName, bool exists, string message)
    {
        // The existence result travels in Success, so success=true means the named module exists.
        return new SyncMessage
        {
            MessageType = SyncMessageType.CHECK_MODULE_EXISTS_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            ModuleName = moduleName,
            Success = exists,
            Message = message,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建获取模块列表响应消息
    /// </summary>
    public static SyncMessage BuildGetModuleListResponseMessage(string projectId, List<FileEntry> modules, bool success, string message)
    {
        // The module list is stored as given, null included.
        return new SyncMessage
        {
            MessageType = SyncMessageType.GET_MODULE_LIST_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Modules = modules,
            Success = success,
            Message = message,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建获取模块内容响应消息
    /// </summary>
    public static SyncMessage BuildGetModuleContentResponseMessage(string projectId, string moduleName, string content, bool success, string message)
    {
        // The module text goes into Content, and moduleName identifies which module it belongs to.
        return new SyncMessage
        {
            MessageType = SyncMessageType.GET_MODULE_CONTENT_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            ModuleName = moduleName,
            Content = content,
            Success = success,
            Message = message,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建重连请求消息
    /// </summary>
    public static SyncMessage BuildReconnectRequestMessage(string projectId)
    {
        // Carries only the identifying fields, sent as VbeSync.
        return new SyncMessage
        {
            MessageType = SyncMessageType.RECONNECT_REQUEST,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建开始AI编程消息
    /// </summary>
    public static SyncMessage BuildStartAiProgrammingMessage(string projectId, string workspacePath)
    {
        // This factory and BuildConnectMessage are the only ones that set WorkspacePath.
        return new SyncMessage
        {
            MessageType = SyncMessageType.START_AI_PROGRAMMING,
            ProjectId = projectId,
            Sender = SyncSender.VbeSync,
            WorkspacePath = workspacePath,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建开始AI编程响应消息
    /// </summary>
    public static SyncMessage BuildStartAiProgrammingResponse(string projectId, bool success, string message)
    {
        // The response is marked as coming from VSCode, the opposite side from
        // BuildStartAiProgrammingMessage.
        return new SyncMessage
        {
            MessageType = SyncMessageType.START_AI_PROGRAMMING_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VSCode,
            Success = success,
            Message = message,
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
}
