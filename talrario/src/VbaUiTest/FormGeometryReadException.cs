using System;
using System.Collections.Generic;

namespace vba_uitest.Runtime
{
    /// <summary>The geometry macro did not confirm a usable snapshot; nothing was written to the form.</summary>
    internal sealed class FormGeometryReadException : Exception
    {
        internal FormGeometryReadException(string message) : base(message) { }

        public string OperationId { get; set; }
        public string OperationState { get; set; }
        public List<string> ErrorScreenshots { get; } = new List<string>();
    }
}
