// Stand-in for the Talrotro Terminal Connect API, which this machine lacks: the Terminal's local service and the
// remote service, as two small GraphQL.NET servers on 127.0.0.1 sharing one tiny schema.
// Usage: Talrotro.Terminal <apiKey> [remotePort] [localPort]
//   local:  http://127.0.0.1:<localPort, 39393>/terminal_connect/v3 - HTTP and the "graphql-ws" WebSocket protocol
//   remote: http://127.0.0.1:<remotePort, any free>/tconnect/user   - HTTP; only the newest BSSO token passes, else 401
// Schema:
//   bssoToken: BssoToken | Error      a new BSSO token for a bearer that is the API key; an AUTHORIZATION Error else
//   greeting(name: String!): String!  "Hello, <name>!"
//   subscription counter(start: Int!, step: Int!): Int!   start, start+step, ... every 200 ms until stopped
using System.Reactive.Linq;
using GraphQL;
using GraphQL.Types;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Talrotro.Terminal;

if (args.Length is < 1 or > 3)
{
    Console.Error.WriteLine("Usage: Talrotro.Terminal <apiKey> [remotePort] [localPort]");
    return 1;
}
var tokens = new BssoTokens(args[0]);
var local = Build(args.Length > 2 ? int.Parse(args[2]) : 39393, "/terminal_connect/v3", remote: false);
var remote = Build(args.Length > 1 ? int.Parse(args[1]) : 0, "/tconnect/user", remote: true);
await local.StartAsync();
await remote.StartAsync();
Console.WriteLine($"Talrotro Terminal stand-in: local {Address(local)}/terminal_connect/v3 remote {Address(remote)}/tconnect/user");
await Task.WhenAny(local.WaitForShutdownAsync(), remote.WaitForShutdownAsync());
return 0;

WebApplication Build(int port, string path, bool remote)
{
    var builder = WebApplication.CreateSlimBuilder();
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
    builder.Services.AddSingleton(tokens).AddHttpContextAccessor();
    builder.Services.AddGraphQL(graphQL => graphQL.AddSchema<TerminalSchema>().AddGraphTypes(typeof(TerminalSchema).Assembly).AddSystemTextJson());
    var app = builder.Build();
    if (remote)
    {
        app.Use(async (context, next) =>
        {
            if (!tokens.IsNewest(BssoTokens.Bearer(context)))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
    }
    app.UseWebSockets();
    app.UseGraphQL(path);
    return app;
}

static string Address(WebApplication app) => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

namespace Talrotro.Terminal
{
    record BssoToken(string AccessToken);

    record TerminalError(string ErrorCategory, string ErrorMessage);

    /// <summary>Issues BSSO tokens to the API key's bearer; the newest one is the only one the remote accepts.</summary>
    class BssoTokens(string apiKey)
    {
        private string? newest;

        public static string? Bearer(HttpContext? context) =>
            context?.Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;

        public object Issue(string? bearer)
        {
            if (bearer != apiKey)
            {
                return new TerminalError("AUTHORIZATION", "The bearer is not a valid API key");
            }
            var token = new BssoToken(Guid.NewGuid().ToString("N"));
            newest = token.AccessToken;
            return token;
        }

        public bool IsNewest(string? token) => token != null && token == newest;
    }

    class TerminalSchema : Schema
    {
        public TerminalSchema(IServiceProvider services, TerminalQuery query, TerminalSubscription subscription) : base(services)
        {
            Query = query;
            Subscription = subscription;
        }
    }

    class BssoTokenType : ObjectGraphType<BssoToken>
    {
        public BssoTokenType()
        {
            Name = "BssoToken";
            IsTypeOf = value => value is BssoToken;
            Field(x => x.AccessToken);
        }
    }

    class ErrorType : ObjectGraphType<TerminalError>
    {
        public ErrorType()
        {
            Name = "Error";
            IsTypeOf = value => value is TerminalError;
            Field(x => x.ErrorCategory);
            Field(x => x.ErrorMessage);
        }
    }

    class BssoTokenResultType : UnionGraphType
    {
        public BssoTokenResultType()
        {
            Name = "BssoTokenResult";
            Type<BssoTokenType>();
            Type<ErrorType>();
        }
    }

    class TerminalQuery : ObjectGraphType
    {
        public TerminalQuery(BssoTokens tokens, IHttpContextAccessor http)
        {
            Name = "Query";
            Field<NonNullGraphType<BssoTokenResultType>>("bssoToken").Resolve(_ => tokens.Issue(BssoTokens.Bearer(http.HttpContext)));
            Field<NonNullGraphType<StringGraphType>>("greeting")
                .Argument<NonNullGraphType<StringGraphType>>("name")
                .Resolve(context => $"Hello, {context.GetArgument<string>("name")}!");
        }
    }

    class TerminalSubscription : ObjectGraphType
    {
        public TerminalSubscription()
        {
            Name = "Subscription";
            Field<NonNullGraphType<IntGraphType>>("counter")
                .Argument<NonNullGraphType<IntGraphType>>("start")
                .Argument<NonNullGraphType<IntGraphType>>("step")
                .ResolveStream(context =>
                {
                    var start = context.GetArgument<int>("start");
                    var step = context.GetArgument<int>("step");
                    return Observable.Interval(TimeSpan.FromMilliseconds(200)).Select(i => (object?)(start + step * (int)i));
                });
        }
    }
}
