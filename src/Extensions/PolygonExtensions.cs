/*
 * Converts points and polygons both ways between Npgsql's types and the domain Point and Polygon,
 * copying X and Y per vertex and keeping vertex order.
 */
using Melnolio.Common.Primitives.Entity;

namespace Melnolio.Common.Infrastructure.DataBase.Extensions;

public static class PolygonExtensions
{
	public static Point ToPoint(this NpgsqlTypes.NpgsqlPoint point)
		=> new Point(point.X, point.Y);

	public static Polygon ToPolygon(this NpgsqlTypes.NpgsqlPolygon polygon)
	{
		// An empty polygon yields a domain Polygon with an empty points array.
		var points = polygon.Select(point => point.ToPoint()).ToArray();
		return new Polygon(points);
	}

	public static NpgsqlTypes.NpgsqlPoint ToPoint(this Point point)
		=> new NpgsqlTypes.NpgsqlPoint(point.X, point.Y);

	public static NpgsqlTypes.NpgsqlPolygon ToPolygon(this Polygon polygon)
	{
		var points = polygon.Points.Select(point => point.ToPoint()).ToArray();
		return new NpgsqlTypes.NpgsqlPolygon(points);
	}
}
