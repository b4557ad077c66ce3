namespace v4YC
{
    /// <summary>
    /// One candidate move. Only the target coordinate for its axis is set, and the other stays null
    /// so the caller leaves it unchanged.
    /// </summary>
    public class B4Y8
    {
        private Directions.Direction _direction;
        private int? _targetX;
        private int? _targetY;

        public Directions.Direction D4Yv()
        {
            return _direction;
        }

        public void M4YB(Directions.Direction direction)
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
