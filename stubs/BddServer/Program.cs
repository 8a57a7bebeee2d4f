/*
 * Serveur de remplacement (stand-in) de la base de dessins et du flux de mise à jour, pour les
 * essais sur cette machine : le vrai serveur n'est pas disponible ici.
 *   POST api_suggestions.php (api_key) → listes des valeurs distinctes des envois stockés ;
 *   POST api_upload.php (multipart, champs de BDDWindow + fichier fichier_upload) → stocke le
 *        fichier et un JSON de ses champs dans le dossier de données ;
 *   GET  /<chemin> → fichiers du dossier public (ex. MiniVectorDraw/MiniVectorDrawVersion.xml, le
 *        flux lu par le remplaçant d'AutoUpdater).
 * Réglages, en ligne de commande (--ApiKey=…) ou en variables d'environnement : ApiKey (par
 * défaut la clé du client, "YOUR_API_KEY"), DataFolder ("data") et PublicFolder ("public"),
 * relatifs au dossier du projet.
 * Lancement : dotnet run --project stubs/BddServer -- --urls http://127.0.0.1:5080
 */
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string apiKey = app.Configuration["ApiKey"] ?? "YOUR_API_KEY";
string dataFolder = Path.Combine(app.Environment.ContentRootPath, app.Configuration["DataFolder"] ?? "data");
string publicFolder = Path.Combine(app.Environment.ContentRootPath, app.Configuration["PublicFolder"] ?? "public");
Directory.CreateDirectory(dataFolder);
Directory.CreateDirectory(publicFolder);

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(publicFolder) });

async Task<IFormCollection> ReadForm(HttpRequest req) => req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;

app.MapPost("/api_suggestions.php", async (HttpRequest req) =>
{
    var form = await ReadForm(req);
    if (form["api_key"] != apiKey) return Results.Json(new { success = false, message = "Clé API invalide" });

    var uploads = Directory.GetFiles(dataFolder, "*.json")
        .Select(f => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f)) ?? new())
        .ToList();
    List<string> Distinct(string field) => uploads
        .Select(u => u.GetValueOrDefault(field, "")).Where(v => !string.IsNullOrWhiteSpace(v))
        .Distinct().Order().ToList();

    return Results.Json(new
    {
        success = true,
        sites = Distinct("site"),
        systemes = Distinct("systeme"),
        lignes = Distinct("ligne_iso_app"),
        zones = Distinct("zone"),
        methodes = Distinct("methode"),
        types = Distinct("type_dessin")
    });
});

app.MapPost("/api_upload.php", async (HttpRequest req) =>
{
    var form = await ReadForm(req);
    if (form["api_key"] != apiKey) return Results.Json(new { success = false, message = "Clé API invalide" });
    if (string.IsNullOrWhiteSpace(form["site"])) return Results.Json(new { success = false, message = "Site manquant" });
    var file = form.Files["fichier_upload"];
    if (file == null) return Results.Json(new { success = false, message = "Fichier manquant (fichier_upload)" });

    // Nom de stockage choisi ici : le nom envoyé par le client ne sert pas de chemin.
    string id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
    string storedFile = id + Path.GetExtension(Path.GetFileName(file.FileName)).ToLowerInvariant();
    using (var stream = File.Create(Path.Combine(dataFolder, storedFile)))
        await file.CopyToAsync(stream);

    var fields = form.Keys.Where(k => k != "api_key").ToDictionary(k => k, k => form[k].ToString());
    fields["fichier_stocke"] = storedFile;
    fields["fichier_original"] = file.FileName;
    fields["date_upload"] = DateTime.UtcNow.ToString("o");
    File.WriteAllText(Path.Combine(dataFolder, id + ".json"), JsonSerializer.Serialize(fields, new JsonSerializerOptions { WriteIndented = true }));

    return Results.Json(new { success = true, message = "Fichier reçu", id, fichier = storedFile });
});

app.Run();
