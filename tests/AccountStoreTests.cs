/*
 * Checks that accounts saved through AccountStore load back equal, in the same order.
 */
namespace CylaRen.Tests;

public class AccountStoreTests
{
    [Fact]
    public void SavedAccountsLoadBackThroughTheProtectedFile()
    {
        List<SavedAccount> accounts = [new("Ann", "key-1"), new("Bob", "key-2")];
        AccountStore.Save(accounts);
        Assert.Equal(accounts, AccountStore.Load());
    }
}
