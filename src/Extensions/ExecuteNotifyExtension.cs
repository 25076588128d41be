/*
 * Sends a PostgreSQL NOTIFY through the context's database connection. The channel is quoted as an
 * identifier and the payload as a string literal. Whitespace-only or null channels are rejected
 * before any SQL is built.
 */
using Microsoft.EntityFrameworkCore;

namespace Melnolio.Common.Infrastructure.DataBase.Extensions;

public static class ExecuteNotifyExtension
{
	public static async Task ExecuteNotify(
		this DbContext dbContext,
		string channel,
		string payload,
		CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(channel))
			throw new ArgumentException("Channel cannot be null or empty", nameof(channel));

		// Inner quotes are doubled. The channel my"chan becomes "my""chan", and the payload it's
		// becomes 'it''s'.
		var escapedChannel = EscapeIdentifier(channel);
		// A null or empty payload sends a bare NOTIFY. A whitespace-only payload is still sent as
		// a literal.
		var sql = string.IsNullOrEmpty(payload)
			? $"NOTIFY {escapedChannel}"
			: $"NOTIFY {escapedChannel}, {EscapeLiteral(payload)}";

		// ExecuteSqlRawAsync reads the text as a format string, so braces are doubled.
		await dbContext.Database.ExecuteSqlRawAsync(sql.Replace("{", "{{").Replace("}", "}}"), cancellationToken);
	}

	private static string EscapeIdentifier(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
	private static string EscapeLiteral(string value) => "'" + value.Replace("'", "''") + "'";
}
