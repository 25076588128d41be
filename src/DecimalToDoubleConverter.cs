using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Melnolio.Common.Infrastructure.DataBase;

/// <summary>
/// Stores decimal as double, for providers without a native decimal type.
/// </summary>
public sealed class DecimalToDoubleConverter()
	: ValueConverter<decimal, double>(value => (double)value, value => (decimal)value);
