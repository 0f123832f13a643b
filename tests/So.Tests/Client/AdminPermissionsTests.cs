using So.Client;
using So.Contracts;

namespace So.Tests.Client;

public class AdminPermissionsTests
{
    [Fact]
    public void LowActionsReadTheMaskAndHighOnesTheList()
    {
        // Only Kick and SpawnShip are set in the mask, while FaunaSpawn and Shutdown are allowed
        // by the list.
        uint mask = (1u << (int)AdminAction.Kick) | (1u << (int)AdminAction.SpawnShip);
        uint[] more = [(uint)AdminAction.FaunaSpawn, (uint)AdminAction.Shutdown];
        Assert.True(AdminPermissions.Allowed(mask, more, AdminAction.Kick));
        Assert.True(AdminPermissions.Allowed(mask, more, AdminAction.SpawnShip));
        Assert.False(AdminPermissions.Allowed(mask, more, AdminAction.Mute));
        Assert.True(AdminPermissions.Allowed(mask, more, AdminAction.Shutdown));
        Assert.True(AdminPermissions.Allowed(mask, more, AdminAction.FaunaSpawn));
        // Neither in the mask nor in the list.
        Assert.False(AdminPermissions.Allowed(mask, more, AdminAction.KillSwitch));
        // A high action's number never leaks into the mask's bits.
        Assert.False(AdminPermissions.Allowed(uint.MaxValue, [], AdminAction.GrantRole));
    }
}
