/*
 * Parameter directions OUT, IN and INOUT, plus an EMPTY value.
 */
namespace Dorveren.LN.WebClient.Dll
{
    public enum ParameterScope
    {
        EMPTY,
        OUT,
        IN,
        INOUT
    }
}
