/*
 * A float member of the TypedValue family, tagged with kind code 22. It can be cloned, and it can
 * be overwritten from another value of any integer kind or several other kinds, with each source
 * converted to float.
 */
using System;

internal sealed class FloatValueNode : TypedValue
{
	private float value;

	/// <summary>
	/// 22 is the kind code that the conversion switch below matches for another FloatValueNode.
	/// </summary>
	public FloatValueNode()
		: base(22)
	{
	}

	public float GetValue()
	{
		return value;
	}

	public void SetValue(float newValue)
	{
		value = newValue;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public override object __ncad7a5f116ca4fcacc4df980()
	{
		return GetValue();
	}

	[System.Runtime.CompilerServices.SpecialName]
	public override void __ncad7a5f116ca4fcacc4df980(object newValue)
	{
		// Convert.ToSingle takes any IConvertible, so a boxed int 3 becomes 3.0f and null becomes
		// 0; an object that cannot be converted throws.
		SetValue(Convert.ToSingle(newValue));
	}

	public override TypedValue Clone()
	{
		FloatValueNode copy = new FloatValueNode();
		copy.SetValue(value);
		// The clone also carries the tag, so it is a full stand-alone copy of this node.
		copy.SetTag(GetTag());
		return copy;
	}

	public override TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue other)
	{
		// The tag is copied before the kind is checked, so an unsupported kind throws after the
		// tag has already been overwritten.
		SetTag(other.GetTag());
		switch (other.GetKind())
		{
		case 22:
			SetValue(((FloatValueNode)other).GetValue());
			break;
		case 12:
			// Integers wider than 24 bits can lose precision here, for example 16777217 becomes
			// 16777216f.
			SetValue((float)((UInt32Value)other).GetValue());
			break;
		case 26:
			SetValue(((Int16Node)other).GetValue());
			break;
		case 1:
			SetValue(((Int32Value)other).Value());
			break;
		case 13:
			SetValue(((LongVariant)other).GetValue());
			break;
		case 17:
			SetValue(((SByteValue)other).GetValue());
			break;
		case 16:
			SetValue(((UInt16Variant)other).GetValue());
			break;
		case 3:
			SetValue(((UintValueNode)other).Value());
			break;
		case 14:
			SetValue(((UInt64Node)other).GetValue());
			break;
		case 8:
			SetValue((float)((BoolValue)other).GetValue());
			break;
		case 19:
			SetValue(Convert.ToSingle(((BooleanValue)other).GetValue()));
			break;
		case 7:
			SetValue((float)((ObjectValue2)other).GetObjectValue());
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}
}
