/*
 * Checks candidate VBA module names and proposes corrected ones. ValidateModuleName runs its
 * checks in a fixed order: empty, longer than 31 characters, leading digit, a whole-name pattern
 * match, then a case-insensitive reserved-name lookup. It returns at the first failure with a
 * message and a suggested name, which for most failures comes from SanitizeModuleName.
 * SanitizeModuleName rewrites a name in steps: it replaces pattern matches, adds a prefix for a
 * leading digit or a failed second pattern, cuts the result to 31 characters, and adds a suffix on
 * a reserved-name clash. Both methods share the static reservedNames array, and the constructor
 * wraps the given VBE object in a VbaWorkbookRegistry.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace quarerix
{
    /// <summary>
    /// VBA模块管理接口
    /// </summary>
    public partial class VbaModuleManager
    {
        #region 字段
        /// <summary>
        /// Keeps the object passed to the constructor as is, next to the wrapper built from it.
        /// </summary>
        private readonly object hostObject;
        /// <summary>
        /// Built once in the constructor from the same object as hostObject.
        /// </summary>
        private readonly VbaWorkbookRegistry vbeWrapper;

        // 导入P/Invoke声明
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        #endregion

        #region 构造函数
        public VbaModuleManager(object vbe)
        {
            hostObject = vbe;
            // The cast to dynamic moves member and overload binding to runtime, so any COM object
            // typed as object can be handed in.
            vbeWrapper = new VbaWorkbookRegistry((dynamic)vbe);
        }
        #endregion

        #region 模块名验证功能
        /// <summary>
        /// VBA保留字数组
        /// </summary>
        private static readonly string[] reservedNames = { StringTable.dkd(-281455121), StringTable.dkd(-281455147), StringTable.dkd(-281455142), StringTable.dkd(-281455156), StringTable.dkd(-281455184), StringTable.dkd(-281455193), StringTable.dkd(-281455189), StringTable.dkd(-281455202), StringTable.dkd(-281455227), StringTable.dkd(-281455223), StringTable.dkd(-281455235), StringTable.dkd(-281344348), StringTable.dkd(-281455252), StringTable.dkd(-281455278), StringTable.dkd(-281455269), StringTable.dkd(-281455284), StringTable.dkd(-281455309), StringTable.dkd(-281455322), StringTable.dkd(-281455317), StringTable.dkd(-281330743), StringTable.dkd(-281455329), StringTable.dkd(-281455358), StringTable.dkd(-281455352), StringTable.dkd(-281310138), StringTable.dkd(-281455364), StringTable.dkd(-281455392), StringTable.dkd(-281379224), StringTable.dkd(-281455401), StringTable.dkd(-281455395), StringTable.dkd(-281455410), StringTable.dkd(-281455439), StringTable.dkd(-281455449), StringTable.dkd(-281455448), StringTable.dkd(-281455460), StringTable.dkd(-281455485), StringTable.dkd(-281455480), StringTable.dkd(-281455490), StringTable.dkd(-281455505), StringTable.dkd(-281455532), StringTable.dkd(-281455528), StringTable.dkd(-281455542), StringTable.dkd(-281455565), StringTable.dkd(-281455559), StringTable.dkd(-281455572), StringTable.dkd(-281455597), StringTable.dkd(-281455610), StringTable.dkd(-281455603), StringTable.dkd(-281454606), StringTable.dkd(-281454600), StringTable.dkd(-281454610), StringTable.dkd(-281454635), StringTable.dkd(-281454629), StringTable.dkd(-281454643), StringTable.dkd(-281454672), StringTable.dkd(-281454683), StringTable.dkd(-281454678), StringTable.dkd(-281454689), StringTable.dkd(-281454706), StringTable.dkd(-281454729), StringTable.dkd(-281454748), StringTable.dkd(-281454761), StringTable.dkd(-281454757), StringTable.dkd(-281454771), StringTable.dkd(-281454788), StringTable.dkd(-281454815), StringTable.dkd(-281454818), StringTable.dkd(-281454846), StringTable.dkd(-281454840), StringTable.dkd(-281454851), StringTable.dkd(-281454866), StringTable.dkd(-281454891), StringTable.dkd(-281454906), StringTable.dkd(-281454900), StringTable.dkd(-281366606), StringTable.dkd(-281454927), StringTable.dkd(-281454942), StringTable.dkd(-281454935), StringTable.dkd(-281454948), StringTable.dkd(-281454975), StringTable.dkd(-281454985), StringTable.dkd(-281454982), StringTable.dkd(-281379236), StringTable.dkd(-281345310), StringTable.dkd(-281455005), StringTable.dkd(-281455020), StringTable.dkd(-281455016), StringTable.dkd(-281455030), StringTable.dkd(-281455055), StringTable.dkd(-281455067), StringTable.dkd(-281455064), StringTable.dkd(-281455079) };

        /// <summary>
        /// 验证模块名称是否符合VBA规范
        /// </summary>
        /// <param name="name">要验证的模块名称</param>
        /// <returns>验证结果，包含是否有效、错误信息和建议名称</returns>
        public VbaModuleNameValidationResult ValidateModuleName(string name)
        {
            // The success path sets only IsValid, so ErrorMessage and SuggestedName are not set by
            // this method for a valid name.
            VbaModuleNameValidationResult result = new VbaModuleNameValidationResult();

            // 空名称验证
            if (string.IsNullOrEmpty(name))
            {
                // Both null and "" land here, and SuggestedName is the same table entry that
                // SanitizeModuleName returns for empty input.
                result.IsValid = false;
                result.ErrorMessage = StringTable.dkd(-281295803);
                result.SuggestedName = StringTable.dkd(-281455089); // 默认名称
                return result;
            }

            // 最大长度验证（VBA标识符最大长度为31个字符）
            if (name.Length > 31)
            {
                result.IsValid = false;
                // The limit 31 is passed as a format argument. For a 40-character name, the
                // suggestion is the sanitized name cut to its first 31 characters.
                result.ErrorMessage = string.Format(StringTable.dkd(-281456143), 31);
                result.SuggestedName = SanitizeModuleName(name);
                return result;
            }

            // 首字符有效性验证（不能是数字）
            if (char.IsDigit(name[0]))
            {
                // This runs before the pattern check, so a name such as "1Sheet" gets this message
                // rather than the generic one, and the sanitizer puts a prefix in front of it.
                result.IsValid = false;
                result.ErrorMessage = StringTable.dkd(-281456168);
                result.SuggestedName = SanitizeModuleName(name);
                return result;
            }

            // 正则验证：检查是否包含非法字符
            if (!Regex.IsMatch(name, StringTable.dkd(-281456195)))
            {
                // The whole name is tested against one pattern here, while the sanitizer replaces
                // matches of a different pattern, so the two checks are separate table entries.
                result.IsValid = false;
                result.ErrorMessage = StringTable.dkd(-281456270);
                result.SuggestedName = SanitizeModuleName(name);
                return result;
            }

            // 保留字验证（不区分大小写）
            foreach (var keyword in reservedNames)
            {
                // The ordinal ignore-case comparison rejects any casing of a listed word, and the
                // array is scanned linearly until the first match.
                if (string.Equals(name, keyword, StringComparison.OrdinalIgnoreCase))
                {
                    result.IsValid = false;
                    result.ErrorMessage = StringTable.dkd(-281345888) + name + StringTable.dkd(-281456323);
                    // The suggestion is the name plus a suffix, not a SanitizeModuleName result,
                    // since the name has already passed the length, digit and pattern checks.
                    result.SuggestedName = name + StringTable.dkd(-281330828);
                    return result;
                }
            }

            // 验证通过
            result.IsValid = true;
            // Reached only when no earlier check returned.
            return result;
        }

        /// <summary>
        /// 自动修正模块名称
        /// </summary>
        /// <param name="name">要修正的名称</param>
        /// <returns>修正后的名称</returns>
        public string SanitizeModuleName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return StringTable.dkd(-281455089);
            }

            // 移除非法字符
            string sanitized = Regex.Replace(name, StringTable.dkd(-281456382), StringTable.dkd(-281330828));

            // 确保首字符有效
            if (char.IsDigit(sanitized[0]))
            {
                // The prefix keeps the name from starting with a digit after the replacement step.
                sanitized = StringTable.dkd(-281456413) + sanitized;
            }

            // 确保至少有一个有效字符
            if (!Regex.IsMatch(sanitized, StringTable.dkd(-281456408)))
            {
                // This is tested after the digit fix, so a name can receive both prefixes, this
                // one going in front.
                sanitized = StringTable.dkd(-281456438) + sanitized;
            }

            // 截断过长名称
            if (sanitized.Length > 31)
            {
                // Truncation comes after the prefixes, so the prefixes survive and trailing
                // characters of the original are dropped.
                sanitized = sanitized.Substring(0, 31);
            }

            // 处理保留字冲突
            foreach (var keyword in reservedNames)
            {
                if (string.Equals(sanitized, keyword, StringComparison.OrdinalIgnoreCase))
                {
                    // The loop stops after the first match because a single suffix is enough to
                    // leave that word. The result is not checked against the list or the length
                    // again.
                    sanitized += StringTable.dkd(-281330828);
                    break;
                }
            }

            // For non-empty input, the result is the input after the replacement, prefix,
            // truncation and suffix steps above.
            return sanitized;
        }
        #endregion
    }
}
