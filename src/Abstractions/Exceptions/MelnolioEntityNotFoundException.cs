namespace Melnolio.Common.Infrastructure.DataBase.Abstractions.Exceptions;

/// <summary>
/// No row of the entity has the key.
/// </summary>
public class MelnolioEntityNotFoundException(string entityName, string? key)
    : Exception($"{entityName} with key '{key}' was not found");
