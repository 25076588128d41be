namespace Melnolio.Common.Primitives.Entity;

// Value objects that BaseDbContext registers as owned types.

public class SyncProperty<T>;

public class FullName;

public class EncryptedFullName;

public class ObjectLocation;

public class YearQuarter;

public class UserInformation;

public class NullableUserInformation;

public class EncryptedHashedValue;

public class SnapshotSource;
