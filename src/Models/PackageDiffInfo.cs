/*
 * Holds the URL and MD5 of one diff download.
 */
namespace Ixnevia.ExtensionsUpdate.Models
{
    public class PackageDiffInfo
    {
        public string Md5 { get; set; }
        public string Url { get; set; }
    }
}
