/*
 * Defines the protocol's message kinds and their CBOR map form. Each concrete message holds a type
 * and a non-null transaction string plus its own string fields, and CborEncode writes them as a
 * CBOR map keyed by the FieldName constants. MessageTypeHelper converts between the MessageType
 * enum and the text stored under the "type" key. MessageDecoder reads the same constants back, so
 * changing a key or identifier here changes both encoding and decoding. Constructors reject null
 * strings, and each Equals compares the concrete class and all of that class's fields.
 */
using System;
using PeterO.Cbor;

namespace TorteMex.ReaderServiceWebSocketClient.Messaging
{
    public static class MessageTypeHelper
    {
        /// <summary>
        /// Wire text for each MessageType. FromString and ToString must stay inverse, so a new enum
        /// member needs a constant here and a case in both switches. ServerError travels as
        /// "error", not as its enum name.
        /// </summary>
        public static class Identifier
        {
            public const string Init = "init";
            public const string ReporterDisconnect = "reporterDisconnect";
            public const string CommandRequest = "commandRequest";
            public const string CommandResponse = "commandResponse";
            public const string Failure = "failure";
            public const string Success = "success";
            public const string ServerError = "error";
        }

        /// <summary>
        /// Returns null instead of throwing for unknown text; the decoder turns that null into a
        /// MessageDecodingException. A null argument matches no case label and also gives null.
        /// Matching is exact and case-sensitive, so "Init" gives null.
        /// </summary>
        public static MessageType? FromString(string s)
        {
            switch (s)
            {
                case Identifier.Init: return MessageType.Init;
                case Identifier.ReporterDisconnect: return MessageType.ReporterDisconnect;
                case Identifier.CommandRequest: return MessageType.CommandRequest;
                case Identifier.CommandResponse: return MessageType.CommandResponse;
                case Identifier.Failure: return MessageType.Failure;
                case Identifier.Success: return MessageType.Success;
                case Identifier.ServerError: return MessageType.ServerError;
                default: return null;
            }
        }

        /// <summary>
        /// Reverse of FromString. Only a value outside the enum, such as (MessageType)99, reaches
        /// the default and throws; every CborEncode here calls this, so such a message cannot be
        /// encoded.
        /// </summary>
        public static string ToString(MessageType type)
        {
            switch (type)
            {
                case MessageType.Init: return Identifier.Init;
                case MessageType.ReporterDisconnect: return Identifier.ReporterDisconnect;
                case MessageType.CommandRequest: return Identifier.CommandRequest;
                case MessageType.CommandResponse: return Identifier.CommandResponse;
                case MessageType.Failure: return Identifier.Failure;
                case MessageType.Success: return Identifier.Success;
                case MessageType.ServerError: return Identifier.ServerError;
                default: throw new NotImplementedException($"Unknown message type: {type}");
            }
        }
    }

    /// <summary>CBOR-encodable message.</summary>
    interface ICborEncodable
    {
        byte[] CborEncode();
    }

    /// <summary>Messaging protocol message type.</summary>
    public enum MessageType
    {
        /// <summary>
        /// Members map one-to-one onto the Identifier constants through MessageTypeHelper.
        /// CborEncode writes only the text form, never the underlying number.
        /// </summary>
        Init, ReporterDisconnect,
        CommandRequest, CommandResponse,
        Failure, Success, ServerError
    }

    /// <summary>Base class for all messages in the messaging protocol.</summary>
    public abstract class Message : ICborEncodable
    {
        public MessageType Type { get; }

        public string TransactionInfo { get; }

        /// <summary>
        /// Each subclass here passes its own fixed type, so Type matches the concrete class. A null
        /// transactionInfo throws ArgumentNullException, while an empty string is accepted.
        /// </summary>
        public Message(MessageType type, string transactionInfo)
        {
            Type = type;
            TransactionInfo = transactionInfo ?? throw new ArgumentNullException(nameof(transactionInfo));
        }

        // Interface for CBOR serialization.
        public abstract byte[] CborEncode();

        /// <summary>
        /// Equal only when obj is a Message with the same type and the same transaction text
        /// (ordinal string ==). Subclasses call this first and then compare their own fields. Each
        /// subclass has a distinct Type, so messages of different classes never compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Message other = obj as Message;
            return other != null && Type == other.Type && TransactionInfo == other.TransactionInfo;
        }

        /// <summary>
        /// Keys shared by every message map. Subclasses that add fields hide this class with their
        /// own FieldName, so inside them these two keys must be written as Message.FieldName.
        /// </summary>
        public static class FieldName
        {
            public const string Type = "type";
            public const string TransactionInfo = "transactionInfo";
        }
    }

    /// <summary>Initialization message (client to server).</summary>
    public sealed class InitMessage : Message
    {
        public string ReaderName { get; }
        public string Secret { get; }

        public InitMessage(string transactionInfo, string readerName, string secret)
            : base(MessageType.Init, transactionInfo)
        {
            // Both strings are required. The decoder also rejects a map that lacks either key, so
            // a decoded InitMessage always carries both.
            ReaderName = readerName ?? throw new ArgumentNullException(nameof(readerName));
            Secret = secret ?? throw new ArgumentNullException(nameof(secret));
        }

        public override byte[] CborEncode()
        {
            // Builds a four-key map, for example type "init", transactionInfo "t1", secret "s",
            // readername "r". The ReaderName key is all lower case, and MessageDecoder reads it
            // with this same constant.
            return CBORObject.NewMap()
                .Add(Message.FieldName.Type, MessageTypeHelper.ToString(Type))
                .Add(Message.FieldName.TransactionInfo, TransactionInfo)
                .Add(FieldName.Secret, Secret)
                .Add(FieldName.ReaderName, ReaderName)
                .EncodeToBytes();
        }

        /// <summary>
        /// The as-cast yields null for any other class, including other Message subclasses. The
        /// &amp;&amp; then ends the comparison as false before base.Equals runs.
        /// </summary>
        public override bool Equals(object obj)
        {
            InitMessage other = obj as InitMessage;
            return other != null && base.Equals(other)
                && ReaderName == other.ReaderName
                && Secret == other.Secret;
        }

        public new static class FieldName
        {
            public const string ReaderName = "readername";
            public const string Secret = "secret";
        }
    }

    /// <summary>Reporter disconnect message (client to server).</summary>
    public sealed class ReporterDisconnectMessage : Message
    {
        public ReporterDisconnectMessage(string transactionInfo)
            : base(MessageType.ReporterDisconnect, transactionInfo)
        {
        }

        public override byte[] CborEncode()
        {
            // This class declares no FieldName, so the unqualified FieldName resolves to the
            // inherited Message.FieldName. The map has only the two shared keys.
            return CBORObject.NewMap()
                .Add(FieldName.Type, MessageTypeHelper.ToString(Type))
                .Add(FieldName.TransactionInfo, TransactionInfo)
                .EncodeToBytes();
        }

        public override bool Equals(object obj)
        {
            ReporterDisconnectMessage other = obj as ReporterDisconnectMessage;
            return other != null && base.Equals(other);
        }
    }

    /// <summary>Command request message (client to server).</summary>
    public sealed class CommandRequestMessage : Message
    {
        public string Command { get; }

        public CommandRequestMessage(string transactionInfo, string command)
            : base(MessageType.CommandRequest, transactionInfo)
        {
            Command = command ?? throw new ArgumentNullException(nameof(command));
        }

        public override byte[] CborEncode()
        {
            // Writes three keys: the shared pair plus "command". Decoding these bytes yields a
            // CommandRequestMessage equal to this one under Equals.
            return CBORObject.NewMap()
                .Add(Message.FieldName.Type, MessageTypeHelper.ToString(Type))
                .Add(Message.FieldName.TransactionInfo, TransactionInfo)
                .Add(FieldName.Command, Command)
                .EncodeToBytes();
        }

        public override bool Equals(object obj)
        {
            CommandRequestMessage other = obj as CommandRequestMessage;
            return other != null && base.Equals(other) && Command == other.Command;
        }

        public new static class FieldName
        {
            public const string Command = "command";
        }
    }

    /// <summary>Command response message (server to client).</summary>
    public sealed class CommandResponseMessage : Message
    {
        public string Response { get; }

        public CommandResponseMessage(string transactionInfo, string response)
            : base(MessageType.CommandResponse, transactionInfo)
        {
            Response = response ?? throw new ArgumentNullException(nameof(response));
        }

        public override byte[] CborEncode()
        {
            return CBORObject.NewMap()
                .Add(Message.FieldName.Type, MessageTypeHelper.ToString(Type))
                .Add(Message.FieldName.TransactionInfo, TransactionInfo)
                .Add(FieldName.Response, Response)
                .EncodeToBytes();
        }

        public override bool Equals(object obj)
        {
            CommandResponseMessage other = obj as CommandResponseMessage;
            return other != null && base.Equals(other) && Response == other.Response;
        }

        public new static class FieldName
        {
            public const string Response = "response";
        }
    }

    /// <summary>Failure message (server to client).</summary>
    public sealed class FailureMessage : Message
    {
        public string Reason { get; }

        public FailureMessage(string transactionInfo, string reason)
            : base(MessageType.Failure, transactionInfo)
        {
            Reason = reason ?? throw new ArgumentNullException(nameof(reason));
        }

        public override byte[] CborEncode()
        {
            return CBORObject.NewMap()
                .Add(Message.FieldName.Type, MessageTypeHelper.ToString(Type))
                .Add(Message.FieldName.TransactionInfo, TransactionInfo)
                .Add(FieldName.Reason, Reason)
                .EncodeToBytes();
        }

        public override bool Equals(object obj)
        {
            FailureMessage other = obj as FailureMessage;
            return other != null && base.Equals(other) && Reason == other.Reason;
        }

        /// <summary>
        /// Failure and ServerError both store their text under "reason", so only the type value
        /// tells them apart when decoded.
        /// </summary>
        public new static class FieldName
        {
            public const string Reason = "reason";
        }
    }
 
    /// <summary>Success message (server to client).</summary>
    public sealed class SuccessMessage : Message
    {
        public SuccessMessage(string transactionInfo)
            : base(MessageType.Success, transactionInfo)
        {
        }

        public override byte[] CborEncode()
        {
            // As in ReporterDisconnectMessage, FieldName here is the inherited Message.FieldName,
            // so the map carries only type and transactionInfo.
            return CBORObject.NewMap()
                .Add(FieldName.Type, MessageTypeHelper.ToString(Type))
                .Add(FieldName.TransactionInfo, TransactionInfo)
                .EncodeToBytes();
        }

        public override bool Equals(object obj)
        {
            SuccessMessage other = obj as SuccessMessage;
            return other != null && base.Equals(other);
        }
    }

    /// <summary>Server error message (server to client).</summary>
    public sealed class ServerErrorMessage : Message
    {
        public string Reason { get; }

        public ServerErrorMessage(string transactionInfo, string reason)
            : base(MessageType.ServerError, transactionInfo)
        {
            Reason = reason ?? throw new ArgumentNullException(nameof(reason));
        }

        public override byte[] CborEncode()
        {
            return CBORObject.NewMap()
                .Add(Message.FieldName.Type, MessageTypeHelper.ToString(Type))
                .Add(Message.FieldName.TransactionInfo, TransactionInfo)
                .Add(FieldName.Reason, Reason)
                .EncodeToBytes();
        }

        public override bool Equals(object obj)
        {
            ServerErrorMessage other = obj as ServerErrorMessage;
            return other != null && base.Equals(other) && Reason == other.Reason;
        }

        public new static class FieldName
        {
            public const string Reason = "reason";
        }
    }
}
