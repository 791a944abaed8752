// Stand-in for the Connect server's public operation interface, for runs and tests on this machine.
// Usage: ConnectStub <ConnectApiKey> [Port, default 5080]. Listens on 127.0.0.1, takes
// POST /interfaces/public/operation?UpdateStrategy=... with a JSON operation and the API key as bearer token,
// keeps the operations (ByNumber updates the one with the same Number) and prints each one it took as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 1)
{
    Console.Error.WriteLine("Parameter: ConnectApiKey [Port]");
    return 1;
}
var apiKey = args[0];
var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
var operations = new List<JsonObject>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Connect Stand-in auf http://127.0.0.1:{port}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    string answer;
    if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/interfaces/public/operation")
    {
        response.StatusCode = 404;
        answer = "{\"Message\":\"Nicht gefunden\"}";
    }
    else if (!(request.Headers["Authorization"] ?? "").StartsWith("bearer ", StringComparison.OrdinalIgnoreCase)
        || request.Headers["Authorization"].Substring(7) != apiKey)
    {
        response.StatusCode = 401;
        answer = "{\"Message\":\"Nicht autorisiert\"}";
    }
    else
    {
        var operation = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()).AsObject();
        var existing = request.QueryString["UpdateStrategy"] == "ByNumber"
            ? operations.FindIndex(o => (int?)o["Number"] == (int?)operation["Number"])
            : -1;
        if (existing >= 0)
            operations[existing] = operation;
        else
            operations.Add(operation);
        answer = operation.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        Console.WriteLine((existing >= 0 ? "Einsatz aktualisiert: " : "Einsatz angelegt: ") + answer);
    }
    var body = Encoding.UTF8.GetBytes(answer);
    response.ContentType = "application/json";
    response.OutputStream.Write(body);
    response.Close();
}
