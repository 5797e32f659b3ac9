/// <summary>
/// Small value type holding an int id and a byte kind; equality, both operators, hashing and
/// ToString use only the id, so two pairs with the same id but different kinds compare equal and
/// hash alike, which keeps Equals and GetHashCode consistent. The id stays settable after
/// construction, while the kind is readonly.
/// </summary>
internal struct KeyPair
{
    private int id;
    private readonly byte kind;
    public KeyPair(int idValue, byte kindValue) : this()
    {
        Id(idValue);
        kind = kindValue;
    }

    [MarkerAttribute2]
    public int Id()
    {
        return id;
    }
    public void Id(int idValue)
    {
        id = idValue;
    }

    [MarkerAttribute2]
    public byte Kind()
    {
        return kind;
    }

    public override bool Equals(object obj)
    {
        if (obj is KeyPair)
        {
            KeyPair other = (KeyPair)obj;
            return MatchesId(other);
        }
        return false;
    }
    public bool MatchesId(KeyPair other)
    {
        return other.Id() == Id();
    }
    public static bool operator ==(KeyPair left, KeyPair right)
    {
        return left.MatchesId(right);
    }
    public static bool operator !=(KeyPair left, KeyPair right)
    {
        return !(left == right);
    }
    public override int GetHashCode()
    {
        return Id().GetHashCode();
    }

    public override string ToString()
    {
        return Id().ToString();
    }
}
