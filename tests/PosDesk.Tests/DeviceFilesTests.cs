/*
 * Tests for files kept per device under the temporary profile: a password remembered for one user
 * only, and held carts saved apart for each user.
 */
using PosDesk.Services;

namespace PosDesk.Tests;

public class DeviceFilesTests
{
    [Fact]
    public void RememberedPassword_comes_back_only_for_the_user_who_ticked_it()
    {
        LocalSettings.Load(demo: true).RememberPassword("Cashier1", "p@ss");

        var settings = LocalSettings.Load(demo: true);
        // The user name matches regardless of case and surrounding spaces.
        Assert.Equal("p@ss", settings.RememberedPassword(" cashier1 "));
        Assert.Null(settings.RememberedPassword("cashier2"));
        // Passing null clears the remembered password, as the next Load shows.
        settings.RememberPassword("Cashier1", null);
        Assert.Null(LocalSettings.Load(demo: true).RememberedPassword("Cashier1"));
        // The last assertion expects the settings from Load() without the demo flag to have no
        // last user name.
        Assert.Null(LocalSettings.Load().LastUserName);
    }

    [Fact]
    public void HeldCartStore_keeps_each_users_carts_apart()
    {
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        HeldCartStore.Save(a, [new HeldCart { Total = 5, Lines = [new HeldLine { Title = "حليب", Qty = 2 }] }]);
        HeldCartStore.Save(b, [new HeldCart(), new HeldCart()]);

        var held = Assert.Single(HeldCartStore.Load(a));
        // The held cart's caption is expected to equal the title of its only line.
        Assert.Equal((5m, "حليب", 2m), (held.Total, held.Caption, held.Lines[0].Qty));
        Assert.Equal(2, HeldCartStore.Load(b).Count);
        // Saving an empty list for a user leaves nothing to load for that user.
        HeldCartStore.Save(a, []);
        Assert.Empty(HeldCartStore.Load(a));
    }
}
