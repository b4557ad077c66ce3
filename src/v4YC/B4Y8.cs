namespace v4YC
{
    /// <summary>
    /// One candidate move. Only the target coordinate for its axis is set, and the other stays null
    /// so the caller leaves it unchanged.
    /// </summary>
    public class B4Y8
    {
        private J4Oa.l4OW _direction;
        private int? _targetX;
        private int? _targetY;

        public J4Oa.l4OW D4Yv()
        {
            return _direction;
        }

        public void M4YB(J4Oa.l4OW direction)
        {
            _direction = direction;
        }

        public int Offset { get; set; }

        public int? L4YV()
        {
            return _targetX;
        }

        public void I4Yw(int? targetX)
        {
            _targetX = targetX;
        }

        public int? t4Yj()
        {
            return _targetY;
        }

        public void I4Yk(int? targetY)
        {
            _targetY = targetY;
        }
    }
}
