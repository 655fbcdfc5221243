/*
 * Checks CBOR message decoding: an init message survives encode and decode and compares by value,
 * and differing responses compare unequal. Malformed bytes, a missing transactionInfo and a type
 * tag in the wrong case each raise MessageDecodingException.
 */
using System;
using PeterO.Cbor;
using TorteMex.ReaderServiceWebSocketClient.Messaging;
using Xunit;

namespace TorteMex.ReaderServiceWebSocketClient.Tests
{
    public class MessageDecoderTests
    {
        [Fact]
        public void Message_round_trips_through_cbor()
        {
            var sent = new InitMessage(Guid.NewGuid().ToString(), "lezer 1", "geheim");

            Assert.Equal(sent, MessageDecoder.Decode(sent.CborEncode()));
            Assert.NotEqual(new CommandResponseMessage("t", "OK;9000"), new CommandResponseMessage("t", "ERROR;kaart weg"));
        }

        [Fact]
        public void Bad_cbor_missing_field_and_unknown_type_throw()
        {
            var noTransactionInfo = CBORObject.NewMap().Add("type", "success").EncodeToBytes();
            // This map matches a valid success map except for the capitalised type, so type
            // matching is case-sensitive.
            var unknownType = CBORObject.NewMap().Add("type", "Success").Add("transactionInfo", "t").EncodeToBytes();

            Assert.Throws<MessageDecodingException>(() => MessageDecoder.Decode(new byte[] { 0xA1 }));
            Assert.Throws<MessageDecodingException>(() => MessageDecoder.Decode(noTransactionInfo));
            Assert.Throws<MessageDecodingException>(() => MessageDecoder.Decode(unknownType));
        }
    }
}
