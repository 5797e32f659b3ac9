namespace quarerix
{
    internal sealed class RuntimeState
    {
        private byte mode;
        private int count;
        private ByteSource target;

        public RuntimeState() { }

        public byte Mode()
        {
            return mode;
        }

        public void SetMode(byte value)
        {
            mode = value;
        }

        public int Count()
        {
            return count;
        }

        public void SetCount(int value)
        {
            count = value;
        }

        public ByteSource Target()
        {
            return target;
        }

        public void SetTarget(ByteSource value)
        {
            target = value;
        }
    }
}
