/*
 * Checks that the TapTileToToggle user attribute switches the tile's navigation attribute on and
 * off in the UI definition the driver reads, and that each change raises UiDefinitionChanged
 * exactly once.
 */
using System;
using System.IO;
using Xunit;

namespace ExtensionDevice_SOLVADOR_Curtain.Tests
{
    public class UiDefinitionTests
    {
        [Fact]
        public void TapTileToToggleRemovesAndRestoresTheTileNavigation()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "UiDefinitions");
            using (CurtainDriver driver = DriverHost.Start())
            {
                int changes = 0;
                driver.UiDefinitionChanged += () => changes++;
                Assert.Contains(" navigation=\"show:MainPage\"", driver.ReadUiDefinition(folder));
                // Uses the bool overload, as the example host does for Boolean attributes. False
                // must remove every navigation attribute.
                driver.SetUserAttribute("TapTileToToggle", false);
                Assert.Equal(1, changes);
                Assert.DoesNotContain("navigation=", driver.ReadUiDefinition(folder));
                driver.SetUserAttribute("TapTileToToggle", true);
                Assert.Equal(2, changes);
                Assert.Contains(" navigation=\"show:MainPage\"", driver.ReadUiDefinition(folder));
            }
        }
    }
}
