/*
 * Checks case-insensitively whether a SqlDataReader's current result set has a column with the
 * given name.
 */
using Microsoft.Data.SqlClient;

namespace alvatix;

public static class SqlDataReaderExtensions
{
    public static bool HasColumn(this SqlDataReader reader, string columnName)
    {
        for (int i = 0; i < reader.FieldCount; i++)
            if (reader.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
