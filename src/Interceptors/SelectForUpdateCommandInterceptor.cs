using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Melnolio.Common.Domain.DataBase.Enums;

namespace Melnolio.Common.Infrastructure.DataBase.Interceptors;

/// <summary>
/// Appends the row lock clause to queries tagged through DbSetExtensions.ForUpdate; other
/// commands pass untouched.
/// </summary>
public class SelectForUpdateCommandInterceptor : DbCommandInterceptor
{
	private const string TagPrefix = "SelectLockMode:";

	/// <summary>
	/// The query tag that asks for the mode's lock.
	/// </summary>
	public static string GetTag(SelectLockMode lockMode) => TagPrefix + lockMode;

	public override InterceptionResult<DbDataReader> ReaderExecuting(
		DbCommand command,
		CommandEventData eventData,
		InterceptionResult<DbDataReader> result)
	{
		AppendLockClause(command);
		return result;
	}

	public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
		DbCommand command,
		CommandEventData eventData,
		InterceptionResult<DbDataReader> result,
		CancellationToken cancellationToken = default)
	{
		AppendLockClause(command);
		return ValueTask.FromResult(result);
	}

	private static void AppendLockClause(DbCommand command)
	{
		// TagWith writes each tag as a "-- tag" comment line ahead of the query.
		if (command.CommandText.Contains("-- " + GetTag(SelectLockMode.Update), StringComparison.Ordinal))
			command.CommandText += Environment.NewLine + "FOR UPDATE";
	}
}
