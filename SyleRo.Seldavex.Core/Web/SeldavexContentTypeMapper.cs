/*
 * Tells the WCF web stack to treat every incoming content type as raw, so operations receive the
 * body as an unparsed stream.
 */
using System.ServiceModel.Channels;

namespace SyleRo.Seldavex.Core.Web
{
    public class SeldavexContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            return WebContentFormat.Raw;
        }
    }
}
