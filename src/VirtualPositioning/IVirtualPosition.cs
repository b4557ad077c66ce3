namespace VirtualPositioning
{
    /// <summary>
    /// Position and size have no setters here; changes go only through the two ThreadSafe methods,
    /// which take or resolve the virtual position.
    /// </summary>
    public interface IVirtualPosition
    {
        /// <summary>
        /// Returns the virtual x position.
        /// </summary>
        int VirtualX { get; }

        /// <summary>
        /// Returns the virtual y position.
        /// </summary>
        int VirtualY { get; }

        /// <summary>
        /// Returns the virtual x size.
        /// </summary>
        int VirtualXSize { get; }
        
        /// <summary>
        /// Returns the virtual y size.
        /// </summary>
        int VirtualYSize { get; }

        /// <summary>
        /// Ensures the given virtual position in a thread-safe way.
        /// </summary>
        /// <param name="virtualX">The virtual x position to apply.</param>
        /// <param name="virtualY">The virtual y position to apply.</param>
        void VirtualEnsurePositionThreadSafe(int virtualX, int virtualY);

        /// <summary>
        /// Resolves the virtual position in a thread-safe way.
        /// </summary>
        void ResolveVirtualPositionThreadSafe();
    }
}
