using System.Collections.Generic;

namespace UnifiedTools_CS
{
    /// <summary>
    /// Contains list of downloaded patches.
    /// </summary>
    public class PatchProductContainer
    {
        /// <summary>
        /// Starts as an empty list, so a new container reads as having no patches.
        /// </summary>
        public List<PatchProductInfo> Patches = new List<PatchProductInfo>();
    }
}
