/*
 * Drives ApplicationArgumentsHandler.Handle with launch links and records what it raises. Session
 * links are collected in a list through SessionArgumentsReceived. Copy-card links increase a
 * counter through CopyCardArgumentsReceived and leave their environment and nonce on CopyCardData,
 * which the test reads from the same model container instance the constructor registers with the
 * service locator.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Microsoft.Extensions.Logging.Abstractions;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Xunit;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// The launch link the operating system hands to the app.
    /// </summary>
    [Collection("App")]
    public class LaunchLinkTests
    {
        private readonly IModelContainer _modelContainer = new ModelContainer();
        private readonly ApplicationArgumentsHandler _handler = new ApplicationArgumentsHandler(NullLoggerFactory.Instance);
        private readonly List<SessionArgumentsReceivedArgs> _sessions = new List<SessionArgumentsReceivedArgs>();
        private int _copyCards;

        public LaunchLinkTests()
        {
            // The container is registered before any Handle call. xUnit builds a new class
            // instance for each test, so every test replaces the global locator with one holding
            // its own model container.
            TestEnvironment.UseContainer(builder => builder.RegisterInstance(_modelContainer));
            _handler.SessionArgumentsReceived += (sender, args) => _sessions.Add(args);
            _handler.CopyCardArgumentsReceived += sender => _copyCards++;
        }

        [Fact]
        public void SessionLinkRaisesEnvironmentAndNonce()
        {
            _handler.Handle("zorg-id://?e=ZD0&n=12345678");

            var session = Assert.Single(_sessions);
            Assert.Equal("ZD0", session.EnvironmentCode);
            Assert.Equal("12345678", session.Nonce);
            Assert.Equal(0, _copyCards);
        }

        [Fact]
        public void CopyCardLinkSetsCopyCardData()
        {
            _handler.Handle("zorg-id://c?e=NL2&n=abc123");

            Assert.Equal(1, _copyCards);
            Assert.Empty(_sessions);
            Assert.Equal("NL2", _modelContainer.CopyCardData.EnvironmentCode);
            Assert.Equal("abc123", _modelContainer.CopyCardData.Nonce);
        }

        /// <summary>
        /// The first link has a seven-character nonce where the passing session test uses eight.
        /// The second keeps eight characters but carries an environment code the handler turns
        /// down.
        /// </summary>
        [Theory]
        [InlineData("zorg-id://?e=ZD0&n=1234567")]
        [InlineData("zorg-id://?e=XX9&n=12345678")]
        public void SessionLinkWithShortNonceOrUnknownEnvironmentRaisesNothing(string link)
        {
            _handler.Handle(link);

            Assert.Empty(_sessions);
            Assert.Equal(0, _copyCards);
        }
    }
}
