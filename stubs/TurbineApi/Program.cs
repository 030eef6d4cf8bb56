// Stand-in for the Turbine API, a server that isn't here. It serves the calls that TurbineLabeler
// makes, with the routes that src/App.config gives, from data.json beside it; state changes (who
// is logged in, which job labels are labeled) are kept in memory.
// Start: dotnet run --project stubs/TurbineApi -- --urls http://127.0.0.1:5080
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var machine = data["machine"]!;
var employees = data["employees"]!.AsArray();
var labels = data["labels"]!.AsArray();
var loggedIn = new HashSet<int>();
var labeled = new HashSet<string>();
var gate = new object();

JsonNode? FindLabel(string type, string id) =>
    labels.FirstOrDefault(l => (string?)l!["label_type"] == type && (string?)l["id"] == id);

var app = WebApplication.CreateBuilder(args).Build();

// Every call carries "Authorization: Token token=<machine_token>"; any other gets 401.
app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Token token=" + (string?)machine["token"])
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

var api = app.MapGroup("/api");

api.MapGet("/auth/status/machine", () =>
    Results.Json(new { id = (int)machine["id"]!, name = (string?)machine["name"], status = (string?)machine["status"] }));

api.MapPost("/auth/employees/login", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var employee = employees.FirstOrDefault(e => (string?)e!["pin"] == form["access_pin"].ToString());
    if (employee == null)
    {
        return Results.Json(new { message = "No employee has that PIN.", employee_id = 0, employee_name = "" });
    }
    int id = (int)employee["id"]!;
    lock (gate) loggedIn.Add(id);
    return Results.Json(new { message = "Logged in.", employee_id = id, employee_name = (string?)employee["name"] });
});

api.MapPost("/auth/employees/{id:int}/logout", (int id) =>
{
    lock (gate)
    {
        return loggedIn.Remove(id) ? Results.Json(new { message = "Logged out." }) : Results.NotFound(new { message = "That employee is not logged in." });
    }
});

// Open labels of one type: all labels of that type but the job labels already labeled.
api.MapGet("/labels/{type}", (string type) =>
{
    lock (gate)
    {
        return Results.Json(labels.Where(l => (string?)l!["label_type"] == type && !labeled.Contains((string)l["id"]!)).ToArray());
    }
});

api.MapGet("/labels/{type}/{id}", (string type, string id) =>
    FindLabel(type, id) is JsonNode label ? Results.Json(label) : Results.NotFound());

api.MapPut("/labels/jobs/{id}", (string id) =>
{
    if (FindLabel("jobs", id) == null)
    {
        return Results.NotFound();
    }
    lock (gate) labeled.Add(id);
    return Results.Json(new { message = "Job " + id + " labeled." });
});

// A press scan is accepted when job_barcode names an open job label, which is returned to print.
api.MapPost("/press_scans", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string job = form["job_barcode"].ToString();
    var label = FindLabel("jobs", job);
    lock (gate)
    {
        if (label == null || labeled.Contains(job))
        {
            return Results.Json(new { status = "rejected", message = "Job " + job + " is not an open job.", label = (JsonNode?)null });
        }
    }
    return Results.Json(new { status = "ok", message = "Job " + job + " accepted.", label });
});

app.Run();
