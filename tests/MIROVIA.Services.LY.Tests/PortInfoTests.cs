/*
 * Checks the port lookup against rows inserted straight into the database. Asked by id, it must
 * return just that port. Listed without an id, it must include that port but leave out one whose
 * FFORBIDSTATUS is 1.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class PortInfoTests
    {
        [Fact]
        public void SelectPortInfoAnswersFromTheDatabase()
        {
            // The unboxing cast needs FID to be read back as a 32-bit integer.
            int id = (int)Sql("insert into T_BD_PORTINFO(FNUMBER,FNAME,FCOUNTRY) values('PKL','Port Klang','MY') returning FID").Rows[0][0];
            Sql("insert into T_BD_PORTINFO(FNUMBER,FNAME,FFORBIDSTATUS) values('OLD','Closed port',1)");

            JObject one = Post("/api/PortInfo/SelectPortInfo", new { Token = Token(), PortId = id });
            Assert.Equal(0, (int)one["code"]);
            JToken row = ((JArray)one["data"]).Single();
            Assert.Equal(id, (int)row["FID"]);
            Assert.Equal("Port Klang", (string)row["FNAME"]);

            JArray all = (JArray)Post("/api/PortInfo/SelectPortInfo", new { Token = Token() })["data"];
            Assert.Contains(all, r => (string)r["FNUMBER"] == "PKL");
            Assert.DoesNotContain(all, r => (string)r["FNUMBER"] == "OLD");
        }
    }
}
