/// <summary>
/// Wraps an arbitrary object as a TypedValue of kind 7. Set copies the source's tag and takes its
/// obj value as is, with no conversion. Clone copies the reference, so the copy and the original
/// share the same object.
/// </summary>
internal sealed class ObjectValue2 : TypedValue
{
    private object objectValue;

    public ObjectValue2() : base(7) { }

    public object GetObjectValue()
    {
        return objectValue;
    }

    public void SetObjectValue(object value)
    {
        objectValue = value;
    }

    public override object obj
    {
        get => GetObjectValue();
        set => SetObjectValue(value);
    }

    public override TypedValue Set(TypedValue source)
    {
        SetTag(source.GetTag());
        SetObjectValue(source.obj);
        return this;
    }

    public override TypedValue Clone()
    {
        var copy = new ObjectValue2();
        copy.SetObjectValue(objectValue);
        copy.SetTag(GetTag());

        return copy;
    }
}
