// Stand-in for the sign-in service, the world service and the asset-upload service that the editor
// scripts call: one small ASP.NET Core program bound to 127.0.0.1 (port from --urls), its state in
// memory. It gives codes and tokens, keeps worlds and takes uploads; it is not the real services.
//   --world NAME   makes a world at start, on the licence --license LABEL (default "free"), whose plan
//                  is labelled the same      --store DIR   where uploaded zips are kept
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WorldServices
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var app = Create(args);
            await app.StartAsync();
            Console.WriteLine("Listening on " + string.Join(", ", app.Urls));
            await app.WaitForShutdownAsync();
        }

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var state = new State(app.Configuration["store"] ?? Path.Combine(Path.GetTempPath(), "world-services-store"));
            if (app.Configuration["world"] is string world)
            {
                state.AddWorld(app.Configuration["license"] ?? "free", world, "", null, new List<(int, byte[])>());
            }

            app.MapGet("/oauth/authorize", (HttpRequest request) =>
            {
                string code = State.NewToken();
                lock (state) state.codes.Add(code);
                return Results.Content($"<html><body><p>Paste this code into the login window:</p><code>{code}</code></body></html>", "text/html");
            });

            app.MapPost("/oauth/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                lock (state)
                {
                    string refreshToken = form["grant_type"] == "authorization_code" && state.codes.Remove(form["code"]) ? State.NewToken()
                        : form["grant_type"] == "refresh_token" && state.refreshTokens.Contains(form["refresh_token"]) ? (string)form["refresh_token"]
                        : null;
                    if (refreshToken == null)
                    {
                        // This stub answers an unknown or already used code, or an unknown refresh
                        // token, with 401, whereas a token endpoint following OAuth 2.0 answers
                        // invalid_grant with 400.
                        return Results.Json(new { error = "invalid_grant" }, statusCode: 401);
                    }
                    state.refreshTokens.Add(refreshToken);
                    string idToken = State.NewToken();
                    state.idTokens.Add(idToken);
                    return Results.Json(new { access_token = State.NewToken(), token_type = "Bearer", expires_in = 3600, refresh_token = refreshToken, scope = "openid default", created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), id_token = idToken });
                }
            });

            app.MapGet("/v1/licenses/worlds.json", (HttpRequest request) =>
            {
                lock (state) return state.Authorized(request) ? Results.Json(new { worlds = state.worlds.Select(w => state.ToJson(w, request)) }) : Results.Unauthorized();
            });

            app.MapPost("/v1/admin/licenses/{label}/worlds", async (string label, HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                lock (state)
                {
                    if (!state.Authorized(request)) return Results.Unauthorized();
                    var thumbnail = form.Files["thumbnail"];
                    if (thumbnail == null || string.IsNullOrEmpty(form["name"])) return Results.BadRequest(new { error = "name and thumbnail are required" });
                    var images = form.Files.Where(f => f.Name.StartsWith("images[")).Select(f => (int.Parse(f.Name.Substring(7, f.Name.IndexOf(']') - 7)), Read(f))).ToList();
                    var created = state.AddWorld(label, form["name"], form["description"], Read(thumbnail), images);
                    created.published = form["published"] == "true";
                    created.nsfw = form["nsfw"] == "true";
                    return Results.Json(state.ToJson(created, request), statusCode: 201);
                }
            });

            app.MapDelete("/v1/admin/licenses/{label}/worlds/{id:int}", (string label, int id, HttpRequest request) =>
            {
                lock (state)
                {
                    if (!state.Authorized(request)) return Results.Unauthorized();
                    return state.worlds.RemoveAll(w => w.id == id && w.label == label) > 0 ? Results.NoContent() : Results.NotFound();
                }
            });

            app.MapGet("/files/{id:int}/{name}", (int id, string name) =>
            {
                lock (state)
                {
                    var found = state.worlds.FirstOrDefault(w => w.id == id);
                    byte[] data = found == null ? null : name == "thumbnail" ? found.thumbnail : found.images.Where(i => "image" + i.index == name).Select(i => i.data).FirstOrDefault();
                    return data == null ? Results.NotFound() : Results.Bytes(data, "image/png");
                }
            });

            app.MapPost("/assets", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                lock (state)
                {
                    if (!state.Authorized(request)) return Results.Unauthorized();
                    var asset = new Asset { id = state.assets.Count + 1, name = form["name"], world_id = form["world_id"], sdk_version = form["sdk_version"] };
                    state.assets.Add(asset);
                    return Results.Json(new { presigned_url = $"{request.Scheme}://{request.Host}/upload/{asset.id}", expires_on = DateTime.UtcNow.AddHours(1), asset = asset.ToJson(), version = "1" });
                }
            });

            app.MapPut("/upload/{id:int}", async (int id, HttpRequest request) =>
            {
                var asset = state.assets.FirstOrDefault(a => a.id == id);
                if (asset == null) return Results.NotFound();
                Directory.CreateDirectory(state.store);
                using (var file = File.Create(Path.Combine(state.store, Path.GetFileName(asset.name))))
                {
                    await request.Body.CopyToAsync(file);
                }
                asset.upload_status = "uploaded";
                Console.WriteLine($"Stored {asset.name} for world {asset.world_id} (SDK {asset.sdk_version})");
                return Results.Ok();
            });

            app.MapGet("/assets/{id:int}", (int id, HttpRequest request) =>
            {
                lock (state)
                {
                    var asset = state.assets.FirstOrDefault(a => a.id == id);
                    return !state.Authorized(request) ? Results.Unauthorized() : asset == null ? Results.NotFound() : Results.Json(asset.ToJson());
                }
            });
            return app;
        }

        private static byte[] Read(IFormFile file)
        {
            using var stream = new MemoryStream();
            file.CopyTo(stream);
            return stream.ToArray();
        }

        private class World
        {
            public int id;
            public string world_id, label, name, description;
            public bool published, nsfw;
            public byte[] thumbnail;
            public List<(int index, byte[] data)> images;
        }

        private class Asset
        {
            public int id;
            public string name, world_id, sdk_version, upload_status = "pending";

            public object ToJson() => new { id, user_id = 1, name, description = "", asset_versions = new[] { new { version = "1", upload_status } } };
        }

        private class State
        {
            public readonly string store;
            public readonly HashSet<string> codes = new HashSet<string>(), refreshTokens = new HashSet<string>(), idTokens = new HashSet<string>();
            public readonly List<World> worlds = new List<World>();
            public readonly List<Asset> assets = new List<Asset>();
            private int _nextId = 1;

            public State(string store)
            {
                this.store = store;
            }

            public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

            public bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString() is string header && header.StartsWith("Bearer ") && idTokens.Contains(header.Substring(7));

            public World AddWorld(string label, string name, string description, byte[] thumbnail, List<(int, byte[])> images)
            {
                var world = new World { id = _nextId++, label = label, name = name, description = description, thumbnail = thumbnail, images = images };
                world.world_id = "world" + world.id.ToString("D4");
                worlds.Add(world);
                return world;
            }

            public object ToJson(World w, HttpRequest request)
            {
                string files = $"{request.Scheme}://{request.Host}/files/{w.id}/";
                return new
                {
                    w.id, license_id = 1, w.world_id, w.name, w.description, w.published, w.nsfw, uploaded = assets.Any(a => a.world_id == w.world_id && a.upload_status == "uploaded"),
                    thumbnail = new { url = w.thumbnail == null ? "" : files + "thumbnail" },
                    images = w.images.Select(i => new { id = i.index, world_id = w.id, image = new { url = files + "image" + i.index } }),
                    license = new { id = 1, w.label, name = w.label, license_plan = new { id = 1, w.label, name = w.label } },
                };
            }
        }
    }
}
