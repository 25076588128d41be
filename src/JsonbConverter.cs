/*
 * Maps any reference-type model to a JSON string column and back with System.Text.Json web
 * defaults, so property names are camel-cased and matched case-insensitively.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Melnolio.Common.Infrastructure.DataBase;

public sealed class JsonbConverter<TModel>()
    : ValueConverter<TModel, string>(model => JsonSerializer.Serialize(model, Options),
        json => JsonSerializer.Deserialize<TModel>(json, Options))
    where TModel : class
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
