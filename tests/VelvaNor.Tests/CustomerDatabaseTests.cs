using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>The customer database in the machine-wide customers.db, emptied before each test.</summary>
public class CustomerDatabaseTests
{
    public CustomerDatabaseTests() => BookingSyncTests.ClearCustomerDatabase();

    private static long Add(string first, string last, string phone = "", string email = "", bool member = false, int visits = 0) =>
        CustomerDatabase.UpsertCustomerManual(new Customer
        {
            FirstName = first, LastName = last, Phone = phone, Email = email, IsMember = member, TimesArrived = visits,
        });

    [Fact]
    public void LookupByPhone_PrefersAMember_ThenTheMostVisits()
    {
        Add("Ann", "Lee", "555-010-2000", visits: 5);
        long member = Add("Bo", "Lee", "(555) 010 2000", member: true);
        Add("Cy", "Lee", "+1 555 010 2000", visits: 9);

        Assert.Equal(member, CustomerDatabase.GetCustomerByPhone("5550102000")!.Id);
        CustomerDatabase.SetMember(new[] { member }, false);
        Assert.Equal("Cy", CustomerDatabase.GetCustomerByPhone("5550102000")!.FirstName);
        Assert.Null(CustomerDatabase.GetCustomerByPhone("010-2000"));
    }

    [Fact]
    public void ManualUpsert_StoresTheEmailAsLookupsExpect_SoSyncFindsTheSameRow()
    {
        long id = Add("Jane", "Doe", email: " Jane.Doe@Example.com ");

        Assert.Equal(id, CustomerDatabase.GetCustomerByEmail("jane.doe@example.com")?.Id);
        Assert.Equal(id, CustomerDatabase.UpsertCustomerFromEvent("JANE.DOE@example.com", "", "Jane", "Doe"));
        Assert.Equal(1, CustomerDatabase.GetCustomerCount());
    }

    [Fact]
    public void ManualUpsert_OfANewCustomerMatchedByName_KeepsTheExistingCustomersData()
    {
        long id = Add("Jane", "Doe", "555-010-7000", "jane.doe@example.com", visits: 5);

        Assert.Equal(id, Add("Jane", "Doe", email: "jane.other@example.com"));

        var kept = CustomerDatabase.GetCustomerByEmail("jane.doe@example.com");
        Assert.Equal((id, "555-010-7000", 5), (kept?.Id, kept?.Phone, kept?.TimesArrived));
    }

    [Fact]
    public void Delete_RemovesOnlyThatCustomer()
    {
        long gone = Add("Ann", "Lee", "555-010-3000");
        Add("Bo", "Lee", "555-010-4000");

        CustomerDatabase.DeleteCustomer(gone);

        Assert.Equal(new[] { "Bo" }, CustomerDatabase.GetAllCustomers().Select(c => c.FirstName));
    }

    [Fact]
    public void StripWordsFromAllNames_CleansNames_ButNeverBlanksARow()
    {
        Add("Jane", "Doe VIP", "555-010-5000");
        Add("VIP", "Member", "555-010-6000");

        Assert.Equal(1, CustomerDatabase.StripWordsFromAllNames(new[] { "vip", "member" }));

        Assert.Equal(new[] { "Jane Doe", "VIP Member" }, CustomerDatabase.GetAllCustomers().Select(c => c.FullName).Order());
    }

    [Fact]
    public void ActivityLog_ReadsBackWhatWasWritten_NewestFirst()
    {
        ActivityLog.Write("test.first", "first line");
        ActivityLog.Write("test.second", "second line", Severity.Error);

        var recent = ActivityLog.ReadRecent(2);

        Assert.Equal(new[] { ("test.second", "second line", Severity.Error), ("test.first", "first line", Severity.Info) },
            recent.Select(e => (e.EventType, e.Message, e.Severity)));
        Assert.True(DateTime.UtcNow - recent[0].TsUtc < TimeSpan.FromMinutes(1));
    }
}
