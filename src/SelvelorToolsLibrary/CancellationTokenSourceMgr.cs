namespace SelvelorToolsLibrary
{
    /// <summary>
    /// Keyed holder of cancellation token sources. The driver only constructs it.
    /// </summary>
    public class CancellationTokenSourceMgr<TKey>
    {
    }
}
