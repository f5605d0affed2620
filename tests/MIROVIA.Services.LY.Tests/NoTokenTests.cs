/*
 * Checks that the country lookup, called without a token, lists a newly inserted country under its
 * name and leaves out one whose FFORBIDSTATUS is 1. Both rows are inserted straight into the
 * support-info table and are then found in the reply by number.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class NoTokenTests
    {
        [Fact]
        public void GetCountryListsTheCountriesNotForbidden()
        {
            // Twelve hex digits of a new GUID make the seeded numbers unique, so Single below
            // finds exactly one matching country.
            string no = Guid.NewGuid().ToString("N").Substring(0, 12);
            Sql("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FSUPPORTINFOTYPEID) values(@p0,'马来西亚',3)", "MY" + no);
            Sql("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FSUPPORTINFOTYPEID,FFORBIDSTATUS) values(@p0,'旧国家',3,1)", "OLD" + no);
            JObject result = Post("/api/NoToken/GetCountry", new { });
            Assert.Equal(0, (int)result["code"]);
            JArray countries = (JArray)result["data"];
            Assert.Equal("马来西亚", (string)countries.Single(c => (string)c["Number"] == "MY" + no)["Name"]);
            Assert.DoesNotContain(countries, c => (string)c["Number"] == "OLD" + no);
            Assert.All(countries, c => Assert.Equal("ZCGJ", (string)c["SupporInfoTypeNumber"]));
        }
    }
}
