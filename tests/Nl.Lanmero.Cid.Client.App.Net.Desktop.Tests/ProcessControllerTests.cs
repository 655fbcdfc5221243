using System;
using System.Threading;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Services;
using Xunit;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// One instance per settings Id; a later launch hands its command line to the first.
    /// </summary>
    [Collection("App")]
    public class ProcessControllerTests
    {
        [Fact]
        public void SecondInstanceHandsItsArgumentsToTheFirst()
        {
            // The Id comes from the settings store as in Bootstrapper.Bootstrap.
            _ = TestEnvironment.Home;
            var id = new DefaultSettingsStore().Retrieve().Id;
            var commandLine = new[] { "Nl.Lanmero.Cid.Client.App.Net.Desktop.exe", "zorg-id://?e=ZD0&n=12345678" };

            using (var first = new ProcessController(id))
            using (var received = new ManualResetEventSlim())
            {
                string[] arguments = null;
                first.ListenForArgumentsFromSuccessiveInstances();
                first.ArgumentsReceived += (sender, args) =>
                {
                    arguments = args.Args;
                    received.Set();
                };

                // A new store instance reads the same Id back, so a later launch finds the first.
                var secondId = new DefaultSettingsStore().Retrieve().Id;
                Assert.Equal(id, secondId);

                using (var second = new ProcessController(secondId))
                {
                    Assert.True(first.IsFirstInstance);
                    Assert.False(second.IsFirstInstance);
                    Assert.True(second.PassArgumentsToFirstInstance(commandLine));
                }

                Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(commandLine, arguments);
            }

            // Once the first has gone, the next launch is first again.
            using (var next = new ProcessController(id))
            {
                Assert.True(next.IsFirstInstance);
            }
        }
    }
}
