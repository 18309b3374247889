using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in is one global world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimWayfinder.Tests {
    /// <summary>
    /// The plugin as the example host runs it: a config file naming a free port, the world applied
    /// from JSON, the plugin added to a manager object and frames of half a second, with the
    /// console captured.
    /// </summary>
    sealed class Game : IDisposable {
        static readonly HttpClient Http = new HttpClient();
        readonly TextWriter console = Console.Out, errors = Console.Error;
        readonly StringWriter output = new StringWriter();
        public readonly int Port;
        public readonly string ConfigFile;
        public readonly JObject World;
        GameObject host;

        /// <summary>
        /// example/world.json under a world uid of its own, so no earlier test's saved observations
        /// are restored into it.
        /// </summary>
        public static JObject Example() {
            var world = JObject.Parse(File.ReadAllText("world.json"));
            world["world"]["uid"] = Random.Shared.NextInt64(1, 1L << 52);
            return world;
        }

        public Game(JObject world, string config = "") {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start(); Port = ((IPEndPoint)socket.LocalEndpoint).Port; socket.Stop();
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, "local.example.valheimwayfinder.cfg");
            File.WriteAllText(ConfigFile, "[Bridge]\nPort = " + Port + "\n" + config);
            World = world;
            Apply();
            Console.SetOut(output); Console.SetError(output);
            host = Start();
            Frames(1);
        }
        public string Output => output.ToString();
        public GameObject Start() { var manager = new GameObject("BepInEx_Manager"); manager.AddComponent(typeof(Plugin)); return manager; }
        /// <summary>
        /// Destroys the plugin, as at game exit, and starts a new one.
        /// </summary>
        public void Restart() { UnityEngine.Object.Destroy(host); host = Start(); Frames(1); }
        public void Apply() { WorldFile.Apply(World.ToString()); }
        public void Frames(int count) { for (int i = 0; i < count; i++) Engine.Frame(0.5f); }

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, Action<HttpRequestMessage> change = null) {
            var request = new HttpRequestMessage(method, "http://127.0.0.1:" + Port + path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            change?.Invoke(request);
            return Http.Send(request);
        }
        public JObject Get(string path) {
            var response = Send(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }
        /// <summary>
        /// A POST as the map sends it: local origin, write token and a request id.
        /// </summary>
        public HttpResponseMessage Post(string path, JObject body, string id) {
            string token = (string)Get("/api/state")["pinWriteToken"];
            return Send(HttpMethod.Post, path, body.ToString(), r => { r.Headers.Add("Origin", "http://127.0.0.1:" + Port); r.Headers.Add("X-Wayfinder-Token", token); r.Headers.Add("X-Wayfinder-Request", id); });
        }
        /// <summary>
        /// Protocol 1 and the world, seed and player of the world file, with the given fields.
        /// </summary>
        public JObject Body(JObject fields) {
            var body = new JObject { ["protocol"] = 1, ["worldId"] = World["world"]["uid"].ToString(), ["seed"] = World["world"]["seed"], ["playerId"] = World["player"]["id"].ToString() };
            body.Merge(fields);
            return body;
        }
        /// <summary>
        /// Posts a visibility command, runs the scan that takes it and answers its job.
        /// </summary>
        public JObject Command(JObject fields) {
            string id = Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.Accepted, Post("/api/visibility/command", Body(fields), id).StatusCode);
            Frames(2);
            return Get("/api/visibility/jobs/" + id);
        }
        public void Dispose() { UnityEngine.Object.Destroy(host); Console.SetOut(console); Console.SetError(errors); }
    }
}
