/*
 * Posts a tracking push as raw JSON with an extra sign header and expects both the body and the
 * header to be stored in T_BD_SEVENTEENTRACK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class SeventeenTrackTests
    {
        [Fact]
        public void ReceiveDataStoresThePushWithItsHeaders()
        {
            // A fresh GUID makes the body unique, so the lookup by FDATA finds only this run's
            // row.
            string body = "{\"event\":\"TRACKING_UPDATED\",\"data\":{\"number\":\"" + Guid.NewGuid().ToString("N") + "\"}}";
            HttpResponseMessage response = Send(HttpMethod.Post, "/api/SeventeenTrack/ReceiveData", body, null,
                new Dictionary<string, string> { { "sign", "abc123" } });
            Assert.True(response.IsSuccessStatusCode);

            DataTable stored = Sql("select FDATA,FHEADERS from T_BD_SEVENTEENTRACK where FDATA=@p0", body);
            Assert.Equal(1, stored.Rows.Count);
            // PostgreSQL folds unquoted column names to lower case, so the DataTable column is
            // named fheaders.
            Assert.Contains("abc123", (string)stored.Rows[0]["fheaders"]);
        }
    }
}
