/*
 * Wraps a uint as a TypedValue of kind 3 and converts other values into it: a boxed object through
 * one override, and another TypedValue through a switch on its kind code that casts it to the
 * matching subtype. Clone makes a separate node with the same number and tag, while the TypedValue
 * conversion overwrites this node and returns it.
 */
using System;

internal sealed class UintValueNode : TypedValue
{
    private uint storedValue;
    /// <summary>
    /// Kind 3 passed to the base is the same code the switch below matches for another
    /// UintValueNode.
    /// </summary>
    public UintValueNode() : base(3)
    {

    }
    public uint Value()
    {
        return storedValue;
    }
    public void Value(uint newValue)
    {
        storedValue = newValue;
    }
    public override object __ncad7a5f116ca4fcacc4df980()
    {
        return Value();
    }
    public override void __ncad7a5f116ca4fcacc4df980(object source)
    {
        // Explicit casts from signed types keep the low 32 bits in the default unchecked context,
        // so a short or int of -1 becomes 4294967295.
        if (source is short)
        {
            Value((uint)(short)source);
        }
        else if (source is int)
        {
            Value((uint)(int)source);
        }
        else if (source is long)
        {
            Value((uint)(long)source);
        }
        else if (source is ulong)
        {
            Value((uint)(ulong)source);
        }
        else if (source is float)
        {
            Value((uint)(float)source);
        }
        else if (source is double)
        {
            Value((uint)(double)source);
        }
        else
        {
            // Types not listed, such as byte or string, go through Convert.ToUInt32, which throws
            // for values outside the uint range or text it cannot parse.
            Value(Convert.ToUInt32(source));
        }
    }
    public override TypedValue Clone()
    {
        // The copy keeps both the number and the value set through SetTag.
        UintValueNode copy = new UintValueNode();
        copy.Value(storedValue);
        copy.SetTag(GetTag());
        return copy;
    }
    public override TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue other)
    {
        // The tag value is copied from the source before the kind check, so it still changes if
        // the kind is not handled.
        this.SetTag(other.GetTag());
        switch (other.GetKind())
        {
            case 15:
                // Convert.ToByte on a bool yields 1 for true and 0 for false, which then widens to
                // uint.
                Value(Convert.ToByte(((BooleanValue2)other).GetBoolValue()));
                break;
            case 12:
                Value((uint)((UInt32Value)other).GetValue());
                break;
            case 26:
                Value((uint)((Int16Node)other).GetValue());
                break;
            case 1:
                Value((uint)((Int32Value)other).Value());
                break;
            case 17:
                Value((uint)((SByteValue)other).GetValue());
                break;
            case 16:
                Value((uint)((UInt16Variant)other).GetValue());
                break;
            case 3:
                Value(((UintValueNode)other).Value());
                break;
            case 13:
                Value((uint)((LongVariant)other).GetValue());
                break;
            case 14:
                Value((uint)((UInt64Node)other).GetValue());
                break;
            case 19:
                Value(Convert.ToUInt32(((BooleanValue)other).GetValue()));
                break;
            case 7:
                Value(Convert.ToUInt32(((ObjectValue2)other).GetObjectValue()));
                break;
            case 0:
                Value((uint)(int)((IntPtr)((IntPtrValue)other).GetValue()));
                break;
            case 20:
                Value((uint)((UIntPtr)((UIntPtrValue)other).GetValue()));
                break;
            case 22:
                Value((uint)((FloatValueNode)other).GetValue());
                break;
            case 8:
                Value((uint)((BoolValue)other).GetValue());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        // Returns this node rather than a copy, so the caller gets the target object back holding
        // its new value.
        return this;

    }
}
