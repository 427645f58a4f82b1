extern alias launcher;
using System.Reflection;
using Xunit;
using Launcher = launcher::CynoRen.MemGuard.MemGuardLauncher;

namespace MemGuard.Tests
{
    public class LauncherTests
    {
        private static int Main(params string[] args)
        {
            MethodInfo main = typeof(Launcher).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void RefusesAnUnknownOrExtraArgumentWithCode2()
        {
            Assert.Equal(2, Main("/bad"));
            Assert.Equal(2, Main("/monitor", "/tasks"));
        }

        // Off Windows the store root is no drive-letter path, so UpdateFiles.PathOf refuses it and
        // the launcher ends with its error code before it looks for an installation.
        [Fact]
        public void WithNoInstallableStoreEndsWithCode3()
        {
            Assert.Equal(3, Main());
        }

        [Fact]
        public void RunRefusesATimeoutOutsideItsRange()
        {
            Assert.Throws<System.ArgumentOutOfRangeException>(() => Launcher.Run(null, 50, "x"));
        }
    }
}
