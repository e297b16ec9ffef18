/*
 * Selects the kind of work a command performs, from opening a connection to the several reader
 * variants.
 */
namespace ObnoLia
{
    public enum DbOperation
    {
        Open                    = 0,
        ExecuteScalar           = 1,
        ExecuteNonQuery         = 2,
        ExecuteQuery            = 3,
        ExecuteReader           = 4,
        ExecuteReaderWithFillSchema = 5,
        ExecuteXmlReader        = 6
    }
}
