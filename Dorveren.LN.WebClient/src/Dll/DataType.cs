/*
 * Data types: VOID for no value, then INT through STRING.
 */
namespace Dorveren.LN.WebClient.Dll
{
    public enum DataType
    {
        VOID,
        INT,
        BOOLEAN,
        DOUBLE,
        STRING
    }
}
