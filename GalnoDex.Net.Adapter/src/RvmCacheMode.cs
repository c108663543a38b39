namespace GalnoDex.Net.Adapter
{
    /// <summary>
    /// The folder of the RVM cache to use.
    /// </summary>
    public enum RvmCacheMode
    {
        /// <summary>
        /// The only value, so every setting of this enum means the default folder.
        /// </summary>
        Default
    }
}
