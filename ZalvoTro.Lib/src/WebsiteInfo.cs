/*
 * Immutable pair of a website's numeric id and name, set once through the constructor.
 */
namespace ZalvoTro.Lib
{
    public struct WebsiteInfo
    {
        public readonly long Id;
        public readonly string Name;

        public WebsiteInfo(long id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
