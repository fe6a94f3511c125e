/*
 * Drives the web panel end to end over HTTP on the loopback address. Each test starts the app
 * through TestApp, logs in with a device id and calls the JSON API, then checks the API's
 * read-back, files on disk or the game server's log. The public static helpers share one pattern:
 * Url builds the address from the configured port, Login posts the device id, LoggedIn turns a
 * successful login into a client carrying the token, and Post and Get parse JSON replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MinecraftServerManager.Tests
{
    /// <summary>The web panel as App.StartServices serves it, for the device TestApp puts in adminuser/admin.json.</summary>
    public class WebPanelTests : IDisposable
    {
        public const string Device = "test-device";

        /// <summary>
        /// xUnit creates and disposes an instance for each test, so the services one test starts
        /// are stopped before the next one starts its own.
        /// </summary>
        public void Dispose() => App.StopServices();

        /// <summary>
        /// The port is read from App.Settings at call time, so the app must be started before any
        /// URL is built.
        /// </summary>
        private static string Url(string path) => $"http://127.0.0.1:{App.Settings.WebConfig.Port}{path}";

        /// <summary>
        /// Returns the raw response rather than parsing it, so tests can assert on refused logins
        /// by status code.
        /// </summary>
        private static async Task<HttpResponseMessage> Login(HttpClient client, string device) =>
            await client.PostAsync(Url("/api/login"), new StringContent("deviceid=" + Uri.EscapeDataString(device), Encoding.UTF8, "application/x-www-form-urlencoded"));

        /// <summary>A client holding the token of a login with the authorised device.</summary>
        public static async Task<HttpClient> LoggedIn()
        {
            var client = new HttpClient();
            // Assumes the login succeeded with a JSON object holding a token field; a refusal
            // makes the parse or the null lookup throw.
            var token = JObject.Parse(await (await Login(client, Device)).Content.ReadAsStringAsync())["token"].ToString();
            // Every later request from this client then carries the bearer token.
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            return client;
        }

        /// <summary>
        /// The status code is not checked, so a failing route shows up only if its body is not
        /// JSON.
        /// </summary>
        public static async Task<JToken> Post(HttpClient client, string path, string json) =>
            JToken.Parse(await (await client.PostAsync(Url(path), new StringContent(json, Encoding.UTF8))).Content.ReadAsStringAsync());

        public static async Task<JToken> Get(HttpClient client, string path) => JToken.Parse(await client.GetStringAsync(Url(path)));

        [Fact]
        public async Task Login_UnknownRefused_KnownGetsToken_RoutesNeedIt_ReadAndWrite()
        {
            TestApp.Start();
            // Redirects are off so the 302 from the protected page can be asserted instead of
            // being followed.
            using (var anonymous = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                Assert.Equal(HttpStatusCode.Forbidden, (await Login(anonymous, "stranger")).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(Url("/api/status"))).StatusCode);
                var redirect = await anonymous.GetAsync(Url("/dashboard.html"));
                Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
                Assert.Equal("/", redirect.Headers.Location.OriginalString);
                Assert.Contains("deviceid", await anonymous.GetStringAsync(Url("/")));
            }

            using (var client = await LoggedIn())
            {
                // No game server is started in this test, so the status reports it as not running.
                Assert.False((bool)(await Get(client, "/api/status"))["running"]);
                Assert.Contains("/api/ai/ask", await client.GetStringAsync(Url("/dashboard.html")));
                await Post(client, "/api/banlist", "{\"action\":\"add\",\"playerName\":\"WebBanned\",\"reason\":\"刷屏\",\"duration\":\"2h\"}");
                var ban = (await Get(client, "/api/banlist")).Single(b => (string)b["PlayerName"] == "WebBanned");
                Assert.Equal("刷屏", (string)ban["Reason"]);
                // A timed duration like 2h must yield a concrete expiry instead of the permanent
                // value.
                Assert.NotEqual("forever", (string)ban["Expires"]);
            }
        }

        [Fact]
        public async Task Whitelist_WebAddAndRemove_FileAndServerCommand()
        {
            TestApp.Start(s => s.General.DefaultModpack = "standin");
            TestApp.LayOutPack("standin");
            var pack = Path.Combine(App.AppDirectory, "Game", "standin");
            var properties = Path.Combine(pack, "server.properties");
            // The whitelist is switched on in the laid-out server.properties before the server
            // starts.
            File.WriteAllText(properties, File.ReadAllText(properties).Replace("white-list=false", "white-list=true"));
            await App.StartServer("standin");
            using (var client = await LoggedIn())
            {
                await Post(client, "/api/whitelist", "{\"action\":\"add\",\"playerName\":\"Builder\"}");
                Assert.Equal("Builder", (string)(await Get(client, "/api/whitelist")).Single()["Name"]);
                // Polls because the whitelist command reaches the server log only after some
                // delay.
                TestApp.WaitFor(() => TestApp.ServerLog("standin").Contains("Added Builder to the whitelist"));

                await Post(client, "/api/whitelist", "{\"action\":\"remove\",\"playerName\":\"Builder\"}");
                TestApp.WaitFor(() => TestApp.ServerLog("standin").Contains("Removed Builder from the whitelist"));
                Assert.Empty(await Get(client, "/api/whitelist"));

                // A whitelist file cut off mid-array: the add must fail with 500 and leave the
                // file exactly as it was.
                const string unreadable = "[{\"name\": \"Old\", \"uuid\": \"\"}, {\"name\": \"Other\"";
                File.WriteAllText(Path.Combine(pack, "whitelist.json"), unreadable);
                var add = await client.PostAsync(Url("/api/whitelist"), new StringContent("{\"action\":\"add\",\"playerName\":\"Builder\"}", Encoding.UTF8));
                Assert.Equal(HttpStatusCode.InternalServerError, add.StatusCode);
                Assert.Equal(unreadable, File.ReadAllText(Path.Combine(pack, "whitelist.json")));
            }
        }

        [Fact]
        public async Task Mods_WebDisableThenEnable_RenamesJar()
        {
            TestApp.Start(s => s.General.DefaultModpack = "modded");
            var mods = Path.Combine(TestApp.Dir("Game", "modded"), "mods");
            Directory.CreateDirectory(mods);
            File.WriteAllText(Path.Combine(mods, "jei.jar"), "jar");
            using (var client = await LoggedIn())
            {
                // Disabling renames the jar by appending .off, and the listing then reports it as
                // disabled.
                await Post(client, "/api/mods", "{\"fileName\":\"jei.jar\",\"enabled\":false}");
                Assert.True(File.Exists(Path.Combine(mods, "jei.jar.off")));
                var mod = (await Get(client, "/api/mods")).Single();
                Assert.False((bool)mod["IsEnabled"]);

                // Enabling is addressed by the current .off name and must leave only the original
                // jar in the folder.
                await Post(client, "/api/mods", "{\"fileName\":\"jei.jar.off\",\"enabled\":true}");
                Assert.Equal(new[] { "jei.jar" }, Directory.GetFiles(mods).Select(Path.GetFileName).ToArray());
            }
        }
    }
}
