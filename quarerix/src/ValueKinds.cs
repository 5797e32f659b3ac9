/// <summary>
/// The members of the typed-value family that the others convert from but that no file held:
/// pointer (kind 0), double (8), 32-bit (12), ushort (16), bool (19) and unsigned pointer (20)
/// values. Each has only the getter the conversions call.
/// </summary>
internal sealed class IntPtrValue : TypedValue {
    private System.IntPtr value;
    public IntPtrValue() : base(0) {
    }
    public System.IntPtr GetValue() {
        return value;
    }
}
internal sealed class BoolValue : TypedValue {
    private double value;
    public BoolValue() : base(8) {
    }
    public double GetValue() {
        return value;
    }
}
internal sealed class UInt32Value : TypedValue {
    private int value;
    public UInt32Value() : base(12) {
    }
    public int GetValue() {
        return value;
    }
}
internal sealed class UInt16Variant : TypedValue {
    private ushort value;
    public UInt16Variant() : base(16) {
    }
    public ushort GetValue() {
        return value;
    }
}
internal sealed class BooleanValue : TypedValue {
    private bool value;
    public BooleanValue() : base(19) {
    }
    public bool GetValue() {
        return value;
    }
}
internal sealed class UIntPtrValue : TypedValue {
    private System.UIntPtr value;
    public UIntPtrValue() : base(20) {
    }
    public System.UIntPtr GetValue() {
        return value;
    }
}
