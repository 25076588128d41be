namespace Melnolio.Common.Domain.DataBase.Enums;

/// <summary>
/// Row lock taken by a read.
/// </summary>
public enum SelectLockMode
{
    None,
    Update,
    Default = None,
}
