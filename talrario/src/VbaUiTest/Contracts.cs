using System.Collections.Generic;

namespace vba_uitest.Contracts
{
    /// <summary>Reads the runtime geometry of a loaded form through its generated test module.</summary>
    internal sealed class FormGeometryRequest
    {
        public string WorkspacePath { get; set; }
        public string FormName { get; set; }
        public int TimeoutMs { get; set; }
    }

    /// <summary>One write to a form control (click, set or select) through SELRIZO_UiWrite.</summary>
    internal sealed class FormControlWrite
    {
        public string WorkspacePath { get; set; }
        public string FormName { get; set; }
        public string ControlPath { get; set; }
        public string Operation { get; set; }
        public string Value { get; set; }
        public int Index { get; set; }
        public int TimeoutMs { get; set; }
    }

    internal sealed class FormControlWriteResult
    {
        public bool Success { get; set; }
        public string OperationId { get; set; }
        public string OperationState { get; set; }
        public List<string> ErrorScreenshots { get; } = new List<string>();
        public ToolError Error { get; set; }
    }

    internal sealed class ToolError
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
