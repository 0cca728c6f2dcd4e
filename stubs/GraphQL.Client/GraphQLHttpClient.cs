// Replacement for GraphQL.Client: posts a query as JSON to an HTTP endpoint and reads the
// GraphQL response (data and errors) with the serializer it is given.
using System.Net.Http.Headers;
using System.Text;
using GraphQL.Client.Serializer.SystemTextJson;

namespace GraphQL
{
    /// <summary>
    /// Carries only the query text. GraphQL.Client's GraphQLRequest also carries variables and an
    /// operation name, so neither can be sent through this stub.
    /// </summary>
    public sealed class GraphQLRequest
    {
        public string Query { get; set; } = string.Empty;
    }

    public sealed class GraphQLError
    {
        public string Message { get; set; } = string.Empty;
    }

    public sealed class GraphQLResponse<T>
    {
        public T? Data { get; set; }
        public GraphQLError[]? Errors { get; set; }
    }
}

namespace GraphQL.Client.Http
{
    public sealed class GraphQLHttpClientOptions
    {
        public Uri? EndPoint { get; set; }
    }

    public sealed class GraphQLHttpClient : IDisposable
    {
        private readonly GraphQLHttpClientOptions _options;
        private readonly SystemTextJsonSerializer _serializer;
        private readonly HttpClient _http;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, SystemTextJsonSerializer serializer, HttpClient httpClient)
        {
            _options = options;
            _serializer = serializer;
            _http = httpClient;
        }

        /// <summary>Throws HttpRequestException when the server answers with an HTTP error status.</summary>
        public async Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            var endPoint = _options.EndPoint ?? throw new InvalidOperationException("No GraphQL endpoint is set.");
            using var content = new StringContent(_serializer.SerializeRequest(request), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await _http.PostAsync(endPoint, content, cancellationToken);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await _serializer.DeserializeResponseAsync<TResponse>(body, cancellationToken);
        }

        public void Dispose() => _http.Dispose();
    }
}
