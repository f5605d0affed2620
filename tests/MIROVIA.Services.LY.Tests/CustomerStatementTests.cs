/*
 * Checks the customer statement endpoints against a live database: the customer is seeded with
 * SQL, and the confirmed state is reached by writing FSTATUS directly. The main test pins the lock
 * rule: while 待确认 a statement can be modified and deleted but not un-reconciled; once 已确认, modify
 * and delete return code 1 and CancelReconciliation puts it back to 待确认.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Customer statements: add, query, modify, delete, and cancelling a confirmed reconciliation.
    /// </summary>
    public class CustomerStatementTests
    {
        private static JObject PostStatement(string action, object body) => Post("/api/CustomerStatement/" + action, body);

        [Fact]
        public void StatementsAreAddedModifiedCancelledAndDeletedOnlyWhileUnconfirmed()
        {
            // FNUMBER is ten hex characters of a new GUID, so each run gets a fresh customer.
            long customer = Convert.ToInt64(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'STATEMENT CUSTOMER') returning FID", Guid.NewGuid().ToString("N").Substring(0, 10)).Rows[0][0]);
            Assert.Equal(0, (int)PostStatement("AddCustomerStatement", new { Token = Token(), CustomerId = customer, Amount = 120.5, Remarks = "r1" })["code"]);
            Assert.Equal(0, (int)PostStatement("AddCustomerStatement", new { Token = Token(), CustomerId = customer, Amount = 30 })["code"]);
            // With limit 1 only one row is returned, but count still reports both statements.
            JObject list = PostStatement("QueryCustomerStatement", new { Token = Token(), CustomerId = customer, page = 1, limit = 1 });
            Assert.Equal(2, (int)list["count"]);
            JObject first = (JObject)list["data"][0];
            // The 30 statement, added second, comes first; 900000 is the creator id recorded from
            // the default token.
            Assert.Equal("30.00|待确认|STATEMENT CUSTOMER|900000", $"{first["Amount"]:0.00}|{first["Status"]}|{first["CustomerName"]}|{first["CreaterId"]}");
            Assert.StartsWith("DZ", (string)first["Number"]);
            // The second transaction-flow row is taken to be the other statement, so both can be
            // deleted together at the end.
            long id = (long)first["Id"], other = (long)PostStatement("QueryTransactionFlow", new { Token = Token(), CustomerId = customer })["data"][1]["Id"];

            Assert.Equal(0, (int)PostStatement("ModifyCustomerStatement", new { Token = Token(), Id = id, Remarks = "changed", Amount = 35 })["code"]);
            // The stored amount reads back with two decimals.
            Assert.Equal("35.00|changed", string.Join("|", Sql("select FAMOUNT,FREMARKS from T_AR_STATEMENT where FID=@p0", id).Rows[0].ItemArray));

            // Cancelling reconciliation on an unconfirmed statement returns code 1.
            Assert.Equal(1, (int)PostStatement("CancelReconciliation", new { Token = Token(), IdCollection = new[] { id.ToString() } })["code"]);
            // Confirms the statement directly, with no endpoint involved.
            Sql("update T_AR_STATEMENT set FSTATUS='已确认' where FID=@p0", id);
            Assert.Equal(1, (int)PostStatement("ModifyCustomerStatement", new { Token = Token(), Id = id, Remarks = "again" })["code"]);
            Assert.Equal(1, (int)PostStatement("DeleteCustomerStatement", new { Token = Token(), IdCollection = new[] { id.ToString() } })["code"]);
            Assert.Equal(0, (int)PostStatement("CancelReconciliation", new { Token = Token(), IdCollection = new[] { id.ToString() } })["code"]);
            Assert.Equal("待确认", Sql("select FSTATUS from T_AR_STATEMENT where FID=@p0", id).Rows[0][0]);

            // A delete takes several ids at once; the first is unconfirmed again after the cancel.
            Assert.Equal(0, (int)PostStatement("DeleteCustomerStatement", new { Token = Token(), IdCollection = new[] { id.ToString(), other.ToString() } })["code"]);
            Assert.Empty(((JArray)PostStatement("QueryCustomerStatement", new { Token = Token(), CustomerId = customer })["data"]));
        }

        [Fact]
        public void AStatementNeedsACustomerAndAValidToken()
        {
            // Without CustomerId the add is refused with a message asking to choose a customer.
            Assert.Contains("请选择客户", (string)PostStatement("AddCustomerStatement", new { Token = Token(), Amount = 1 })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)PostStatement("QueryCustomerStatement", new { Token = "bad" })["msg"]);
        }
    }
}
