using System.Collections.Generic;
using quarerix;

/// <summary>
/// The other names callers use for SyncMessage's serialise and builder methods; each one only
/// hands on to its builder.
/// </summary>
internal sealed partial class SyncMessage
{
    public string ToJson() => toJSON();

    public static SyncMessage FilesChanged(string projectId, SyncSender sender, List<string> changedFiles, List<string> changedFolders) => BuildSyncRequestMessage(projectId, sender, changedFiles, changedFolders);

    /// <summary>Sent around a whole-project export, like BuildExportStartMessage/BuildExportEndMessage around a write-back.</summary>
    public static SyncMessage Pause(string projectId) => BuildExportStartMessage(projectId);

    public static SyncMessage Resume(string projectId) => BuildExportEndMessage(projectId);

    /// <summary>The bridge's SYNC_START/SYNC_END bracket around one component's files.</summary>
    public static SyncMessage PackageStart(string projectId) => CreateSyncStartMessage(projectId);

    public static SyncMessage PackageEnd(string projectId) => CreateSyncEndMessage(projectId);

    public static SyncMessage BeginWrite(string projectId) => CreateSyncStartMessage(projectId);

    public static SyncMessage EndWrite(string projectId) => CreateSyncEndMessage(projectId);

    public static SyncMessage Create(string projectId, string moduleName, VbaModuleType? moduleType = null, string filePath = null, int? lineNumber = null, int? columnNumber = null, int? topLineNumber = null)
        => BuildFileOpenMessage(projectId, moduleName, moduleType, filePath, lineNumber, columnNumber, topLineNumber);

    public static SyncMessage Create(string projectId, string moduleName, string content, bool success, string message) => BuildGetModuleContentResponseMessage(projectId, moduleName, content, success, message);

    public static SyncMessage CreateLean(string projectId, bool success, string message, FileOperationType? operationType, string opId) => BuildFileOperationResponseMessage(projectId, success, message, operationType, opId);

    public static SyncMessage CreateModuleCheck(string projectId, string moduleName, bool exists, string message) => BuildCheckModuleExistsResponseMessage(projectId, moduleName, exists, message);

    public static SyncMessage CreateModuleList(string projectId, List<FileEntry> modules, bool success, string message) => BuildGetModuleListResponseMessage(projectId, modules, success, message);

    public static SyncMessage CreateWorkbookList(string projectId, bool success, string message, List<CellReference> selectionRanges = null) => BuildSelectionPromptResponseMessage(projectId, success, message, selectionRanges);
}
