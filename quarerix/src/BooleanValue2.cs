/*
 * Holds a bool as a TypedValue of kind 15 and converts other typed values into it. Set first
 * copies the source's tag, then casts the source to the class that matches its kind and applies
 * Convert.ToBoolean, so any non-zero number becomes true and zero becomes false.
 */
using System;

internal sealed class BooleanValue2 : TypedValue
{
    private bool boolValue;

    public BooleanValue2() : base(15) { }

    public bool GetBoolValue()
    {
        return boolValue;
    }

    public void SetBoolValue(bool value)
    {
        boolValue = value;
    }

    public override object obj
    {
        get => GetBoolValue();
        // Convert.ToBoolean maps a null value to false.
        set => SetBoolValue(Convert.ToBoolean(value));
    }

    /// <summary>
    /// Dispatches on the source's kind number, and each case assumes the source is the class paired
    /// with that kind. For example, an Int32Value holding 5 gives true and one holding 0 gives
    /// false. A kind not listed throws ArgumentOutOfRangeException after the tag has already been
    /// copied.
    /// </summary>
    public override TypedValue Set(TypedValue source)
    {
        SetTag(source.GetTag());

        switch (source.GetKind())
        {
            case 15:
                SetBoolValue(((BooleanValue2)source).GetBoolValue());
                break;
            case 1:
                SetBoolValue(Convert.ToBoolean(((Int32Value)source).Value()));
                break;
            case 13:
                SetBoolValue(Convert.ToBoolean(((LongVariant)source).GetValue()));
                break;
            case 26:
                SetBoolValue(Convert.ToBoolean(((Int16Node)source).GetValue()));
                break;
            case 3:
                SetBoolValue(Convert.ToBoolean(((UintValueNode)source).Value()));
                break;
            case 14:
                SetBoolValue(Convert.ToBoolean(((UInt64Node)source).GetValue()));
                break;
            case 16:
                SetBoolValue(Convert.ToBoolean(((UInt16Variant)source).GetValue()));
                break;
            case 0:
                SetBoolValue(Convert.ToBoolean((object)((IntPtrValue)source).GetValue()));
                break;
            case 20:
                SetBoolValue(Convert.ToBoolean((object)((UIntPtrValue)source).GetValue()));
                break;
            case 7:
                // Convert.ToBoolean on an object maps null to false and parses strings such as
                // "True"; any other string throws FormatException.
                SetBoolValue(Convert.ToBoolean(((ObjectValue2)source).GetObjectValue()));
                break;
            case 17:
                SetBoolValue(Convert.ToBoolean(((SByteValue)source).GetValue()));
                break;
            case 12:
                SetBoolValue(Convert.ToBoolean(((UInt32Value)source).GetValue()));
                break;
            case 19:
                SetBoolValue(Convert.ToBoolean((object)((BooleanValue)source).GetValue()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    /// <summary>
    /// The copy carries the same value and tag but is independent, so later changes to either one
    /// don't affect the other.
    /// </summary>
    public override TypedValue Clone()
    {
        var copy = new BooleanValue2();
        copy.SetBoolValue(boolValue);
        copy.SetTag(GetTag());

        return copy;
    }
}
