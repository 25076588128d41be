/*
 * Outcome of an upsert; Unchanged is another name for Skipped.
 */
namespace Melnolio.Common.Domain.DataBase.Repositories;

public enum UpsertStatus
{
    Created,
    Updated,
    Skipped,
    Unchanged = Skipped,
}
