using NodeTagFrameworkLibrary;
using SelvelorToolsLibrary;

namespace SelvelorDevicesLibrary
{
    /// <summary>
    /// Builds the text output of router table entries.
    /// </summary>
    public class RouterDataEntryFactory
    {
        /// <summary>
        /// Gives the tag's UID and DAT bytes as hex. Returns false, with a null output, for a tag
        /// with no UID bytes.
        /// </summary>
        public bool BuildNodeTagDataOutput(NodeTagFramework.NodeTag nodeTag, out NodeTagDataOutput nodeTagDataOutput)
        {
            nodeTagDataOutput = null;
            if (nodeTag.UID.Length == 0)
                return false;

            nodeTagDataOutput = new NodeTagDataOutput(nodeTag.UID.ToHexString(), nodeTag.DAT.ToHexString());
            return true;
        }
    }
}
