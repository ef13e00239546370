// Stand-in for the coin API that APIClient reads: GET /api/coins/{id} answers the coin of that id from
// coins.json in this folder, read at each request, as a JSON:API document; an unknown id answers 404.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;

var app = WebApplication.Create(args);
string coinsFile = Path.Combine(app.Environment.ContentRootPath, "coins.json");

app.MapGet("/api/coins/{id}", (string id) =>
{
    JToken coin = JArray.Parse(File.ReadAllText(coinsFile)).FirstOrDefault(c => (string)c["id"] == id);
    if (coin == null)
        return Results.NotFound();
    var document = new JObject { ["data"] = new JObject { ["type"] = "coins", ["id"] = id, ["attributes"] = coin } };
    return Results.Content(document.ToString(), "application/json");
});

app.Run("http://127.0.0.1:3909");
