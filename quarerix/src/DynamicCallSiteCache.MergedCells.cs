/*
 * Reads the merged-cell regions of an Excel worksheet range through late-bound COM calls and
 * returns them in a dictionary. ParseRange splits an optional sheet prefix from the address and
 * picks either the named sheet from the workbook read off the application or the active sheet. It
 * clips the requested range to that sheet's used range. It then walks the clipped rectangle row by
 * row, reading each cell through GetComProperty, and records each distinct merge area once,
 * stopping after 10000 cells. Property reads go through reflection on the runtime type, and
 * invocation wrappers are unwrapped so callers see the underlying error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

internal sealed partial class DynamicCallSiteCache
{
    #region 公共API

    /// <summary>
    /// 获取Excel指定范围内的合并单元格信息
    /// </summary>
    /// <param name="entry">Excel应用程序缓存项</param>
    /// <param name="address">范围地址（可带工作表名称）</param>
    /// <returns>操作结果字典</returns>
    public static Dictionary<string, object> ParseRange(CacheEntry entry, string address)
    {
        // These checks run before the try block, so their exceptions reach the caller as thrown
        // and are not wrapped in the InvalidOperationException built at the end.
        if (entry == null || entry.Application == null)
        {
            throw new InvalidOperationException("Excel应用程序实例为空");
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("操作代码不能为空", Strings.dkd(-281378436));
        }

        var result = new Dictionary<string, object>();

        try
        {
            // 解析范围地址
            string workSheetName = null;
            string rangeAddress = address;

            // 如果包含Sheet名称（格式：Sheet名称!范围地址）
            if (address.Contains(Strings.dkd(-281374077)))
            {
                // Splitting into at most two parts keeps any later '!' inside the range part, and
                // surrounding quotes are trimmed from the sheet name, so 'My Sheet'!A1 yields My
                // Sheet and A1.
                var parts = address.Split(new[] { '!' }, 2);
                workSheetName = parts[0].Trim().Trim('\'', '"');
                rangeAddress = parts[1].Trim();
            }

            // 获取工作表
            dynamic workbook = GetComProperty((object)entry.Application, Strings.dkd(-281401454));
            dynamic workSheet = null;

            // Without a sheet prefix the address is resolved against whichever sheet is active at
            // call time.
            if (!string.IsNullOrEmpty(workSheetName))
            {
                // 按名称获取指定工作表
                workSheet = workbook.Sheets[workSheetName];
            }
            else
            {
                // 使用当前活动工作表
                workSheet = entry.Application.ActiveSheet;
            }

            // 获取已用范围信息
            var usedRange = workSheet.UsedRange;
            int usedFirstRow = usedRange.Row;
            int usedFirstCol = usedRange.Column;
            // The last row and column are the start plus the count minus one, so a used range
            // starting at row 3 with 4 rows ends at row 6.
            int usedLastRow = usedFirstRow + usedRange.Rows.Count - 1;
            int usedLastCol = usedFirstCol + usedRange.Columns.Count - 1;

            // 获取指定范围信息
            dynamic range = workSheet.Range[rangeAddress];
            int rangeFirstRow = range.Row;
            int rangeFirstCol = range.Column;
            int rangeLastRow = rangeFirstRow + range.Rows.Count - 1;
            int rangeLastCol = rangeFirstCol + range.Columns.Count - 1;

            // 与已用范围求交集
            int startRow = Math.Max(rangeFirstRow, usedFirstRow);
            int startCol = Math.Max(rangeFirstCol, usedFirstCol);
            int endRow = Math.Min(rangeLastRow, usedLastRow);
            int endCol = Math.Min(rangeLastCol, usedLastCol);

            // An empty intersection returns early with an empty cell list and a count of zero, and
            // this result carries no start or end keys and no scanned total.
            if (startRow > endRow || startCol > endCol)
            {
                // 指定范围与已用范围无交集
                result["sheetName"] = workSheet.Name;
                result["rangeAddress"] = range.Address;
                result[Strings.dkd(-281371011)] = usedRange.Address;
                result[Strings.dkd(-281371052)] = null;
                result[Strings.dkd(-281342616)] = Strings.dkd(-281371071);
                result["cells"] = new List<Dictionary<string, object>>();
                result["count"] = 0;
                return result;
            }

            // 构建范围地址
            string fixAddress = string.Format("{0}{1}:{2}{3}",
                ColumnLabel(startCol),
                startRow,
                ColumnLabel(endCol),
                endRow);

            // 校验修正后的范围
            dynamic fixRange = workSheet.Range[fixAddress];

            // 添加范围信息到结果
            result["sheetName"] = workSheet.Name;
            result["rangeAddress"] = range.Address;
            result[Strings.dkd(-281371011)] = usedRange.Address;
            result[Strings.dkd(-281371052)] = fixAddress;
            result["startRow"] = startRow;
            result["startCol"] = startCol;
            result["endRow"] = endRow;
            result["endCol"] = endCol;

            // 逐个单元格查找合并区域
            var cells = new List<Dictionary<string, object>>();
            var visited = new HashSet<string>();
            int scanned = 0;

            // Both loop conditions test the shared counter, so the scan stops mid-row once 10000
            // cells are read; a 200 by 100 intersection stops after its first 100 rows.
            for (int row = startRow; row <= endRow && scanned < 10000; row++)
            {
                for (int col = startCol; col <= endCol && scanned < 10000; col++)
                {
                    // The counter is increased before the read, so cells that fail or are not
                    // merged still count toward the limit.
                    scanned++;

                    // Any failure while reading one cell is swallowed, which leaves that cell out
                    // of the results without stopping the scan.
                    try
                    {
                        object cell = GetComProperty((object)workSheet, Strings.dkd(-281384117), row, col);

                        if (!(bool)GetComProperty(cell, Strings.dkd(-281372357)))
                        {
                            continue;
                        }

                        dynamic mergeArea = GetComProperty(cell, Strings.dkd(-281372389));
                        string mergeAddress = mergeArea.Address;

                        // 同一合并区域只记录一次
                        if (visited.Contains(mergeAddress))
                        {
                            continue;
                        }

                        // Merge areas are keyed by their address string, so a region such as B2:C3
                        // that is met at four scanned cells is recorded only once.
                        visited.Add(mergeAddress);

                        int mergeFirstRow = mergeArea.Row;
                        int mergeFirstCol = mergeArea.Column;
                        int mergeLastRow = mergeFirstRow + mergeArea.Rows.Count - 1;
                        int mergeLastCol = mergeFirstCol + mergeArea.Columns.Count - 1;

                        // 只记录与范围有交集的合并区域
                        if (mergeLastRow < startRow || mergeFirstRow > endRow || mergeLastCol < startCol || mergeFirstCol > endCol)
                        {
                            continue;
                        }

                        // The value comes from the merge area's top-left cell, which is indexed
                        // 1,1 relative to the area rather than to the sheet.
                        object topLeft = GetComProperty((object)mergeArea, Strings.dkd(-281384117), 1, 1);
                        object value = GetComProperty(topLeft, Strings.dkd(-281384129));
                        dynamic mergeCells = GetComProperty((object)mergeArea, Strings.dkd(-281384117));

                        var cellInfo = new Dictionary<string, object>();
                        cellInfo[Strings.dkd(-281372977)] = mergeAddress;
                        cellInfo[Strings.dkd(-281372421)] = mergeFirstRow;
                        cellInfo[Strings.dkd(-281372438)] = mergeFirstCol;
                        cellInfo[Strings.dkd(-281372456)] = mergeLastRow;
                        cellInfo[Strings.dkd(-281372467)] = mergeLastCol;
                        cellInfo[Strings.dkd(-281374184)] = mergeArea.Rows.Count;
                        cellInfo[Strings.dkd(-281374197)] = mergeArea.Columns.Count;
                        cellInfo[Strings.dkd(-281339135)] = value;
                        cellInfo[Strings.dkd(-281378522)] = mergeCells.Count;
                        // This flag is true only when the merge area lies wholly inside the
                        // clipped rectangle; A1:C3 checked against B2:D5 starts outside it and
                        // yields false.
                        cellInfo[Strings.dkd(-281378538)] = mergeFirstRow >= startRow && mergeLastRow <= endRow && mergeFirstCol >= startCol && mergeLastCol <= endCol;
                        cells.Add(cellInfo);
                    }
                    catch
                    {
                        // 单个单元格读取失败时跳过
                    }
                }
            }

            result["cells"] = cells;
            result["count"] = cells.Count;
            result[Strings.dkd(-281378545)] = scanned;

            // 扫描数量达到上限
            if (scanned >= 10000)
            {
                // The warning appears whenever the counter reaches the limit, which also happens
                // when the rectangle holds exactly 10000 cells.
                result["warning"] = string.Format("范围过大，仅处理前{0}个单元格", 10000);
            }
        }
        catch (Exception ex)
        {
            // Any failure inside the try block that is not caught per cell is rethrown as
            // InvalidOperationException, with the original kept as the inner exception.
            throw new InvalidOperationException("操作Excel单元格失败: " + ex.Message, ex);
        }

        return result;
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 按名称读取COM对象的属性
    /// </summary>
    private static object GetComProperty(object target, string name, params object[] args)
    {
        try
        {
            // Passing args with GetProperty supplies them as property parameters, which is how the
            // lookups by row and column and by 1,1 are made.
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Reflection wraps errors raised by the property in TargetInvocationException, and
            // rethrowing the inner exception exposes the original error; a wrapper without an
            // inner exception propagates as it is.
            throw ex.InnerException;
        }
    }

    #endregion
}
