using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// One item to sign; Data is base64 (a hash for the hash profile, a token for the token
    /// profiles).
    /// </summary>
    public class SignDataRequest
    {
        public SignDataRequest(Guid id, string data)
        {
            Id = id;
            Data = data;
        }

        public Guid Id { get; }

        public string Data { get; set; }

        /// <summary>
        /// What a token assembler keeps between Prepare and Assemble.
        /// </summary>
        internal IAssemblerState AssemblerState { get; set; }
    }

    /// <summary>
    /// The requests of one transaction, with the hash algorithm ("sha-1", "sha-256"), the profile
    /// and the options that choose the card certificate.
    /// </summary>
    public class SignDataRequestBag
    {
        public Dictionary<Guid, SignDataRequest> Content { get; } = new Dictionary<Guid, SignDataRequest>();

        public string HashAlgorithm { get; set; }

        public string Profile { get; set; }

        public RequestOptions RequestOptions { get; } = new RequestOptions();

        public void Add(SignDataRequest signDataRequest)
        {
            Content.Add(signDataRequest.Id, signDataRequest);
        }
    }

    /// <summary>
    /// The signature (or signed token) for one request.
    /// </summary>
    public class SignedData
    {
        public SignedData(Guid id, Guid signDataRequestId, string data)
        {
            Id = id;
            SignDataRequestId = signDataRequestId;
            Data = data;
        }

        public Guid Id { get; }

        public Guid SignDataRequestId { get; }

        public string Data { get; set; }
    }

    /// <summary>
    /// The results of one transaction, keyed by SignedData.Id.
    /// </summary>
    public class SignedDataBag : Dictionary<Guid, SignedData>
    {
        public SignedDataBag(Guid transactionId)
        {
            TransactionId = transactionId;
        }

        public SignedDataBag(Dictionary<Guid, SignedData> content, Guid transactionId)
            : base(content)
        {
            TransactionId = transactionId;
        }

        public Guid TransactionId { get; }

        public void Add(SignedData signedData)
        {
            Add(signedData.Id, signedData);
        }
    }
}
