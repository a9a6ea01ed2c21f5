/*
 * Container kinds, EMPTY or ELEMENTS, with no XML name mapping attached.
 */
namespace Dorveren.LN.WebClient.Dll
{
    public enum ContainerType
    {
        EMPTY,
        ELEMENTS
    }
}
