namespace SelvelorMRAPLibrary
{
    /// <summary>
    /// Definitions of the router's tag protocol.
    /// </summary>
    public static class MRAP
    {
        /// <summary>
        /// The type byte that a node tag carries.
        /// </summary>
        public enum TagType : byte
        {
        }
    }
}
