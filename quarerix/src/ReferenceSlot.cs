/*
 * Holds one TypedValue reference under kind 2. Clone and assignment from another kind-2 slot share
 * the referenced node rather than copying it, and any other kind throws.
 */
using System;

internal sealed class ReferenceSlot : SentinelBase
{
	private TypedValue node;

	public ReferenceSlot()
		: base(2)
	{
	}

	public TypedValue GetNode()
	{
		return node;
	}

	public void SetNode(TypedValue value)
	{
		node = value;
	}

	public override TypedValue __ncad7a5f116ca4fcacc4df980(TypedValue value)
	{
		SetTag(value.GetTag());
		if (value.GetKind() == 2)
		{
			SetNode(((ReferenceSlot)value).GetNode());
			return this;
		}
		throw new ArgumentOutOfRangeException();
	}

	public override TypedValue Clone()
	{
		ReferenceSlot copy = new ReferenceSlot();
		copy.SetNode(GetNode());
		copy.SetTag(GetTag());
		return copy;
	}
}
