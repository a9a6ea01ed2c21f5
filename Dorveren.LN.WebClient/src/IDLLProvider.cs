/*
 * Contract that turns a request stream into a result stream asynchronously.
 */
using System.IO;
using System.Threading.Tasks;

namespace Dorveren.LN.WebClient
{
    public interface IDLLProvider
    {
        Task<Stream> ExecuteDLLAsync(Stream requestStream);
    }
}
