namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Raw access to the card in the reader. Transmit throws TransmitException when the card does
    /// not answer.
    /// </summary>
    public interface IWinscardProvider
    {
        byte[] ResetIccCold();
        byte[] ResetIccWarm();
        void BeginTransaction();
        void EndTransaction();
        byte[] Transmit(byte[] apdu);
    }
}
