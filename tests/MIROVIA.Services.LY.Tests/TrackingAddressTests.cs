/*
 * Tests the bill tracking query: a known bill's route comes back with its bill code, carrier and
 * traces, and the current address is the address of the last trace. A blank bill code is rejected
 * as 400, and a failure at the upstream tracking service is returned as 502, with the upstream
 * status and body inside the response.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class TrackingAddressTests
    {
        [Fact]
        public void TheRouteOfABillComesFromTheTrackingService()
        {
            JObject route = Post("/api/TrackingAddress/Query", new { BillCode = "SF1234567", ExpressCompany = "顺丰" });
            Assert.Equal("SF1234567", (string)route["billCode"]);
            Assert.Equal("顺丰", (string)route["expressCompany"]);
            // The current address must equal the address of the last entry in traces, so the
            // newest trace is expected at the end of the array.
            Assert.Equal((string)route["traces"].Last["address"], (string)route["currentAddress"]);
        }

        [Fact]
        public void AnEmptyBillCodeIs400AndAnUpstreamErrorIs502WithItsBody()
        {
            // A bill code of a single space counts as empty, so trimming happens before the check.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "/api/TrackingAddress/Query", "{\"BillCode\":\" \"}").StatusCode);
            HttpResponseMessage bad = Send(HttpMethod.Post, "/api/TrackingAddress/Query", "{\"BillCode\":\"NO-SUCH\"}");
            Assert.Equal(HttpStatusCode.BadGateway, bad.StatusCode);
            // The 502 body wraps the upstream reply: statusCode holds the upstream status (404
            // here), and responseBody holds its raw JSON text, which is parsed a second time.
            JObject body = JObject.Parse(bad.Content.ReadAsStringAsync().Result);
            Assert.Equal(404, (int)body["statusCode"]);
            Assert.Equal("BILL_NOT_FOUND", (string)JObject.Parse((string)body["responseBody"])["error"]);
        }
    }
}
