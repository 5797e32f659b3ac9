/// <summary>
/// Base of the typed-value family. Each value carries a kind tag, fixed at construction, and one
/// copyable flags value. The subclasses read the flags as GetTag or GetFlags, so both names are
/// kept here over one field.
/// </summary>
internal abstract class TypedValue {
    private readonly int kind;
    private int flags;
    protected TypedValue(int kind) {
        this.kind = kind;
    }
    public int GetKind() {
        return kind;
    }
    public int GetTag() {
        return flags;
    }
    public void SetTag(int value) {
        flags = value;
    }
    public int GetFlags() {
        return flags;
    }
    public void SetFlags(int value) {
        flags = value;
    }
    /// <summary>
    /// The boxed value. Each subclass overrides one of the accessor names below; each name falls
    /// through to the next, so Value reaches whichever one a subclass overrides.
    /// </summary>
    public virtual object Value {
        get {
            return __ncad7a5f116ca4fcacc4df980();
        }
        set {
            __ncad7a5f116ca4fcacc4df980(value);
        }
    }
    public virtual object __ncad7a5f116ca4fcacc4df980() {
        return obj;
    }
    public virtual void __ncad7a5f116ca4fcacc4df980(object value) {
        obj = value;
    }
    public virtual object obj {
        get {
            return GetRawValue();
        }
        set {
            SetRawValue(value);
        }
    }
    public virtual object GetRawValue() {
        return GetBoxedValue();
    }
    public virtual void SetRawValue(object value) {
        SetBoxedValue(value);
    }
    public virtual object GetBoxedValue() {
        return GetValue2();
    }
    public virtual void SetBoxedValue(object value) {
        SetValue2(value);
    }
    public virtual object GetValue2() {
        throw new System.NotSupportedException();
    }
    public virtual void SetValue2(object value) {
        throw new System.NotSupportedException();
    }
    /// <summary>
    /// Copies another value into this one, converting by its kind. As with Value, each copy name
    /// falls through to the next one.
    /// </summary>
    public virtual TypedValue CopyFrom(TypedValue source) {
        return Set(source);
    }
    public virtual TypedValue Set(TypedValue source) {
        return __ncad7a5f116ca4fcacc4df980(source);
    }
    public virtual TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue source) {
        throw new System.ArgumentOutOfRangeException();
    }
    public virtual TypedValue Clone() {
        return (TypedValue)MemberwiseClone();
    }
}
/// <summary>
/// A typed value that refers to a storage location instead of holding the value itself.
/// </summary>
internal abstract class TypedReferenceBase : TypedValue {
    protected TypedReferenceBase(int kind) : base(kind) {
    }
    public abstract bool IsEqualTo(TypedReferenceBase value);
}
