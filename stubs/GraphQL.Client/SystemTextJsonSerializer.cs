// Replacement for GraphQL.Client.Serializer.SystemTextJson: the request and response JSON,
// written and read with the caller's System.Text.Json options.
using System.Text.Json;

namespace GraphQL.Client.Serializer.SystemTextJson;

public sealed class SystemTextJsonSerializer
{
    private readonly JsonSerializerOptions _options;

    public SystemTextJsonSerializer(JsonSerializerOptions options) => _options = options;

    /// <summary>
    /// Writes only the query, unlike GraphQL.Client, which also sends variables and the operation
    /// name.
    /// </summary>
    internal string SerializeRequest(GraphQLRequest request) =>
        JsonSerializer.Serialize(new Dictionary<string, string> { ["query"] = request.Query });

    internal async Task<GraphQLResponse<T>> DeserializeResponseAsync<T>(Stream body, CancellationToken cancellationToken) =>
        await JsonSerializer.DeserializeAsync<GraphQLResponse<T>>(body, _options, cancellationToken)
            ?? throw new JsonException("The GraphQL response is empty.");
}
