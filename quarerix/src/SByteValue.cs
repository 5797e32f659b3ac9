/*
 * Holds one sbyte as a TypedValue of kind 17. It offers an object getter and setter, Clone, and a
 * conversion that takes the value and tag from another TypedValue, chosen by that value's kind.
 */
using System;

internal sealed class SByteValue : TypedValue
{
	private sbyte value;

	public SByteValue()
		: base(17)
	{
	}

	public sbyte GetValue()
	{
		return value;
	}

	public void SetValue(sbyte newValue)
	{
		value = newValue;
	}

	public override object __ncad7a5f116ca4fcacc4df980()
	{
		return GetValue();
	}

	/// <summary>
	/// Integer types are cast, so in the default unchecked context int 200 becomes -56. Any type
	/// not listed goes through Convert.ToSByte, which is range-checked: it throws OverflowException
	/// for decimal 200 and returns 0 for null.
	/// </summary>
	public override void __ncad7a5f116ca4fcacc4df980(object source)
	{
		if (source is byte)
		{
			SetValue((sbyte)(byte)source);
			return;
		}
		if (source is short)
		{
			SetValue((sbyte)(short)source);
			return;
		}
		if (source is int)
		{
			SetValue((sbyte)(int)source);
			return;
		}
		if (source is long)
		{
			SetValue((sbyte)(long)source);
			return;
		}
		if (source is ushort)
		{
			SetValue((sbyte)(ushort)source);
			return;
		}
		if (source is uint)
		{
			SetValue((sbyte)(uint)source);
			return;
		}
		if (source is ulong)
		{
			SetValue((sbyte)(ulong)source);
			return;
		}
		if (source is float)
		{
			SetValue((sbyte)(float)source);
			return;
		}
		if (source is double)
		{
			SetValue((sbyte)(double)source);
			return;
		}
		SetValue(Convert.ToSByte(source));
	}

	public override TypedValue Clone()
	{
		SByteValue copy = new SByteValue();
		copy.SetValue(value);
		copy.SetTag(GetTag());
		return copy;
	}

	/// <summary>
	/// The tag is copied before the switch, so an unknown kind still changes the tag before
	/// ArgumentOutOfRangeException is thrown. Numeric kinds are cast and may wrap, while kinds 15,
	/// 19 and 7 go through Convert.ToSByte; the method returns this.
	/// </summary>
	public override TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue other)
	{
		SetTag(other.GetTag());
		switch (other.GetKind())
		{
		case 15:
			SetValue(Convert.ToSByte(((BooleanValue2)other).GetBoolValue()));
			break;
		case 17:
			SetValue(((SByteValue)other).GetValue());
			break;
		case 19:
			SetValue(Convert.ToSByte(((BooleanValue)other).GetValue()));
			break;
		case 12:
			SetValue((sbyte)((UInt32Value)other).GetValue());
			break;
		case 26:
			SetValue((sbyte)((Int16Node)other).GetValue());
			break;
		case 1:
			SetValue((sbyte)((Int32Value)other).Value());
			break;
		case 16:
			SetValue((sbyte)((UInt16Variant)other).GetValue());
			break;
		case 3:
			SetValue((sbyte)((UintValueNode)other).Value());
			break;
		case 13:
			SetValue((sbyte)((LongVariant)other).GetValue());
			break;
		case 14:
			SetValue((sbyte)((UInt64Node)other).GetValue());
			break;
		case 7:
			SetValue(Convert.ToSByte(((ObjectValue2)other).GetObjectValue()));
			break;
		case 0:
			SetValue((sbyte)(int)((IntPtrValue)other).GetValue());
			break;
		case 22:
			SetValue((sbyte)((FloatValueNode)other).GetValue());
			break;
		case 8:
			SetValue((sbyte)((BoolValue)other).GetValue());
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}
}
