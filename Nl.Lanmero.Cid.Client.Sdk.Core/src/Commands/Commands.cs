/*
 * Each command bundles its arguments with the handler that runs it, and Execute passes the command
 * itself to that handler as its concrete type. The classes fall into three groups: session calls,
 * events from the service proxy, and signing transactions. The commands differ in where their ids
 * come from. The open-session commands reuse the invocation id as the session id. Pin-check, close
 * and sign take an existing session id and get a fresh invocation id each. Event commands take
 * both ids from their caller.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    /// <summary>
    /// A command carries its arguments and the handler that runs it; Execute calls the handler
    /// with the command itself.
    /// </summary>
    internal abstract class CommandBase<TCommand> : ICommand where TCommand : CommandBase<TCommand>
    {
        /// <summary>
        /// The handler is typed for the concrete command, so it reads that subclass's properties
        /// without casting.
        /// </summary>
        private readonly Action<TCommand> _handler;

        protected CommandBase(Guid sessionId, Guid invocationId, Action<TCommand> handler)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            _handler = handler;
        }

        public Guid SessionId { get; }

        /// <summary>
        /// Unlike SessionId, InvocationId has a setter and can be replaced after construction.
        /// </summary>
        public Guid InvocationId { get; set; }

        public void Execute()
        {
            // The cast holds because each subclass names itself as TCommand; a subclass that
            // declared a different TCommand would throw InvalidCastException here.
            _handler((TCommand)this);
        }
    }

    #region Session calls

    /// <summary>
    /// A new session takes the invocation id as its id, so the id OpenDetached returns is the
    /// session id.
    /// </summary>
    internal class OpenDetachedSessionCommand : CommandBase<OpenDetachedSessionCommand>
    {
        public OpenDetachedSessionCommand(Guid invocationId, Action<OpenDetachedSessionCommand> handler, string ura)
            : base(invocationId, invocationId, handler)
        {
            Ura = ura;
        }

        public string Ura { get; }
    }

    /// <summary>
    /// A new session takes the invocation id as its id, so the id OpenAttached returns is the
    /// session id that Close and CheckPin are given.
    /// </summary>
    internal class OpenAttachedSessionCommand : CommandBase<OpenAttachedSessionCommand>
    {
        /// <summary>
        /// Opens a session with a PIN; the certificate constructor below is the alternative, and
        /// whichever one is used leaves the other property null.
        /// </summary>
        public OpenAttachedSessionCommand(Guid invocationId, SecureString pin, Action<OpenAttachedSessionCommand> handler)
            : base(invocationId, invocationId, handler)
        {
            Pin = pin;
        }

        public OpenAttachedSessionCommand(Guid invocationId, X509Certificate2 certificate, Action<OpenAttachedSessionCommand> handler)
            : base(invocationId, invocationId, handler)
        {
            Certificate = certificate;
        }

        public SecureString Pin { get; }

        public X509Certificate2 Certificate { get; }
    }

    internal class PinCheckedSessionCommand : CommandBase<PinCheckedSessionCommand>
    {
        /// <summary>
        /// Checks a PIN on an existing session; the fresh invocation id tells this call apart from
        /// others on the same session.
        /// </summary>
        public PinCheckedSessionCommand(Guid sessionId, SecureString pin, Action<PinCheckedSessionCommand> handler)
            : base(sessionId, Guid.NewGuid(), handler)
        {
            Pin = pin;
        }

        public SecureString Pin { get; }
    }

    internal class CloseSessionCommand : CommandBase<CloseSessionCommand>
    {
        /// <summary>
        /// Closes an existing session under a fresh invocation id; the reason keeps its internal
        /// Types value, with no conversion.
        /// </summary>
        public CloseSessionCommand(Guid sessionId, Action<CloseSessionCommand> handler, Types.SessionClosedReason sessionClosedReason)
            : base(sessionId, Guid.NewGuid(), handler)
        {
            SessionClosedReason = sessionClosedReason;
        }

        public Types.SessionClosedReason SessionClosedReason { get; }
    }

    #endregion

    #region Proxy events

    internal class SessionClosedEventCommand : CommandBase<SessionClosedEventCommand>
    {
        public SessionClosedEventCommand(Guid sessionId, Guid invocationId, Types.SessionClosedReason reason, Action<SessionClosedEventCommand> handler)
            : base(sessionId, invocationId, handler)
        {
            // OutputConverter maps the internal reason to the public SessionClosedReason, so
            // handlers only see the external type.
            Reason = OutputConverter.ToExternal(reason);
        }

        public SessionClosedReason Reason { get; }
    }

    internal class SessionOpenCancelledEventCommand : CommandBase<SessionOpenCancelledEventCommand>
    {
        public SessionOpenCancelledEventCommand(Guid sessionId, Guid invocationId, Types.SessionOpenCancelledReason reason, Action<SessionOpenCancelledEventCommand> handler)
            : base(sessionId, invocationId, handler)
        {
            // The cancel reason is likewise converted to its public enum before handlers see it.
            Reason = OutputConverter.ToExternal(reason);
        }

        public SessionOpenCancelledReason Reason { get; }
    }

    internal class SessionInitializedEventCommand : CommandBase<SessionInitializedEventCommand>
    {
        /// <summary>
        /// Both ids come from the caller, so the event carries the ids of the call it answers.
        /// </summary>
        public SessionInitializedEventCommand(Guid sessionId, Guid invocationId, string nonce, DateTime serverDateTime, Action<SessionInitializedEventCommand> handler)
            : base(sessionId, invocationId, handler)
        {
            Nonce = nonce;
            ServerDateTime = serverDateTime;
        }

        public string Nonce { get; }

        public DateTime ServerDateTime { get; }
    }

    internal class SessionSignedEventCommand : CommandBase<SessionSignedEventCommand>
    {
        public SessionSignedEventCommand(Guid sessionId, Guid invocationId, string nonce, DateTime serverDateTime, Action<SessionSignedEventCommand> handler)
            : base(sessionId, invocationId, handler)
        {
            Nonce = nonce;
        }

        public string Nonce { get; }
    }

    internal class SessionOpenedEventCommand : CommandBase<SessionOpenedEventCommand>
    {
        /// <summary>
        /// The chain list, the identity dictionary and the proxy are stored by reference, so
        /// changes the caller makes to them afterwards are visible to the handler.
        /// </summary>
        public SessionOpenedEventCommand(Guid sessionId, Guid invocationId, Types.SecureElement secureElement, List<string> signerCertificateChain, Dictionary<string, string> identityData, Action<SessionOpenedEventCommand> handler, IServiceProxy serviceProxy)
            : base(sessionId, invocationId, handler)
        {
            SecureElement = secureElement;
            SignerCertificateChain = signerCertificateChain;
            IdentityData = identityData;
            ServiceProxy = serviceProxy;
        }

        public Types.SecureElement SecureElement { get; }

        public List<string> SignerCertificateChain { get; }

        public Dictionary<string, string> IdentityData { get; }

        public IServiceProxy ServiceProxy { get; }
    }

    internal class PinCheckedEventCommand : CommandBase<PinCheckedEventCommand>
    {
        /// <summary>
        /// Verified carries the outcome of a PIN check on the given session.
        /// </summary>
        public PinCheckedEventCommand(Guid sessionId, Guid invocationId, bool verified, Action<PinCheckedEventCommand> handler)
            : base(sessionId, invocationId, handler)
        {
            Verified = verified;
        }

        public bool Verified { get; }
    }

    #endregion

    #region Transactions

    internal class SignCommand : CommandBase<SignCommand>
    {
        /// <summary>
        /// Signs a request bag within an open session; the transaction id comes from the caller,
        /// while the invocation id is new for each command.
        /// </summary>
        public SignCommand(Guid sessionId, Guid transactionId, SignDataRequestBag signDataRequestBag, Action<SignCommand> handler)
            : base(sessionId, Guid.NewGuid(), handler)
        {
            TransactionId = transactionId;
            SignDataRequestBag = signDataRequestBag;
        }

        public Guid TransactionId { get; }

        public SignDataRequestBag SignDataRequestBag { get; }
    }

    internal class TransactionFinishedEventCommand : CommandBase<TransactionFinishedEventCommand>
    {
        /// <summary>
        /// The signed bag is kept as the internal Types.SignedDataBag, without passing through
        /// OutputConverter.
        /// </summary>
        public TransactionFinishedEventCommand(Guid sessionId, Guid invocationId, Guid transactionId, Types.SignedDataBag signedDataBag, Action<TransactionFinishedEventCommand> handler)
            : base(sessionId, invocationId, handler)
        {
            TransactionId = transactionId;
            SignedDataBag = signedDataBag;
        }

        public Guid TransactionId { get; }

        public Types.SignedDataBag SignedDataBag { get; }
    }

    internal class TransactionCancelledEventCommand : CommandBase<TransactionCancelledEventCommand>
    {
        /// <summary>
        /// The reason is stored as passed, with no conversion step, unlike the session event
        /// reasons.
        /// </summary>
        public TransactionCancelledEventCommand(Guid sessionId, Guid invocationId, Guid transactionId, TransactionCancelledReason reason, Action<TransactionCancelledEventCommand> handler)
            : base(sessionId, invocationId, handler)
        {
            TransactionId = transactionId;
            Reason = reason;
        }

        public Guid TransactionId { get; }

        public TransactionCancelledReason Reason { get; }
    }

    #endregion
}
