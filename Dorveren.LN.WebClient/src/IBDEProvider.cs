/*
 * Contract for running a named BDE method against a request stream asynchronously.
 */
using System.IO;
using System.Threading.Tasks;

namespace Dorveren.LN.WebClient
{
    public interface IBDEProvider
    {
        Task<LN.WebClient.Bde.BDEResponse> ExecuteBDEAsync(string bdeName, string bdeMethod, Stream requestStream);
    }
}
