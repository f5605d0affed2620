/*
 * Exercises host-wide behaviour through the shared test helpers. It reads the start-up log text
 * and checks CORS headers on a preflight and on a real POST. It also reads the JSON that the docs
 * route builds for one controller. Finally it posts a set of malformed tokens and expects the same
 * error envelope each time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// The start files: logging, CORS, the documentation route, and the session check.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void StartIsLogged()
        {
            Assert.Contains("Application Start ...", Log());
        }

        [Fact]
        public void CrossOriginRequestsGetCorsHeaders()
        {
            // A preflight OPTIONS carries an Origin plus the requested method and header. The
            // response is expected to allow any origin with "*" and to echo back exactly that
            // method and header.
            HttpResponseMessage preflight = Send(HttpMethod.Options, "/api/PortInfo/SelectPortInfo", null, null,
                new Dictionary<string, string> { { "Origin", "http://client.test" }, { "Access-Control-Request-Method", "POST" }, { "Access-Control-Request-Headers", "content-type" } });
            Assert.Equal(HttpStatusCode.OK, preflight.StatusCode);
            Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("content-type", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());

            HttpResponseMessage post = Send(HttpMethod.Post, "/api/PortInfo/SelectPortInfo", "{}", null,
                new Dictionary<string, string> { { "Origin", "http://client.test" } });
            Assert.Equal("*", post.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // Without an Origin header the same POST carries no Access-Control-Allow-Origin
            // header, so the CORS headers depend on the request naming an origin.
            Assert.False(Send(HttpMethod.Post, "/api/PortInfo/SelectPortInfo", "{}").Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public void DocsRouteListsTheControllersActions()
        {
            HttpResponseMessage response = Send(HttpMethod.Get, "/api/docs/PortInfo", null);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            JObject docs = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            // The docs JSON holds an "apis" array. Each entry names its action, its route
            // /api/{controller}/{action} and a summary, and Single requires SelectPortInfo to
            // appear exactly once.
            JToken api = docs["apis"].Single(a => (string)a["action"] == "SelectPortInfo");
            Assert.Equal("/api/PortInfo/SelectPortInfo", (string)api["path"]);
            Assert.Equal("查询码头信息", (string)api["summary"]);
        }

        [Fact]
        public void BadTokenIsRefused()
        {
            // The five tokens are null, empty, arbitrary text, a valid token with two characters
            // appended, and a valid token with its first two characters cut. Each must give code 1
            // and the same message.
            foreach (string token in new[] { null, "", "nonsense", Token() + "00", Token().Substring(2) })
            {
                JObject result = Post("/api/PortInfo/SelectPortInfo", new { Token = token });
                Assert.Equal(1, (int)result["code"]);
                Assert.Equal("身份识别错误，请重新登录！", (string)result["msg"]);
            }
        }
    }
}
