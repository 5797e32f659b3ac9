/*
 * Wraps a 64-bit signed integer as a TypedValue whose kind code is 13, and converts into it from
 * raw objects or from other TypedValue kinds. Values enter through SetValue, SetRawValue or
 * CopyFrom, and Clone makes a new instance with the same value and tag.
 */
using System;

internal sealed class LongVariant : TypedValue
{
    private long value;

    /// <summary>
    /// Passes kind 13 to the base; CopyFrom uses the same number to recognise another LongVariant.
    /// </summary>
    public LongVariant() : base(13)
    {
    }

    public LongVariant(long value) : this()
    {
        this.value = value;
    }

    public long GetValue()
    {
        return this.value;
    }

    public void SetValue(long value)
    {
        this.value = value;
    }

    public override object GetRawValue()
    {
        return this.GetValue();
    }

    /// <summary>
    /// ulong, float and double are cast explicitly, and float and double drop their fraction, so
    /// 2.9 becomes 2 and -2.9 becomes -2. Any other type goes through Convert.ToInt64, which throws
    /// on types it cannot convert or on values outside the long range.
    /// </summary>
    public override void SetRawValue(object raw)
    {
        if (raw is ulong)
        {
            this.SetValue((long)(ulong)raw);
            return;
        }
        if (raw is float)
        {
            this.SetValue((long)(float)raw);
            return;
        }
        if (raw is double)
        {
            this.SetValue((long)(double)raw);
            return;
        }
        this.SetValue(Convert.ToInt64(raw));
    }

    public override TypedValue Clone()
    {
        LongVariant copy = new LongVariant();
        copy.SetValue(this.value);
        copy.SetTag(this.GetTag());
        return copy;
    }

    public override TypedValue CopyFrom(TypedValue other)
    {
        // The tag is copied before the kind is checked, so an unknown kind throws with the tag
        // already changed.
        this.SetTag(other.GetTag());
        switch (other.GetKind())
        {
            case 15:
                // Convert.ToByte maps the bool to 0 or 1.
                this.SetValue(Convert.ToByte(((BooleanValue2)other).GetBoolValue()));
                break;
            case 12:
                this.SetValue((long)((UInt32Value)other).GetValue());
                break;
            case 26:
                this.SetValue((long)((Int16Node)other).GetValue());
                break;
            case 1:
                this.SetValue((long)((Int32Value)other).Value());
                break;
            case 17:
                this.SetValue((long)((SByteValue)other).GetValue());
                break;
            case 16:
                this.SetValue((long)((UInt16Variant)other).GetValue());
                break;
            case 3:
                this.SetValue((long)((UintValueNode)other).Value());
                break;
            case 13:
                this.SetValue(((LongVariant)other).GetValue());
                break;
            case 14:
                this.SetValue((long)((UInt64Node)other).GetValue());
                break;
            case 19:
                this.SetValue(Convert.ToInt64((object)((BooleanValue)other).GetValue()));
                break;
            case 7:
                this.SetValue(Convert.ToInt64(((ObjectValue2)other).GetObjectValue()));
                break;
            case 0:
                this.SetValue((long)(IntPtr)((IntPtrValue)other).GetValue());
                break;
            case 20:
                this.SetValue((long)(ulong)(UIntPtr)((UIntPtrValue)other).GetValue());
                break;
            case 22:
                this.SetValue((long)((FloatValueNode)other).GetValue());
                break;
            case 8:
                this.SetValue((long)((BoolValue)other).GetValue());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        // Returns this instance so the call can be chained.
        return this;
    }
}
