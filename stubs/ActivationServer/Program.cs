/*
 * Stand-in for the online activation server, for runs and tests on this machine. It listens on
 * 127.0.0.1 at the port given as its one argument and answers the four calls ActivationClient
 * makes, always refusing: it grants no activation and confirms no license, whatever it is sent.
 * A body that is not JSON gets 400 and any other path 404.
 */
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: ActivationServer PORT");
    return 2;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Activation server stand-in on http://127.0.0.1:{port}, refusing every request.");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, reply) = Answer(context.Request);
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {status} {reply}");
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
    context.Response.Close();
}

static (int Status, string Reply) Answer(HttpListenerRequest request)
{
    string key;
    try
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        using var body = JsonDocument.Parse(reader.ReadToEnd());
        key = body.RootElement.ValueKind == JsonValueKind.Object
            && body.RootElement.TryGetProperty("licenseKey", out var k) ? k.ToString() : "";
    }
    catch (JsonException)
    {
        return (400, """{"error":"The request body is not JSON."}""");
    }

    return request.Url?.AbsolutePath switch
    {
        "/activate" => (200, JsonSerializer.Serialize(new { success = false, error = $"License key '{key}' was refused by the activation server." })),
        "/check" => (200, """{"valid":false}"""),
        "/deactivate" => (200, """{"success":false}"""),
        "/licenses" => (200, """{"licenses":[]}"""),
        _ => (404, """{"error":"Not found."}""")
    };
}
