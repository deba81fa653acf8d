using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace TSDynamicFoV.Tests
{
    public class LoadTests : PluginHost
    {
        [Fact]
        public void PluginLoadsWithItsShader()
        {
            LoadPlugin();

            Assert.Contains(ManualLogSource.Lines, l => l.Contains("initialized (shader=OK (Hidden/TSDynamicFoV/ScreenSpaceFoV))"));
            Assert.True(File.Exists(ConfigPath));
            Assert.True(AppStateManager.UsingCodeInjection);
        }
    }
}
