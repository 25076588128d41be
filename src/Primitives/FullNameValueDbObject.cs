namespace Melnolio.Common.Infrastructure.DataBase.Primitives;

/// <summary>
/// A person's name stored as owned columns; BaseDbContext adds a full-text vector over them.
/// </summary>
public class FullNameValueDbObject
{
    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public string? MiddleName { get; set; }
}
