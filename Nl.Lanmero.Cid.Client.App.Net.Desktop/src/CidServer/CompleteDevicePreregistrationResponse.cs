/*
 * Response data holding an error code, submission id, username, registration code and domain-group
 * flag; success means an error code of zero.
 */
using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer;

public class CompleteDevicePreregistrationResponse
{
    public int ErrorCode { get; set; }

    public Guid SubmissionId { get; set; }

    public bool IsSuccess => ErrorCode == 0;
    public string
        Username { get; set; }

    public string
        RegistrationCode { get; set; }

    public bool
        HasDomainGroupMembership { get; set; }
}
