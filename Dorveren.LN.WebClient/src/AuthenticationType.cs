/*
 * Lists the two authentication schemes as values: basic and OAuth 2.
 */
using System.Net.Http;

namespace Dorveren.LN.WebClient
{
    public enum AuthenticationType
    {
        BASIC,
        OAUTH2
    }
}
