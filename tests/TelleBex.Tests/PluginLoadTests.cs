/*
 * Starts the shared test host, then checks that the plug-in registered its Main, Info and Web
 * panels under their captions and that Grasshopper lists exactly one library, named TelleBex, with
 * version "3.38".
 */
using Grasshopper;
using Rhino.UI;
using Xunit;

namespace TelleBex.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadingRegistersTheThreePanelsAndReportsTheVersion()
        {
            TestHost.Start();
            Assert.Equal("TelleBex Main", Panels.GetPanelCaption(ObmetraDockablePanel_M.PanelId));
            Assert.Equal("TelleBex Info", Panels.GetPanelCaption(ObmetraDockablePanel_I.PanelId));
            Assert.Equal("TelleBex Web", Panels.GetPanelCaption(ObmetraWebGenericPanel.PanelId));
            var info = Assert.Single(Instances.ComponentServer.Libraries);
            Assert.Equal("TelleBex", info.Name);
            Assert.Equal("3.38", info.Version);
        }
    }
}
