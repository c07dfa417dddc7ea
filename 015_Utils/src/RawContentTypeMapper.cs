/*
 * Makes WCF hand request bodies whose content type contains text/xml or application/json,
 * including ones with a charset suffix, to operations as raw streams; other types keep default
 * handling.
 */
using System.ServiceModel.Channels;

namespace Utils
{
    public class RawContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            if (contentType.Contains("text/xml") || contentType.Contains("application/json"))
                return WebContentFormat.Raw;
            else
                return WebContentFormat.Default;
        }
    }
}
