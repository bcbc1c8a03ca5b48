/*
 * Shared serializer options for the account service, whose JSON uses snake_case names.
 */
using System.Text.Json;

namespace ConverterWin3.Services;

public static class JsonOptions
{
    public static readonly JsonSerializerOptions SnakeCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
}
