/*
 * Plain mutable record of one VBA module's name, type, file path and line count, each property
 * reading and writing its own private field with no checks. A new instance starts with null
 * strings, the type enum's default value and a line count of zero until a caller fills it in.
 */
using System;
using vba = Microsoft.Vbe.Interop;

namespace quarerix
{
    /// <summary>
    /// VBA模块信息
    /// </summary>
    public class VbaModuleInfo
    {
        // 模块名称
        private string _name;

        // 模块类型
        private VbaModuleType _type;

        // 模块文件路径
        private string _filePath;

        // 代码行数
        private int _lineCount;

        /// <summary>
        /// 初始化VBA模块信息
        /// </summary>
        public VbaModuleInfo()
        {
        }

        /// <summary>
        /// 获取或设置模块名称
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// 获取或设置模块类型
        /// </summary>
        public VbaModuleType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// 获取或设置模块文件路径
        /// </summary>
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        /// <summary>
        /// 获取或设置代码行数
        /// </summary>
        public int LineCount
        {
            get { return _lineCount; }
            // Any int is accepted, negative values included; nothing ties this count to the
            // module's code.
            set { _lineCount = value; }
        }
    }
}
