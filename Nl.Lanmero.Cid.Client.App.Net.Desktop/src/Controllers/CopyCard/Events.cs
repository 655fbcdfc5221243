/*
 * Event argument types for the copy-card workflow. Each success type copies fields from its relay
 * response into readonly fields, either from the response object or from explicit values. The
 * error type carries a code and description, and the personalisation success type carries nothing.
 */
using Nl.Lanmero.Cid.BlueX.CopyCard.Responses;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    using System;

    //START
    public class StartCopySucceededEventArgs : EventArgs
    {
        public readonly string UserId;
        public readonly string SessionId;
        public readonly string UniqueId;
        /// <summary>
        /// Copied as received from StartCopyResponse.IssuedAt, with no conversion.
        /// </summary>
        public readonly long IssuedAt;

        public StartCopySucceededEventArgs(string userId, string sessionId, string uniqueId, long issuedAt) : base()
        {
            UserId = userId;
            SessionId = sessionId;
            UniqueId = uniqueId;
            IssuedAt = issuedAt;
        }

        public StartCopySucceededEventArgs(StartCopyResponse response) : base()
        {
            UserId = response.UserId;
            SessionId = response.SessionId;
            UniqueId = response.UniqueId;
            IssuedAt = response.IssuedAt;
        }
    }

    //CONTINUE
    public class ContinueCopySucceededEventArgs : EventArgs
    {
        public readonly string UserId;
        public readonly string SessionId;

        public ContinueCopySucceededEventArgs(string userId, string sessionId) : base()
        {
            UserId = userId;
            SessionId = sessionId;
        }

        /// <summary>
        /// The controller uses this constructor; the explicit-value constructor sets the same
        /// fields from separate arguments.
        /// </summary>
        public ContinueCopySucceededEventArgs(ContinueCopyResponse response) : base()
        {
            UserId = response.UserId;
            SessionId = response.SessionId;
        }
    }

    //BLUEX
    public class BlueXWorkflowErrorEventArgs : EventArgs
    {
        public readonly string Code;
        /// <summary>
        /// Holds the error description, although the field name differs from the constructor
        /// parameter.
        /// </summary>
        public readonly string Error;

        public BlueXWorkflowErrorEventArgs(string code, string description) : base()
        {
            Code = code;
            Error = description;
        }
    }

    //GENERATE
    public class GenerateSucceededEventArgs : EventArgs
    {
        public readonly string UserId;
        public readonly string SessionId;
        /// <summary>
        /// Puk and Secret reach subscribers only through these fields; the controller's success log
        /// leaves them out.
        /// </summary>
        public readonly string Puk;
        public readonly string ReaderName;
        public readonly string Secret;

        public GenerateSucceededEventArgs(string userId, string sessionId, string puk, string readerName, string secret) : base()
        {
            UserId = userId;
            SessionId = sessionId;
            Puk = puk;
            ReaderName = readerName;
            Secret = secret;
        }

        public GenerateSucceededEventArgs(GenerateResponse response) : base()
        {
            UserId = response.UserId;
            SessionId = response.SessionId;
            Puk = response.Puk;
            ReaderName = response.ReaderName;
            Secret = response.Secret;
        }
    }

    /// <summary>
    /// Carries no data; raising it only signals that a StartPersonalisation response was
    /// successful.
    /// </summary>
    public class StartPersonalisationSucceededEventArgs : EventArgs
    {
        public StartPersonalisationSucceededEventArgs() : base()
        {
        }
    }
}
