namespace NodeTagFrameworkLibrary
{
    /// <summary>
    /// A node tag's UID and DAT bytes as hex text.
    /// </summary>
    public class NodeTagDataOutput
    {
        public NodeTagDataOutput(string uidData, string datData)
        {
            UIDData = uidData;
            DATData = datData;
        }

        public string UIDData { get; private set; }
        public string DATData { get; private set; }
    }
}
