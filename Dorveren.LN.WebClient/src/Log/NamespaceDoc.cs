namespace Dorveren.LN.WebClient.Log
{
    ///<summary>
    /// Contains classes for interfacing, obtaining and implementing a logger
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
