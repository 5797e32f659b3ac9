/*
 * Holds per-item state (a flag byte, a name, owner and parent RuntimeState references, and child
 * and link arrays), each read and replaced through a getter/setter pair that neither validates nor
 * copies.
 */
using quarerix;
internal sealed class ItemDescriptor : ByteSource
{
	private byte flags;

	private RuntimeState owner;

	private string name;

	/// <summary>
	/// Starts as an empty array rather than null, so callers can enumerate children and links
	/// before any setter runs.
	/// </summary>
	private RuntimeState[] children = new RuntimeState[0];

	private RuntimeState[] links = new RuntimeState[0];

	private RuntimeState parent;

	public byte GetFlags()
	{
		return flags;
	}

	public void SetFlags(byte value)
	{
		flags = value;
	}

	public bool HasFirstFlag()
	{
		// Tests bit 0 of the flag byte. For example, flags 3 makes this and HasSecondFlag both
		// true, while flags 2 sets only the second.
		return (GetFlags() & 1) != 0;
	}

	public bool HasSecondFlag()
	{
		return (GetFlags() & 2) != 0;
	}

	public RuntimeState GetOwner()
	{
		return owner;
	}

	public void SetOwner(RuntimeState value)
	{
		owner = value;
	}

	public string GetName()
	{
		return name;
	}

	public void SetName(string value)
	{
		name = value;
	}

	public RuntimeState[] GetChildren()
	{
		return children;
	}

	public void SetChildren(RuntimeState[] value)
	{
		children = value;
	}

	public RuntimeState[] GetLinks()
	{
		return links;
	}

	public void SetLinks(RuntimeState[] value)
	{
		links = value;
	}

	public RuntimeState GetParent()
	{
		return parent;
	}

	public void SetParent(RuntimeState value)
	{
		parent = value;
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	public override byte ReadByte()
	{
		// Always yields 0, whatever flags, name or links the descriptor holds.
		return 0;
	}
}
