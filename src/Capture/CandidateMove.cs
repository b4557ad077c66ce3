namespace Capture
{
    /// <summary>
    /// One candidate move. Only the target coordinate for its axis is set, and the other stays null
    /// so the caller leaves it unchanged.
    /// </summary>
    public class CandidateMove
    {
        private Directions.Direction _direction;
        private int? _targetX;
        private int? _targetY;

        public Directions.Direction GetDirection()
        {
            return _direction;
        }

        public void SetDirection(Directions.Direction direction)
        {
            _direction = direction;
        }

        public int Offset { get; set; }

        public int? GetTargetX()
        {
            return _targetX;
        }

        public void SetTargetX(int? targetX)
        {
            _targetX = targetX;
        }

        public int? GetTargetY()
        {
            return _targetY;
        }

        public void SetTargetY(int? targetY)
        {
            _targetY = targetY;
        }
    }
}
