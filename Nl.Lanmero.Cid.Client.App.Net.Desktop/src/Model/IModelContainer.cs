/*
 * Read-only access to the shared model objects; ApplicationArgumentsHandler resolves this through
 * the service locator to write CopyCardData.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Model
{
    public interface IModelContainer
    {
        SecureElementDevice SecureElementDevice { get; }
        Authentication Authentication { get; }

        Sessions Sessions { get; }

        Transactions Transactions { get; }

        VersionInfo VersionInfo { get; }

        NonRepudiation NonRepudiation { get; }

        CopyCardData CopyCardData { get; }
    }
}
