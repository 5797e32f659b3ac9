using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace quarerix.UserConfig
{
    /// <summary>
    /// 「...」按钮：在只读窗口中显示文本并可复制（McpConfigJson）。
    /// </summary>
    internal sealed class TextValueEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService editorService = provider?.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            using (ClipboardDialog dialog = new ClipboardDialog(value as string ?? string.Empty))
            {
                if (editorService != null)
                {
                    editorService.ShowDialog(dialog);
                }
                else
                {
                    dialog.ShowDialog();
                }
            }
            return value;
        }
    }

    /// <summary>
    /// 「...」按钮：选择 trae.cmd / Trae.exe 文件（TraeCmdPath）。取消时保留原值。
    /// </summary>
    internal sealed class TraePathEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            string current = value as string;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 Trae 命令";
                dialog.Filter = "Trae (trae.cmd;Trae.exe)|trae.cmd;Trae.exe|所有文件 (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (!string.IsNullOrEmpty(current) && File.Exists(current))
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(current);
                    dialog.FileName = Path.GetFileName(current);
                }
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : value;
            }
        }
    }

    /// <summary>
    /// 「...」按钮：选择文件夹（WorkspaceRootPath）。取消时保留原值。
    /// </summary>
    internal sealed class FolderPathEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            string current = value as string;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择工作空间根目录";
                dialog.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(current) && Directory.Exists(current))
                {
                    dialog.SelectedPath = current;
                }
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : value;
            }
        }
    }

    /// <summary>
    /// Shows ExportMode under the names its setting's description uses, and reads them back.
    /// </summary>
    internal sealed class ExportModeConverter : EnumConverter
    {
        private const string LocalDirectoryText = "当前目录导出";
        private const string CustomWorkspaceText = "自定义工作空间导出";

        public ExportModeConverter()
            : base(typeof(ExportMode))
        {
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is ExportMode mode)
            {
                return mode == ExportMode.LocalDirectory ? LocalDirectoryText : CustomWorkspaceText;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text == LocalDirectoryText)
            {
                return ExportMode.LocalDirectory;
            }
            if (text == CustomWorkspaceText)
            {
                return ExportMode.CustomWorkspace;
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
