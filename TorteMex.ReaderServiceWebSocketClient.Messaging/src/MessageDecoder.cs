/*
 * Turns received bytes back into the Message subclasses. The bytes are parsed as CBOR, the "type"
 * text picks a per-type reader, and each reader pulls its required string fields and calls the
 * matching constructor. Bad CBOR, a non-map item, a missing field and an unknown type are each
 * reported as MessageDecodingException, so callers can catch one exception type for these cases.
 */
using System;
using PeterO.Cbor;

namespace TorteMex.ReaderServiceWebSocketClient.Messaging
{
    /// <summary>
    /// The constructor is internal, so only this assembly raises this exception. ThrowIf reduces
    /// each validation to a single call.
    /// </summary>
    public sealed class MessageDecodingException : Exception
    {
        internal MessageDecodingException(string message)
            : base(message)
        {
        }

        internal static void ThrowIf(bool condition, string message)
        {
            if (condition)
            {
                throw new MessageDecodingException(message);
            }
        }
    }

    public static class MessageDecoder
    {
        /// <summary>
        /// Trace: the map {type:"commandRequest", transactionInfo:"t1", command:"ls"} maps to
        /// MessageType.CommandRequest and returns new CommandRequestMessage("t1", "ls"). Keys
        /// beyond those a type needs are ignored. The span is copied to an array because
        /// DecodeFromBytes takes a byte[].
        /// </summary>
        public static Message Decode(ReadOnlySpan<byte> data)
        {
            CBORObject cbor;
            try
            {
                cbor = CBORObject.DecodeFromBytes(data.ToArray());
            }
            catch (CBORException e)
            {
                // Only the library's CBORException is wrapped here, and only its text is kept, not
                // the inner exception.
                throw new MessageDecodingException("Unable to decode CBOR message: " + e.Message);
            }

            string typeString = GetRequiredField(cbor, Message.FieldName.Type);
            MessageType? messageType = MessageTypeHelper.FromString(typeString);
            MessageDecodingException.ThrowIf(messageType == null,
                $"Unknown message type \"{typeString}\"");

            switch (messageType)
            {
                case MessageType.Init: return DecodeInitMessage(cbor);
                case MessageType.ReporterDisconnect: return DecodeReporterDisconnectMessage(cbor);
                case MessageType.CommandRequest: return DecodeCommandRequestMessage(cbor);
                case MessageType.CommandResponse: return DecodeCommandResponseMessage(cbor);
                case MessageType.Failure: return DecodeFailureMessage(cbor);
                case MessageType.Success: return DecodeSuccessMessage(cbor);
                case MessageType.ServerError: return DecodeServerErrorMessage(cbor);
            }

            // Reached only if FromString returns a member that has no case above. Adding an enum
            // member without a decoder case therefore fails here.
            throw new NotImplementedException($"Unknown message type: {messageType}");
        }

        /// <summary>
        /// A missing key makes the indexer return null, which leads to the "Required field missing"
        /// error. The indexer throws InvalidOperationException when the decoded item is not a map,
        /// and AsString throws it for a non-text value. Both cases are therefore reported as
        /// "Message is not a CBOR map".
        /// </summary>
        private static string GetRequiredField(CBORObject message, string fieldName)
        {
            try
            {
                string value = message[fieldName]?.AsString();
                MessageDecodingException.ThrowIf(value == null,
                    $"Required field missing: \"{fieldName}\"");
                return value;
            }
            catch (InvalidOperationException)
            {
                throw new MessageDecodingException("Message is not a CBOR map");
            }
        }

        /// <summary>
        /// Fields are read in order, and the first missing one stops decoding. As a result, the
        /// constructor's null checks never fire from here.
        /// </summary>
        private static InitMessage DecodeInitMessage(CBORObject message)
        {
            string transactionInfo = GetRequiredField(message, Message.FieldName.TransactionInfo);
            string readerName = GetRequiredField(message, InitMessage.FieldName.ReaderName);
            string secret = GetRequiredField(message, InitMessage.FieldName.Secret);
            return new InitMessage(transactionInfo, readerName, secret);
        }

        private static ReporterDisconnectMessage DecodeReporterDisconnectMessage(CBORObject message)
        {
            string transactionInfo = GetRequiredField(message, Message.FieldName.TransactionInfo);
            return new ReporterDisconnectMessage(transactionInfo);
        }

        private static CommandRequestMessage DecodeCommandRequestMessage(CBORObject message)
        {
            string transactionInfo = GetRequiredField(message, Message.FieldName.TransactionInfo);
            string command = GetRequiredField(message, CommandRequestMessage.FieldName.Command);
            return new CommandRequestMessage(transactionInfo, command);
        }

        private static CommandResponseMessage DecodeCommandResponseMessage(CBORObject message)
        {
            string transactionInfo = GetRequiredField(message, Message.FieldName.TransactionInfo);
            string response = GetRequiredField(message, CommandResponseMessage.FieldName.Response);
            return new CommandResponseMessage(transactionInfo, response);
        }

        private static FailureMessage DecodeFailureMessage(CBORObject message)
        {
            string transactionInfo = GetRequiredField(message, Message.FieldName.TransactionInfo);
            string reason = GetRequiredField(message, FailureMessage.FieldName.Reason);
            return new FailureMessage(transactionInfo, reason);
        }

        private static SuccessMessage DecodeSuccessMessage(CBORObject message)
        {
            string transactionInfo = GetRequiredField(message, Message.FieldName.TransactionInfo);
            return new SuccessMessage(transactionInfo);
        }

        private static ServerErrorMessage DecodeServerErrorMessage(CBORObject message)
        {
            string transactionInfo = GetRequiredField(message, Message.FieldName.TransactionInfo);
            string reason = GetRequiredField(message, ServerErrorMessage.FieldName.Reason);
            return new ServerErrorMessage(transactionInfo, reason);
        }
    }
}
