// Part of the selrizo-server stand-in (see Program.cs): an operation a tool started, looked up by
// operation_status, get_userform_preview_status and userform_preview_action.
using System;
using Newtonsoft.Json.Linq;

namespace selrizo_server
{
    internal sealed class Operation
    {
        /// <summary>
        /// How long a preview stays open for userform_preview_action (select_theme, generate). No
        /// preview window is shown here; when the time passes without a generate, the operation ends
        /// as generate would, since generating the form needs the VBE.
        /// </summary>
        internal const int PreviewWindowMs = 1500;

        internal Operation(string tool, string status, JObject details)
        {
            Tool = tool;
            Status = status;
            Details = details;
        }

        internal string Id { get; } = Guid.NewGuid().ToString("N");
        internal string Tool { get; }
        internal DateTime CreatedUtc { get; } = DateTime.UtcNow;
        internal string Status { get; private set; }
        internal JObject Details { get; }
        /// <summary>What the operation was started on (a preview's YAML text), not echoed back.</summary>
        internal string Input { get; set; }
        internal string ErrorCode { get; private set; }
        internal string Message { get; set; }

        /// <summary>A preview inside its window; callers hold ServerState.Sync.</summary>
        internal bool IsOpen
        {
            get
            {
                if (Status == "previewing" && (DateTime.UtcNow - CreatedUtc).TotalMilliseconds >= PreviewWindowMs) EndPreview("Preview window closed.");
                return Status == "previewing";
            }
        }

        /// <summary>Ends an open preview: generating the previewed form needs a live Office VBE.</summary>
        internal void EndPreview(string reason)
        {
            Fail("HOST_UNAVAILABLE", reason + " Layout of " + Details["formName"] + " checked (" + Details["controlCount"] + " controls), but generating it needs the VBE of a live Office application, which this selrizo-server stand-in does not command.");
        }

        internal void Fail(string errorCode, string message)
        {
            Status = "failed";
            ErrorCode = errorCode;
            Message = message;
        }

        internal JObject Snapshot()
        {
            bool open = IsOpen;
            var snapshot = new JObject
            {
                ["success"] = ErrorCode == null,
                ["operationId"] = Id,
                ["tool"] = Tool,
                ["status"] = Status,
                ["operationState"] = Status,
                ["createdUtc"] = CreatedUtc.ToString("o")
            };
            snapshot.Merge(Details);
            if (open) snapshot["previewOpenMs"] = Math.Max(0, PreviewWindowMs - (int)(DateTime.UtcNow - CreatedUtc).TotalMilliseconds);
            if (ErrorCode != null) snapshot["errorCode"] = ErrorCode;
            snapshot["message"] = Message;
            return snapshot;
        }
    }
}
