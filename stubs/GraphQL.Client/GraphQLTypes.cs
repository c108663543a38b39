// Replacement for GraphQL.Client, which no registry here serves: the request, response and serializer types
// that GalnoDex.Talrotro calls, with those members only.
using System.Text.Json;

namespace GraphQL
{
    public class GraphQLRequest
    {
        public string Query { get; set; } = "";
    }

    public class GraphQLResponse<T>
    {
        public T? Data { get; set; }

        public GraphQLError[]? Errors { get; set; }
    }

    public class GraphQLError
    {
        public string Message { get; set; } = "";
    }
}

namespace GraphQL.Client.Abstractions.Websocket
{
    public enum GraphQLWebsocketConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}

namespace GraphQL.Client.Serializer.SystemTextJson
{
    /// <summary>Reads GraphQL responses with the options given; Data is read as the caller's type.</summary>
    public class SystemTextJsonSerializer
    {
        private readonly JsonSerializerOptions options;

        public SystemTextJsonSerializer(JsonSerializerOptions options)
        {
            this.options = options;
        }

        // A response is {data, errors}; an "error" message of graphql-ws carries the errors alone, as an array or an object.
        internal GraphQLResponse<T> ReadResponse<T>(JsonElement response)
        {
            var result = new GraphQLResponse<T>();
            JsonElement errors = default;
            if (response.ValueKind == JsonValueKind.Array)
            {
                errors = response;
            }
            else if (response.ValueKind == JsonValueKind.Object)
            {
                if (response.TryGetProperty("data", out var data) && data.ValueKind != JsonValueKind.Null)
                {
                    result.Data = data.Deserialize<T>(options);
                }
                if (!response.TryGetProperty("errors", out errors) && response.TryGetProperty("message", out _))
                {
                    errors = response;
                }
            }
            if (errors.ValueKind == JsonValueKind.Array)
            {
                result.Errors = errors.EnumerateArray().Select(ReadError).ToArray();
            }
            else if (errors.ValueKind == JsonValueKind.Object)
            {
                result.Errors = new[] { ReadError(errors) };
            }
            return result;
        }

        private static GraphQLError ReadError(JsonElement error) => new()
        {
            Message = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message) ? message.GetString() ?? "" : error.ToString()
        };
    }
}
