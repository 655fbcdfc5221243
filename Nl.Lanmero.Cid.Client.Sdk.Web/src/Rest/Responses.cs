using System;
using System.Collections.Generic;
using System.Text.Json;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Web.Rest
{
    /// <summary>
    /// The signer server's JSON (camelCase on the wire), as far as the client reads it.
    /// </summary>
    internal class NonceInformationResponse
    {
        public Guid SessionId { get; set; }
        public string ApplicationName { get; set; }
        public bool Trusted { get; set; }
    }

    internal class TransactionResponse
    {
        public string Status { get; set; }
        public List<SignResultResponse> Results { get; set; }
    }

    internal class SignResultResponse
    {
        public Guid SignDataRequestId { get; set; }
        public bool Verified { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// One event of a session; Data is read into the type that Type names.
    /// </summary>
    internal class EventResponse
    {
        public long Sequence { get; set; }
        public string Type { get; set; }
        public JsonElement Data { get; set; }
    }

    internal enum EventResponseType
    {
        Unknown,
        TransactionSubmitted,
        TransactionCancelled,
        SessionClosed,
        SessionOpenCancelled
    }

    internal class TransactionSubmittedResponse
    {
        public Guid SessionId { get; set; }
        public Guid TransactionId { get; set; }
        public SignDataRequestBagResponse SignDataRequestBag { get; set; }
    }

    internal class SignDataRequestBagResponse
    {
        public string Profile { get; set; }
        public string HashAlgorithm { get; set; }
        public CertificateKeyUsageFilter CertificateKeyUsageFilter { get; set; }
        public List<SignDataRequestResponse> SignDataRequests { get; set; }
    }

    internal class SignDataRequestResponse
    {
        public Guid Id { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// TransactionCancelled, SessionClosed and SessionOpenCancelled: the reason is a name.
    /// </summary>
    internal class ReasonResponse
    {
        public Guid SessionId { get; set; }
        public Guid TransactionId { get; set; }
        public string Reason { get; set; }
    }
}
