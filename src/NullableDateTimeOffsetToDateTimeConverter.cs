using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Melnolio.Common.Infrastructure.DataBase;

public sealed class NullableDateTimeOffsetToDateTimeConverter : ValueConverter<DateTimeOffset?, DateTime?>
{
	/// <summary>
	/// The nullable twin of DateTimeOffsetToDateTimeConverter: stores UTC, reads back offset zero.
	/// </summary>
	public NullableDateTimeOffsetToDateTimeConverter()
		: base(
			value => value.HasValue ? value.Value.UtcDateTime : null,
			value => value.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)) : null)
	{
	}
}
