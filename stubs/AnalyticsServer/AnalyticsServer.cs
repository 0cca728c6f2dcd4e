// Stand-in for the analytics GraphQL server: answers the chairUsageByLegPositionAndChair query on
// 127.0.0.1 from the usage events it holds, one row per chair and leg-position pair with the
// count and the summed stateDuration of the events whose chair name matches the name(like:)
// pattern and whose time falls in [eventTimeFrom, eventTimeTo).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GraphQLParser;
using GraphQLParser.AST;

namespace PelteRel.AnalyticsServer;

public sealed record UsageEvent(string ChairName, string LeftLegPos, string RightLegPos, DateTime EventTime, double StateDuration);

public sealed class AnalyticsServer : IDisposable
{
    private const string UsageField = "chairUsageByLegPositionAndChair";

    private readonly List<UsageEvent> _events;
    private readonly HttpListener _listener = new();

    public AnalyticsServer(IEnumerable<UsageEvent> events, int port)
    {
        _events = events.ToList();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>While set, every query is answered with this error, as when the data store is down.</summary>
    public string? Outage { get; set; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }   // the listener was closed

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var answer = Answer(await reader.ReadToEndAsync());
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private JsonObject Answer(string body)
    {
        try
        {
            if (Outage is { } outage) throw new QueryException(outage);
            // Only the query string of the request body is read. Variables and operationName are
            // ignored, unlike a GraphQL server, which applies them.
            var query = JsonNode.Parse(body)?["query"]?.GetValue<string>()
                ?? throw new QueryException("The request has no query.");
            var document = Parser.Parse(query);
            // A document with several operations is refused here, while GraphQL would run the one
            // named by operationName.
            var operation = document.Definitions.OfType<GraphQLOperationDefinition>().SingleOrDefault()
                ?? throw new QueryException("The document must hold exactly one operation.");
            var data = new JsonObject();
            // Fragment spreads and inline fragments are skipped, since only plain fields are
            // taken; GraphQL would expand them into their fields.
            foreach (var field in operation.SelectionSet.Selections.OfType<GraphQLField>())
            {
                if (field.Name.StringValue != UsageField)
                    throw new QueryException($"Cannot query field \"{field.Name.StringValue}\" on type \"Query\".");
                data[(field.Alias?.Name ?? field.Name).StringValue] = Usage(field);
            }
            return new JsonObject { ["data"] = data };
        }
        catch (Exception ex) when (ex is QueryException or GraphQLParser.Exceptions.GraphQLSyntaxErrorException or JsonException)
        {
            return new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = ex.Message }) };
        }
    }

    private JsonArray Usage(GraphQLField field)
    {
        var selections = field.SelectionSet?.Selections.OfType<GraphQLField>().ToList()
            ?? throw new QueryException($"Field \"{UsageField}\" must have a selection of subfields.");
        var pattern = StringArgument(Nested(selections, "chair", "name"), "like") ?? "%";
        var fromText = StringArgument(selections.FirstOrDefault(f => f.Name == "eventTimeFrom"), "from");
        var toText = StringArgument(selections.FirstOrDefault(f => f.Name == "eventTimeTo"), "from");
        var from = fromText is null ? DateOnly.MinValue : Date(fromText);
        var to = toText is null ? DateOnly.MaxValue : Date(toText);
        var like = new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.Singleline);

        var rows = new JsonArray();
        var groups = _events
            .Where(e => like.IsMatch(e.ChairName))
            .Where(e => DateOnly.FromDateTime(e.EventTime) >= from && DateOnly.FromDateTime(e.EventTime) < to)
            .GroupBy(e => (e.ChairName, e.LeftLegPos, e.RightLegPos));
        foreach (var group in groups)
        {
            var row = new JsonObject();
            foreach (var selection in selections)
            {
                string name = selection.Name.StringValue;
                row[(selection.Alias?.Name ?? selection.Name).StringValue] = name switch
                {
                    "chair" => new JsonObject { ["name"] = group.Key.ChairName },
                    "leftLegPos" => new JsonObject { ["name"] = group.Key.LeftLegPos },
                    "rightLegPos" => new JsonObject { ["name"] = group.Key.RightLegPos },
                    "count" => group.Count(),
                    "stateDuration" => group.Sum(e => e.StateDuration),
                    "eventTimeFrom" => fromText,
                    "eventTimeTo" => toText,
                    _ => throw new QueryException($"Cannot query field \"{name}\" on type \"ChairUsage\"."),
                };
            }
            rows.Add(row);
        }
        return rows;
    }

    private static GraphQLField? Nested(List<GraphQLField> fields, string parent, string child) =>
        fields.FirstOrDefault(f => f.Name == parent)?.SelectionSet?.Selections.OfType<GraphQLField>()
            .FirstOrDefault(f => f.Name == child);

    private static string? StringArgument(GraphQLField? field, string argument) =>
        field?.Arguments?.FirstOrDefault(a => a.Name == argument)?.Value switch
        {
            null => null,
            GraphQLStringValue s => s.Value.ToString(),
            _ => throw new QueryException($"Argument \"{argument}\" of \"{field!.Name.StringValue}\" must be a string."),
        };

    private static DateOnly Date(string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", out var date)
            ? date
            : throw new QueryException($"\"{text}\" is not a date (yyyy-MM-dd).");

    public void Dispose() => _listener.Close();

    private sealed class QueryException(string message) : Exception(message);
}
