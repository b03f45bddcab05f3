/*
 * Exposes one set of names as either a whitelist or a blacklist.
 */
namespace Gendarme.Flash.Framework.SupportList
{
    public interface IStructure
    {
        ListedStructure WhiteList();
        ListedStructure BlackList();
    }
}
