using System;
using System.Text;
using System.Windows.Forms;

namespace quarerix
{
    internal static class ErrorReporter
    {
        /// <summary>Logs the failure with where it happened and what the tool wrote (the
        /// exception's Data), and shows it to the user.</summary>
        internal static void ReportError(Exception error, string stage, string scope, string category, string label, string detail)
        {
            var report = new StringBuilder();
            report.AppendLine(label + " [" + category + " / " + scope + "]");
            report.AppendLine(stage + ": " + error.Message);
            if (!string.IsNullOrEmpty(detail))
            {
                report.AppendLine(detail);
            }
            foreach (object key in error.Data.Keys)
            {
                report.AppendLine(key + ": " + error.Data[key]);
            }
            LogWriter.WriteLog(report + error.ToString());
            MessageBox.Show(report.ToString(), label ?? category, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
