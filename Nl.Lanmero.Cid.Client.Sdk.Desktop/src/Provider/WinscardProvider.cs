using Nl.Lanmero.Cid.Client.Sdk.Core;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop.Provider
{
    /// <summary>
    /// Raw access to the card in the instance's reader: resets, transactions and APDUs.
    /// </summary>
    internal sealed class WinscardProvider : IWinscardProvider
    {
        private readonly VirtualReader _reader;

        internal WinscardProvider(VirtualReader reader)
        {
            _reader = reader;
        }

        public byte[] ResetIccCold()
        {
            return _reader.Reset(true);
        }

        public byte[] ResetIccWarm()
        {
            return _reader.Reset(false);
        }

        public void BeginTransaction()
        {
            _reader.BeginTransaction();
        }

        public void EndTransaction()
        {
            _reader.EndTransaction();
        }

        /// <summary>
        /// Returns the response APDU, status word included.
        /// </summary>
        public byte[] Transmit(byte[] apdu)
        {
            try
            {
                return _reader.Transmit(apdu);
            }
            catch (CardException e)
            {
                throw new TransmitException("Transmit to " + _reader.Name + " failed: " + e.Message, e);
            }
        }
    }
}
