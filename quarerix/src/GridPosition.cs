/// <summary>
/// 行列位置
/// </summary>
internal struct GridPosition
{
    /// <summary>
    /// A default GridPosition is row 0, column 0.
    /// </summary>
    public int Row;
    /// <summary>
    /// Row and Column are public fields, so a copy can be changed without touching the original.
    /// </summary>
    public int Column;
}
