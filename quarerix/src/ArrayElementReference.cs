/// <summary>
/// Refers to one element of a System.Array by holding the array and an index list, reading and
/// writing that element through Array.GetValue and Array.SetValue with those indices, and passes
/// kind 11 to its base.
/// </summary>
internal sealed class ArrayElementReference : TypedReferenceBase
{
    private System.Array array;

    private int[] indices;

    public ArrayElementReference()
        : base(11)
    {
    }

    public System.Array GetArray()
    {
        return array;
    }

    public void SetArray(System.Array value)
    {
        array = value;
    }

    public int[] GetIndices()
    {
        return indices;
    }

    public void SetIndices(int[] value)
    {
        indices = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue2()
    {
        // Fails when no array or indices have been set, or when the number of indices does not
        // match the array's rank.
        return GetArray().GetValue(GetIndices());
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue2(object value)
    {
        GetArray().SetValue(value, GetIndices());
    }

    public override TypedValue Clone()
    {
        // The copy shares the same array and index-array objects, so writes through either
        // reference reach the same element.
        ArrayElementReference copy = new ArrayElementReference();
        copy.SetArray(GetArray());
        copy.SetIndices(GetIndices());
        copy.SetTag(GetTag());
        copy.SetFlags(GetFlags());
        return copy;
    }

    public override TypedValue CopyFrom(TypedValue source)
    {
        this.SetFlags(source.GetFlags());
        if (source.GetKind() == 11)
        {
            ArrayElementReference other = (ArrayElementReference)source;
            SetArray(other.GetArray());
            SetIndices(other.GetIndices());
            SetTag(other.GetTag());
        }
        else
        {
            // Only another kind-11 reference can be copied from, and this object's flags have
            // already been overwritten by the time this throws.
            throw new System.ArgumentOutOfRangeException();
        }
        return this;
    }

    public override bool IsEqualTo(TypedReferenceBase value)
    {
        ArrayElementReference other = (ArrayElementReference)value;
        // Equality is identity of the array plus element-by-element comparison of the indices; the
        // cast throws if value is another reference kind.
        return (object)GetArray() == (object)other.GetArray() && IntArrayHelper.ArraysEqual(GetIndices(), other.GetIndices());
    }
}
