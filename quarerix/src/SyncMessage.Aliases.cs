using System.Collections.Generic;
using quarerix;

/// <summary>
/// The names callers use for SyncMessage's parse, serialise and builder methods. The short names
/// follow the declaration order in SyncMessage.cs; each one only hands on to its builder.
/// </summary>
internal sealed partial class SyncMessage
{
    public static SyncMessage aux(string json) => FromJson(json);

    public string auy() => toJSON();

    public string ToJson() => toJSON();

    public static SyncMessage ava(string projectId, bool success, string message) => BuildConfirmMessage(projectId, success, message);

    /// <summary>The bridge reports changed files alone, so the folder list may be left out.</summary>
    public static SyncMessage avb(string projectId, SyncSender sender, List<string> changedFiles, List<string> changedFolders = null) => BuildSyncRequestMessage(projectId, sender, changedFiles, changedFolders);

    public static SyncMessage FilesChanged(string projectId, SyncSender sender, List<string> changedFiles, List<string> changedFolders) => BuildSyncRequestMessage(projectId, sender, changedFiles, changedFolders);

    public static SyncMessage avc(string projectId, bool success, string message) => BuildSyncResponseMessage(projectId, success, message);

    public static SyncMessage avd(string projectId, List<FileConflict> conflictedFiles) => BuildConflictDetectMessage(projectId, conflictedFiles);

    public static SyncMessage avh(string projectId) => BuildDisconnectMessage(projectId);

    public static SyncMessage avk(string projectId) => BuildExportStartMessage(projectId);

    public static SyncMessage avl(string projectId) => BuildExportEndMessage(projectId);

    /// <summary>Sent around a whole-project export, like avk/avl around a write-back.</summary>
    public static SyncMessage Pause(string projectId) => BuildExportStartMessage(projectId);

    public static SyncMessage Resume(string projectId) => BuildExportEndMessage(projectId);

    public static SyncMessage avn(string projectId) => CreateSyncStartMessage(projectId);

    public static SyncMessage avo(string projectId) => CreateSyncEndMessage(projectId);

    /// <summary>The bridge's SYNC_START/SYNC_END bracket around one component's files.</summary>
    public static SyncMessage PackageStart(string projectId) => CreateSyncStartMessage(projectId);

    public static SyncMessage PackageEnd(string projectId) => CreateSyncEndMessage(projectId);

    public static SyncMessage BeginWrite(string projectId) => CreateSyncStartMessage(projectId);

    public static SyncMessage EndWrite(string projectId) => CreateSyncEndMessage(projectId);

    public static SyncMessage avp(string projectId, string moduleName, VbaModuleType? moduleType = null, string filePath = null, int? lineNumber = null, int? columnNumber = null, int? topLineNumber = null)
        => BuildFileOpenMessage(projectId, moduleName, moduleType, filePath, lineNumber, columnNumber, topLineNumber);

    public static SyncMessage Create(string projectId, string moduleName, VbaModuleType? moduleType = null, string filePath = null, int? lineNumber = null, int? columnNumber = null, int? topLineNumber = null)
        => BuildFileOpenMessage(projectId, moduleName, moduleType, filePath, lineNumber, columnNumber, topLineNumber);

    public static SyncMessage Create(string projectId, string moduleName, string content, bool success, string message) => BuildGetModuleContentResponseMessage(projectId, moduleName, content, success, message);

    public static SyncMessage avq(string projectId) => BuildModuleRequestMessage(projectId);

    public static SyncMessage CreateLean(string projectId, bool success, string message, FileOperationType? operationType, string opId) => BuildFileOperationResponseMessage(projectId, success, message, operationType, opId);

    public static SyncMessage CreateModuleCheck(string projectId, string moduleName, bool exists, string message) => BuildCheckModuleExistsResponseMessage(projectId, moduleName, exists, message);

    public static SyncMessage CreateModuleList(string projectId, List<FileEntry> modules, bool success, string message) => BuildGetModuleListResponseMessage(projectId, modules, success, message);

    public static SyncMessage CreateWorkbookList(string projectId, bool success, string message, List<CellReference> selectionRanges = null) => BuildSelectionPromptResponseMessage(projectId, success, message, selectionRanges);
}
