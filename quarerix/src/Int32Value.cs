using System.Runtime.CompilerServices;
internal sealed class Int32Value : TypedValue {
	private global::System.Int32 value;
	/// <summary>
	/// Kind tag 1, which the case 1 branch below relies on when copying from another Int32Value.
	/// </summary>
	public Int32Value() : base(1)

	{
	}

	public Int32Value(global::System.Int32 value) : this() {
		this.value = value;
	}

	public global::System.Int32 Value() {
		return value;
	}

	public void Value(global::System.Int32 value) {
		this.value = value;
	}

	[SpecialName]
	public override object __ncad7a5f116ca4fcacc4df980() {
		return Value();
	}

	/// <summary>
	/// Unsigned, 64-bit and floating values are cast in the default unchecked context: 4294967295u
	/// becomes -1, and 2.9 becomes 2 by truncation. Other types go through Convert.ToInt32, which
	/// rounds and throws on overflow.
	/// </summary>
	[SpecialName]
	public override void __ncad7a5f116ca4fcacc4df980(object value) {
		global::System.Int32 result;
		switch (value) {
			case global::System.UInt16 _:
				result = (global::System.Int32)((global::System.UInt16)value);
				break;
			case global::System.UInt32 _:
				result = (global::System.Int32)((global::System.UInt32)value);
				break;
			case global::System.Int64 _:
				result = (global::System.Int32)((global::System.Int64)value);
				break;
			case global::System.UInt64 _:
				result = (global::System.Int32)((global::System.UInt64)value);
				break;
			case global::System.Single _:
				result = (global::System.Int32)((global::System.Single)value);
				break;
			case global::System.Double _:
				result = (global::System.Int32)((global::System.Double)value);
				break;
			default:
				result = global::System.Convert.ToInt32(value);
				break;
		}

		Value(result);
	}

	public override TypedValue Clone() {
		Int32Value copy = new Int32Value();
		copy.Value(value);
		copy.SetTag(GetTag());
		return copy;
	}

	/// <summary>
	/// Converts from the other value according to its kind tag. Any kind not listed throws, after
	/// the GetTag value has already been taken over.
	/// </summary>
	public override TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue other) {
		SetTag(other.GetTag());
		int kind = other.GetKind();
		int result;
		switch (kind) {
			case 15:
				// A boolean becomes 1 or 0.
				result = global::System.Convert.ToByte(((BooleanValue2)other).GetBoolValue());
				break;
			case 12:
				result = ((UInt32Value)other).GetValue();
				break;
			case 26:
				result = ((Int16Node)other).GetValue();
				break;
			case 1:
				result = ((Int32Value)other).Value();
				break;
			case 17:
				result = ((SByteValue)other).GetValue();
				break;
			case 16:
				result = ((UInt16Variant)other).GetValue();
				break;
			case 13:
				result = global::System.Convert.ToInt32(((LongVariant)other).GetValue());
				break;
			case 19:
				result = global::System.Convert.ToInt32((((BooleanValue)other).GetValue()));
				break;
			case 7:
				result = global::System.Convert.ToInt32(((ObjectValue2)other).GetObjectValue());
				break;
			case 0:
				result = (global::System.Int32)((global::System.IntPtr)((IntPtrValue)other).GetValue());
				break;
			case 20:
				// The pointer goes through UInt32, so on 64-bit only its low 32 bits survive,
				// reinterpreted as signed.
				result = (global::System.Int32)(global::System.UInt32)((global::System.UIntPtr)((UIntPtrValue)other).GetValue());
				break;
			case 22:
				result = (global::System.Int32)((FloatValueNode)other).GetValue();
				break;
			case 8:
				result = (global::System.Int32)((BoolValue)other).GetValue();
				break;
			case 14:
				result = (global::System.Int32)((UInt64Node)other).GetValue();
				break;
			case 3:
				result = (global::System.Int32)((UintValueNode)other).Value();
				break;
			default:
				throw new global::System.ArgumentOutOfRangeException();
		}

		Value(result);
		return this;
	}
}
