namespace SelvelorToolsLibrary
{
    /// <summary>
    /// An object that can build a copy of itself.
    /// </summary>
    public interface IDeepCopy<T>
    {
        T DeepCopy();
    }
}
