/*
 * OpenConnection returns a SqliteConnection for callers to use.
 */
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Storage;

public interface ISqliteConnectionFactory
{
    SqliteConnection OpenConnection();
}
