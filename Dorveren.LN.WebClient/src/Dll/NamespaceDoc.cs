/*
 * An empty internal class in this namespace, holding no members.
 */
namespace Dorveren.LN.WebClient.Dll {
    using System.Runtime.CompilerServices;

    internal class NamespaceDoc {
    }
}
