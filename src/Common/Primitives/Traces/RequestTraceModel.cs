/*
 * Declares an empty trace model class with no members.
 */
namespace Melnolio.Common.Primitives.Traces;

public class RequestTraceModel;
