/*
 * Checks that TryAdd fails with a reason naming PowerShell where it is unavailable, and that
 * IsAdded stays false.
 */
namespace CylaRen.Tests;

public class DefenderExclusionTests
{
    [Fact]
    public void WithoutPowerShellNothingIsAddedAndTheReasonSaysSo()
    {
        var root = TestEnv.NewFolder();
        Assert.False(DefenderExclusion.TryAdd(root, out var reason));
        Assert.Contains("PowerShell isn't available", reason);
        Assert.False(DefenderExclusion.IsAdded(root));
    }
}
