/*
 * Stores DateTimeOffset values as UTC DateTime and reads them back as offset-zero values, so the
 * original offset is lost.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Melnolio.Common.Infrastructure.DataBase;

public sealed class DateTimeOffsetToDateTimeConverter : ValueConverter<DateTimeOffset, DateTime>
{
	public DateTimeOffsetToDateTimeConverter()
		: base(
			value => value.UtcDateTime,
			value => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)))
	{
	}
}
