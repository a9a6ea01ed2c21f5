namespace Dorveren.LN.WebClient
{
    ///<summary>
    ///    The Dorveren.LN.WebClient namespace contains a client library to connect to
    ///    the Ln WebServices API.
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
