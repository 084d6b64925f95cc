// Stand-in for the real «Учёт Онлайн» site server (ServiceCenterServer.exe), which this repository
// does not hold. It serves what the tray calls: GET /healthz, POST /api/local/stop with the token
// from data/runtime.json, and a small page at /. Each request is written to stdout.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ServiceCenterServer {
  internal static class Program {
    // The tray reads stdout into its log; a tray that exits and leaves the server running closes
    // that pipe, and the server goes on without its output.
    private static void Say(string line) {
      try { Console.WriteLine(line); } catch (IOException) { }
    }

    private static int Main() {
      int port;
      if (!int.TryParse(Environment.GetEnvironmentVariable("PORT"), out port)) port = 4173;
      var listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      try { listener.Start(); }
      catch (Exception ex) {
        Console.Error.WriteLine("cannot listen on port " + port + ": " + ex.Message);
        return 1;
      }
      var random = new byte[16];
      using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
      string token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
      Directory.CreateDirectory("data");
      File.WriteAllText(Path.Combine("data", "runtime.json"), "{\"port\": " + port + ", \"token\": \"" + token + "\"}");
      Say("listening on http://127.0.0.1:" + port + "/");
      while (true) {
        var ctx = listener.GetContext();
        string method = ctx.Request.HttpMethod, path = ctx.Request.Url.AbsolutePath;
        Say(method + " " + path);
        int status = 200;
        string type = "application/json", body;
        bool stop = false;
        if (method == "GET" && path == "/healthz") {
          body = "{\"status\": \"ok\"}";
        } else if (method == "POST" && path == "/api/local/stop") {
          stop = ctx.Request.Headers["X-Local-Token"] == token;
          status = stop ? 200 : 403;
          body = stop ? "{\"status\": \"stopping\"}" : "{\"error\": \"wrong token\"}";
        } else if (method == "GET" && path == "/") {
          type = "text/html; charset=utf-8";
          body = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Учёт Онлайн</title></head>"
            + "<body><h1>Учёт Онлайн</h1><p>Локальный сервер работает на порту " + port + ".</p></body></html>";
        } else {
          status = 404;
          body = "{\"error\": \"not found\"}";
        }
        try {
          var bytes = Encoding.UTF8.GetBytes(body);
          ctx.Response.StatusCode = status;
          ctx.Response.ContentType = type;
          ctx.Response.ContentLength64 = bytes.Length;
          ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
          ctx.Response.Close();
        } catch (Exception ex) {
          // HttpListener may have answered a malformed request itself (a POST without a length).
          Say("no answer sent: " + ex.Message);
          continue;
        }
        if (stop) {
          Say("stopped by /api/local/stop");
          listener.Stop();
          return 0;
        }
      }
    }
  }
}
