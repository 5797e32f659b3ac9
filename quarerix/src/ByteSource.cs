namespace quarerix
{
    /// <summary>
    /// Base of the small descriptors (MessageHeader, ItemDescriptor) that RuntimeState points at;
    /// each answers ReadByte with its own constant.
    /// </summary>
    internal abstract class ByteSource
    {
        public abstract byte ReadByte();
    }
}
