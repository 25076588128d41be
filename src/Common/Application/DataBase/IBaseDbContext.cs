namespace Melnolio.Common.Application.DataBase;

/// <summary>
/// Unit of work over a context: saves its tracked changes.
/// </summary>
public interface IBaseDbContext
{
    Task<int> SaveChanges(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves, then empties the change tracker.
    /// </summary>
    Task<int> SaveChangesWithResetChangeTracker(CancellationToken cancellationToken = default);
}
