using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments;

/// <summary>
/// Class containing the data on received <see cref="CopyCardArguments"/>, that can be used to launch a functionality in the Z-Org Id application
/// </summary>
public class CopyCardArgumentsReceivedArgs(string environmentCode) : EventArgs
{
    /// <summary>
    /// The environment from which to copy
    /// </summary>
    public string EnvironmentCode { get; } = environmentCode;
}
