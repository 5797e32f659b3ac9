/*
 * Holds four values fixed at construction and gives them value semantics: Equals, GetHashCode and
 * ToString each visit all four fields in the same order, so two records with equal fields compare
 * equal and hash alike.
 */
using System;
using System.Diagnostics;

sealed class ProcessRecord<T0, T1, T2, T3>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    readonly T0 item1;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    readonly T1 item2;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    readonly T2 item3;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    readonly T3 item4;
    [DebuggerHidden]
    public ProcessRecord(T0 type, T1 hostPid, T2 traePath, T3 exportPath)
    {
        this.item1 = type;
        this.item2 = hostPid;
        this.item3 = traePath;
        this.item4 = exportPath;
    }
    public T0 Kind => this.item1;
    public T1 hostPid => this.item2;
    public T2 traePath => this.item3;
    public T3 exportPath => this.item4;
    [DebuggerHidden]
    public override Boolean Equals(Object value)
    {
        // Same reference returns true at once; otherwise the argument must be this exact closed
        // generic type, and fields are compared with each type's default comparer, stopping at the
        // first mismatch.
        return (Object)this == (Object)value || (value is ProcessRecord<T0, T1, T2, T3> tup && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.item1, tup.item1) && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.item2, tup.item2) && System.Collections.Generic.EqualityComparer<T2>.Default.Equals(this.item3, tup.item3) && System.Collections.Generic.EqualityComparer<T3>.Default.Equals(this.item4, tup.item4));
    }
    [DebuggerHidden]
    public override Int32 GetHashCode()
    {
        // Multiply-and-add over the four field hashes in order; overflow wraps in the default
        // unchecked context.
        return ((((-729653937 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.item1)) * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.item2)) * -1521134295 + System.Collections.Generic.EqualityComparer<T2>.Default.GetHashCode(this.item3)) * -1521134295 + System.Collections.Generic.EqualityComparer<T3>.Default.GetHashCode(this.item4));
    }
    [DebuggerHidden]
    public override String ToString()
    {
        // A null provider means the current culture formats the fields.
        return String.Format(null, Strings.dkd(-281341659), new Object[] { this.item1, this.item2, this.item3, this.item4 });
    }
}
