// Stands in for the tracking service that TrackingAddressApiClient.QueryAsync asks for a bill's route (TrackingAddress/Query).
using System;
using System.Linq;
using System.Net;

namespace OutsideServices
{
    public static class TrackingService
    {
        private static readonly string[] Cities = { "深圳", "广州", "上海", "义乌", "吉隆坡", "新山", "槟城", "曼谷" };

        /// <summary>
        /// GET /tracking/query?billCode=..&amp;expressCompany=..: the bill's route computed from its code (the digits choose
        /// the cities, the length the number of stops); a code that is not letters and digits answers 404 with an error body.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            string billCode = request.QueryString["billCode"] ?? "";
            string company = request.QueryString["expressCompany"];
            if (billCode.Length == 0 || !billCode.All(char.IsLetterOrDigit))
            {
                return Tuple.Create(404, (object)new { error = "BILL_NOT_FOUND", message = "运单号不存在：" + billCode });
            }
            int seed = billCode.Where(char.IsDigit).Sum(c => c - '0');
            int stops = 2 + billCode.Length % 3;
            var traces = Enumerable.Range(0, stops).Select(i => new
            {
                seq = i + 1,
                address = Cities[(seed + i) % Cities.Length],
                description = i == stops - 1 ? "已到达" : "运输中"
            }).ToList();
            return Tuple.Create(200, (object)new
            {
                billCode,
                expressCompany = string.IsNullOrWhiteSpace(company) ? billCode.Substring(0, Math.Min(2, billCode.Length)).ToUpper() : company,
                currentAddress = traces.Last().address,
                traces
            });
        }
    }
}
