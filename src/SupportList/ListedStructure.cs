namespace Gendarme.Flash.Framework.SupportList
{
    /// <summary>
    /// A structure whose names are all supported (a whitelist) or all unsupported (a blacklist).
    /// </summary>
    public class ListedStructure
    {
        private readonly Structure _structure;
        private readonly bool _supported;

        public ListedStructure(Structure structure, bool supported)
        {
            _structure = structure;
            _supported = supported;
        }

        public Structure Structure { get { return _structure; } }
        public bool Supported { get { return _supported; } }
    }
}
