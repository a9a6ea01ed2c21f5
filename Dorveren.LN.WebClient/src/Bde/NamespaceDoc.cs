/*
 * Empty internal class in the Bde namespace, with compiler warning 1591 turned off around it.
 */
#pragma warning disable 1591 // disable compiler warning for annotating every type w/ xml comments

namespace Dorveren.LN.WebClient.Bde
{
    internal class NamespaceDoc
    {
    }
}

#pragma warning restore 1591
