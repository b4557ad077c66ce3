namespace BriroTix
{
    /// <summary>
    /// Setters store values as given, with no validation or locking.
    /// </summary>
    public class WindowGridState
    {
        /// <summary>
        /// Until assigned, this holds DateTime.MinValue and flag holds false.
        /// </summary>
        private System.DateTime timestamp;
        private bool flag;

        public System.DateTime Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                timestamp = value;
            }
        }

        public bool Flag
        {
            get
            {
                return flag;
            }
            set
            {
                flag = value;
            }
        }
    }
}
