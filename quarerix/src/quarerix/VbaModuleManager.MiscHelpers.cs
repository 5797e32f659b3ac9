/*
 * Holds private helpers for the manager. One empties a working directory but keeps entries whose
 * names start with a reserved prefix. The other three read loosely typed objects or text. Two of
 * them drive the C# runtime binder directly, building call sites that look up members by names
 * returned from Strings.dkd. Those names are only known at run time, so a missing member surfaces
 * as a binder exception. Date text becomes a nullable DateTime, with null standing for any input
 * that cannot form a valid date. The helpers share no state and can be called in any order.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;

namespace quarerix
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 清理指定路径下的文件和文件夹，排除带保留前缀的项目
        /// </summary>
        /// <param name="path">要清理的路径</param>
        private void CleanDirectory(string path)
        {
            // A missing path is created rather than cleaned, so the directory exists afterwards
            // either way. Creation sits outside the try blocks, so its exceptions reach the
            // caller.
            if (Directory.Exists(path))
            {
                // The outer catch covers failures of the listing calls themselves, such as denied
                // access. Any failure there silently abandons the rest of the cleanup.
                try
                {
                    // 清理文件
                    string[] files = Directory.GetFiles(path);
                    foreach (string filePath in files)
                    {
                        // The same Strings.dkd key is used for files and folders, so one prefix
                        // protects both. The test runs on the bare name, not the full path.
                        string fileName = Path.GetFileName(filePath);

                        // 排除带保留前缀的文件
                        if (!fileName.StartsWith(Strings.dkd(-281341237)))
                        {
                            // Each delete has its own try, so one locked or read-only file does
                            // not stop the loop from removing the rest.
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch (Exception)
                            {
                                // 静默忽略文件删除失败
                            }
                        }
                    }

                    // 清理文件夹
                    string[] directories = Directory.GetDirectories(path);
                    foreach (string dirPath in directories)
                    {
                        string dirName = Path.GetFileName(dirPath);

                        // 排除带保留前缀的文件夹
                        if (!dirName.StartsWith(Strings.dkd(-281341237)))
                        {
                            try
                            {
                                // Passing true removes the folder with all its contents. That
                                // includes nested entries carrying the reserved prefix, because
                                // the prefix is only checked at this top level.
                                Directory.Delete(dirPath, true);
                            }
                            catch (Exception)
                            {
                                // 静默忽略文件夹删除失败
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // 静默忽略清理操作失败
                }
            }
            else
            {
                // 如果路径不存在，创建它
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Reads a member of item, then a count member of that result. When the count is above
        /// zero, it reads an indexed member, indexes it with the constant 1 and the count, and
        /// converts the result to string. A count of zero or less yields an empty string.
        /// </summary>
        private string GetIndexedText(object item)
        {
            CallSite<Func<CallSite, object, object>> sourceSite = CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, Strings.dkd(-281345254), typeof(VbaModuleManager),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            object by = sourceSite.Target(sourceSite, item);

            CallSite<Func<CallSite, object, object>> countSite = CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, Strings.dkd(-281345233), typeof(VbaModuleManager),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            CallSite<Func<CallSite, object, int, object>> greaterSite = CallSite<Func<CallSite, object, int, object>>.Create(
                Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.GreaterThan, typeof(VbaModuleManager),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
                    }));
            CallSite<Func<CallSite, object, bool>> isTrueSite = CallSite<Func<CallSite, object, bool>>.Create(
                Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(VbaModuleManager),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));

            // The count is compared through dynamic operators, so it only needs to support >
            // against an int. For example, a count of 3 takes the branch and indexes with (1, 3),
            // while 0 returns empty.
            if (isTrueSite.Target(isTrueSite, greaterSite.Target(greaterSite, countSite.Target(countSite, by), 0)))
            {
                // ResultIndexed tells the binder that this member access will be indexed next, so
                // the member is read as an indexable property.
                CallSite<Func<CallSite, object, object>> itemsSite = CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.ResultIndexed, Strings.dkd(-281345269), typeof(VbaModuleManager),
                        new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
                CallSite<Func<CallSite, object, int, object, object>> indexSite = CallSite<Func<CallSite, object, int, object, object>>.Create(
                    Binder.GetIndex(CSharpBinderFlags.None, typeof(VbaModuleManager),
                        new[]
                        {
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                        }));
                CallSite<Func<CallSite, object, string>> textSite = CallSite<Func<CallSite, object, string>>.Create(
                    Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(VbaModuleManager)));

                object items = itemsSite.Target(itemsSite, by);
                // The count is read again here rather than reused from the comparison, so it is
                // fetched twice from the same object.
                object value = indexSite.Target(indexSite, items, 1, countSite.Target(countSite, by));
                return textSite.Target(textSite, value);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns null for blank text, for text the pattern does not match, for groups that are
        /// not int values, and for numbers that form no real calendar date. Otherwise it builds the
        /// date from capture groups 1, 2 and 3 as year, month and day.
        /// </summary>
        private DateTime? ParseDateOrNull(string text)
        {
            bool flag = string.IsNullOrWhiteSpace(text);
            DateTime? result;
            if (flag)
            {
                result = null;
            }
            else
            {
                Match match = Regex.Match(text, Strings.dkd(-281453814));
                bool flag2 = !match.Success;
                if (flag2)
                {
                    result = null;
                }
                else
                {
                    // Groups whose digits exceed the int range fail TryParse and give null instead
                    // of throwing.
                    if (!int.TryParse(match.Groups[1].Value, out int year) || !int.TryParse(match.Groups[2].Value, out int month) || !int.TryParse(match.Groups[3].Value, out int day))
                    {
                        result = null;
                    }
                    else
                    {
                        // The DateTime constructor throws for out-of-range parts, so month 13, day
                        // 31 in month 4, or year 0 lands in the catch and yields null.
                        try
                        {
                            DateTime value = new DateTime(year, month, day);
                            result = new DateTime?(value);
                        }
                        catch
                        {
                            result = null;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads a member of target, calls a method on it with name as the single argument, and
        /// reports whether the call returned something other than null. Binder errors, such as a
        /// missing member, are not caught and reach the caller.
        /// </summary>
        private bool MemberIsNotNull(object target, string name)
        {
            CallSite<Func<CallSite, object, object>> ownerSite = CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, Strings.dkd(-281345203), typeof(VbaModuleManager),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            // The name argument is bound by its static type string, while the receiver is bound by
            // its runtime type.
            CallSite<Func<CallSite, object, string, object>> invokeSite = CallSite<Func<CallSite, object, string, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, Strings.dkd(-281375974), null, typeof(VbaModuleManager),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                    }));
            object value = invokeSite.Target(invokeSite, ownerSite.Target(ownerSite, target), name);

            CallSite<Func<CallSite, object, object, object>> notEqualSite = CallSite<Func<CallSite, object, object, object>>.Create(
                Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.NotEqual, typeof(VbaModuleManager),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null)
                    }));
            CallSite<Func<CallSite, object, bool>> isTrueSite = CallSite<Func<CallSite, object, bool>>.Create(
                Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(VbaModuleManager),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));

            // The != test runs through the binder, so a type with its own inequality operator
            // decides the result. For ordinary reference values it is a plain null check.
            if (isTrueSite.Target(isTrueSite, notEqualSite.Target(notEqualSite, value, null)))
            {
                return true;
            }
            return false;
        }
    }
}
