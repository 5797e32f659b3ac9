using System.Runtime.CompilerServices;
internal sealed class MethodBaseValue : TypedValue {
	private global::System.Reflection.MethodBase method;
	/// <summary>
	/// Kind tag 21 is what the copy in the TypedValue overload checks for, so the two must stay
	/// equal.
	/// </summary>
	public MethodBaseValue() : base(21) {
	}

	public global::System.Reflection.MethodBase GetMethod() {
		return method;
	}

	public void SetMethod(global::System.Reflection.MethodBase value) {
		method = value;
	}

	public global::System.IntPtr GetFunctionPointer() {
		// Throws NullReferenceException when no method has been set.
		return GetMethod().MethodHandle.GetFunctionPointer();
	}

	[SpecialName]
	public override object __ncad7a5f116ca4fcacc4df980() {
		return GetMethod();
	}

	[SpecialName]
	public override void __ncad7a5f116ca4fcacc4df980(object value) {
		SetMethod((global::System.Reflection.MethodBase)value);
	}

	/// <summary>
	/// Takes over the value from other.GetTag() before checking the kind, so a non-21 argument throws
	/// ArgumentOutOfRangeException after that value has already been changed.
	/// </summary>
	public override TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue other) {
		SetTag(other.GetTag());
		if (other.GetKind() == 21) {
			SetMethod(((MethodBaseValue)other).GetMethod());
		} else {
			throw new global::System.ArgumentOutOfRangeException();
		}
		return this;
	}

	/// <summary>
	/// The clone shares the same MethodBase reference, since reflection objects are not copied.
	/// </summary>
	public override TypedValue Clone() {
		MethodBaseValue copy = new MethodBaseValue();
		copy.SetMethod(method);
		copy.SetTag(GetTag());
		return copy;
	}
}
