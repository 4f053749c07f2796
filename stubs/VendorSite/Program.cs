/*
 * Stand-in for the vendor's website: a small HTTP server on 127.0.0.1. It serves the files under
 * data/ by their URL path ({SITE} in them becomes its own address), the news for a product id, the
 * server and CLI downloads zipped at request time, and appends the tracking POSTs to a file.
 * Options: --port N (18080), --server-dir DIR (the built server stand-in), --tracking-file FILE.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

public static class Program
{
    private const string SERVER_PATH = "/app/uploads/AltTester/server/";
    private const string CLI_PATH = "/app/uploads/AltTester/cli/";
    private static string site;
    private static string dataDir;
    private static string serverDir;
    private static string trackingFile;

    public static void Main(string[] args)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        site = "http://127.0.0.1:" + int.Parse(option(args, "--port", "18080"));
        dataDir = Path.Combine(baseDir, "data");
        serverDir = Path.GetFullPath(option(args, "--server-dir", Path.Combine(baseDir, "../../../../Server/bin/Debug/net48")));
        trackingFile = Path.GetFullPath(option(args, "--tracking-file", Path.Combine(Path.GetTempPath(), "vendorsite-tracking.log")));

        var listener = new HttpListener();
        listener.Prefixes.Add(site + "/");
        listener.Start();
        Console.WriteLine($"Vendor site stand-in on {site}: set ALTTESTERDOTCOM={site}");
        Console.WriteLine($"Tracking POSTs are appended to {trackingFile}");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                handle(context.Request, context.Response);
            }
            catch (Exception e)
            {
                Console.WriteLine($"  failed: {e.Message}");
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    private static string option(string[] args, string name, string fallback)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }

    private static void handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = request.Url.AbsolutePath;
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
        if (request.HttpMethod == "POST" && path == "/tracking")
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            File.AppendAllText(trackingFile, body);
            Console.Write(body);
            response.StatusCode = 204;
            return;
        }

        string file = Path.Combine(dataDir, path.Trim('/'));
        if (path == "/news")
        {
            // News for the product id in the query, else the news for every product.
            file = Path.Combine(dataDir, "news", request.QueryString["productId"] + ".json");
            file = File.Exists(file) ? file : Path.Combine(dataDir, "news", "default.json");
        }
        else if (path.StartsWith(SERVER_PATH) && path.EndsWith(".zip"))
        {
            if (!File.Exists(Path.Combine(serverDir, "AltTesterServer.exe")))
            {
                Console.WriteLine($"  no AltTesterServer.exe in {serverDir}: build stubs/Server first");
                response.StatusCode = 404;
                return;
            }
            reply(response, "application/zip", serverZip());
            return;
        }
        else if (path.StartsWith(CLI_PATH) && path.EndsWith(".zip"))
        {
            reply(response, "application/zip", cliZip());
            return;
        }

        file = Directory.Exists(file) ? Path.Combine(file, "index.html") : file;
        if (!File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }
        string type = file.EndsWith(".json") ? "application/json" : "text/html";
        reply(response, type + "; charset=utf-8", Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("{SITE}", site)));
    }

    private static void reply(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    /// <summary>The built server stand-in and a launcher that runs it under mono.</summary>
    private static byte[] serverZip()
    {
        return zip(archive =>
        {
            foreach (string file in Directory.GetFiles(serverDir, "*", SearchOption.AllDirectories))
            {
                string name = file.Substring(serverDir.Length + 1).Replace('\\', '/');
                using (Stream entry = archive.CreateEntry(name).Open())
                using (Stream source = File.OpenRead(file))
                {
                    source.CopyTo(entry);
                }
            }
            addScript(archive, "AltTesterServer", "exec mono \"$(dirname \"$0\")/AltTesterServer.exe\" \"$@\"");
        });
    }

    /// <summary>The CLI stand-in: a launcher that prints the version named in the CLI's config.json.</summary>
    private static byte[] cliZip()
    {
        string config = File.ReadAllText(Path.Combine(dataDir, CLI_PATH.Trim('/'), "config.json"));
        string version = (string)JObject.Parse(config)["version"];
        return zip(archive => addScript(archive, "alttester", $"echo \"alttester {version}\""));
    }

    private static byte[] zip(Action<ZipArchive> fill)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            fill(archive);
        }
        return stream.ToArray();
    }

    private static void addScript(ZipArchive archive, string name, string command)
    {
        ZipArchiveEntry entry = archive.CreateEntry(name);
        using (var writer = new StreamWriter(entry.Open()))
        {
            writer.Write("#!/bin/sh\n" + command + "\n");
        }
    }
}
