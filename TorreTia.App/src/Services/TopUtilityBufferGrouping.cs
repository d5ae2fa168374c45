namespace TorreTia.App.Services
{
    /// <summary>
    /// Flat is 0 and the default; Server is 2.
    /// </summary>
    public enum TopUtilityBufferGrouping
    {
        Flat,
        Network,
        Server,
        /// <summary>No grouping: the same as Flat.</summary>
        None = Flat
    }
}
