using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer
{
    /// <summary>
    ///     Request model for registering a certificate
    /// </summary>
    public class RegisterCertificateRequest
    {

        /// <summary>
        ///     Initializes a new instance of the <see cref="RegisterCertificateRequest" /> class.
        /// </summary>
        /// <param name="targetUserId"></param>
        /// <param name="profile"></param>
        /// <param name="countryCode"></param>
        public RegisterCertificateRequest(Guid targetUserId, CertificateRegistrationProfile profile,
            string countryCode)
        {
            UserId = targetUserId;
            Profile = profile;
            CountryCode = countryCode;
        }
        
        /// <summary>
        ///     Gets the user identifier.
        /// </summary>
        /// <value>
        ///     The user identifier.
        /// </value>
        public Guid UserId { get; }
        
        /// <summary>
        ///     Gets the profile.
        /// </summary>
        /// <value>
        ///     The profile.
        /// </value>
        public CertificateRegistrationProfile Profile { get; }
        
        /// <summary>
        ///     Gets the country code.
        /// </summary>
        /// <value>
        ///     The country code.
        /// </value>
        public string CountryCode { get; }
    }

    /// <summary>
    /// Parsed from both success and error bodies; ErrorCode defaults to 0 when absent, so a body
    /// without it counts as success.
    /// </summary>
    public class RegisterCertificateResponse
    {
        /// <summary>
        ///     Gets or sets the error code.
        /// </summary>
        /// <value>
        ///     The error code.
        /// </value>
        public int ErrorCode { get; set; }

        /// <summary>
        ///     Gets or sets the submission identifier.
        /// </summary>
        /// <value>
        ///     The submission identifier.
        /// </value>
        public Guid SubmissionId { get; set; }


        /// <summary>
        ///     Gets a value indicating whether this instance is success.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is success; otherwise, <c>false</c>.
        /// </value>
        public bool IsSuccess => ErrorCode == 0;

        /// <summary>
        ///     Gets or sets the username.
        /// </summary>
        /// <value>
        ///     The username.
        /// </value>
        public string Username { get; set; }

        /// <summary>
        ///     Gets or sets the registration code.
        /// </summary>
        /// <value>
        ///     The registration code.
        /// </value>
        public string RegistrationCode { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance has domain group membership.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has domain group membership; otherwise, <c>false</c>.
        /// </value>
        public bool HasDomainGroupMembership { get; set; }
    }

    /// <summary>
    ///     Request model for registering a user with an UZI pass
    /// </summary>
    public class RegisterUserWithUziRequest
    {


        /// <summary>
        ///     Initializes a new instance of the <see cref="RegisterUserWithUziRequest" /> class.
        /// </summary>
        /// <param name="birthDate"></param>
        public RegisterUserWithUziRequest(DateTime birthDate)
        {
            // Serialised as a date-only string, so the time part and the DateTimeKind of the input
            // are dropped; 1980-03-07 14:00 becomes "1980-03-07".
            BirthDate = birthDate.ToString("yyyy-MM-dd");
        }

        /// <summary>
        ///     Gets the birth date.
        /// </summary>
        /// <value>
        ///     The birth date.
        /// </value>
        public string BirthDate { get; }

        /// <summary>
        ///     Gets the profile.
        /// </summary>
        /// <value>
        ///     The profile.
        /// </value>
        public RegistrationProfile RegistrationProfile { get; } = RegistrationProfile.CopyUziPassToPass;
    }

    /// <summary>
    /// Same shape as RegisterCertificateResponse; a missing ErrorCode reads as 0 and so as success.
    /// </summary>
    public class RegisterUserWithUziResponse
    {
        /// <summary>
        ///     Gets or sets the error code.
        /// </summary>
        /// <value>
        ///     The error code.
        /// </value>
        public int ErrorCode { get; set; }

        /// <summary>
        ///     Gets or sets the submission identifier.
        /// </summary>
        /// <value>
        ///     The submission identifier.
        /// </value>
        public Guid SubmissionId { get; set; }


        /// <summary>
        ///     Gets a value indicating whether this instance is success.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is success; otherwise, <c>false</c>.
        /// </value>
        public bool IsSuccess => ErrorCode == 0;

        /// <summary>
        ///     Gets or sets the username.
        /// </summary>
        /// <value>
        ///     The username.
        /// </value>
        public string Username { get; set; }

        /// <summary>
        ///     Gets or sets the registration code.
        /// </summary>
        /// <value>
        ///     The registration code.
        /// </value>
        public string RegistrationCode { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance has domain group membership.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has domain group membership; otherwise, <c>false</c>.
        /// </value>
        public bool HasDomainGroupMembership { get; set; }
    }

    /// <summary>
    /// Credentials nested inside a Registration entry.
    /// </summary>
    public class Credentials
    {
        /// <summary>
        ///     Gets or sets the type.
        /// </summary>
        /// <value>
        ///     The type.
        /// </value>
        public CredentialsType Type { get; set; }

        /// <summary>
        ///     Gets or sets the username.
        /// </summary>
        /// <value>
        ///     The username.
        /// </value>
        public string Username { get; set; }

        /// <summary>
        ///     Gets or sets the registration code.
        /// </summary>
        /// <value>
        ///     The registration code.
        /// </value>
        public string RegistrationCode { get; set; }
    }

    /// <summary>
    /// One entry of the array returned by the registrations endpoint on success.
    /// </summary>
    public class Registration
    {
        /// <summary>
        ///     Gets or sets the credentials.
        /// </summary>
        /// <value>
        ///     The credentials.
        /// </value>
        public Credentials Credentials { get; set; }

        /// <summary>
        ///     Gets or sets the type of the storage.
        /// </summary>
        /// <value>
        ///     The type of the storage.
        /// </value>
        public StorageType StorageType { get; set; }

        /// <summary>
        ///     Gets or sets the origin.
        /// </summary>
        /// <value>
        ///     The origin.
        /// </value>
        public Origin Origin { get; set; }

        /// <summary>
        ///     Gets or sets the status.
        /// </summary>
        /// <value>
        ///     The status.
        /// </value>
        public RegistrationStatus Status { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance has domain group membership.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has domain group membership; otherwise, <c>false</c>.
        /// </value>
        public bool HasDomainGroupMembership { get; set; }
    }

    /// <summary>
    /// Built in two ways: filled from an error body, or wrapped by hand around a successful array,
    /// in which case ErrorCode stays 0 and SubmissionId stays empty.
    /// </summary>
    public class RetrieveCurrentUserRegistrationsResponse
    {
        /// <summary>
        /// A public field, not a property; it only takes part in JSON because the shared options
        /// set IncludeFields.
        /// </summary>
        public List<Registration> Registrations;

        /// <summary>
        ///     Gets or sets the error code.
        /// </summary>
        /// <value>
        ///     The error code.
        /// </value>
        public int ErrorCode { get; set; }

        /// <summary>
        ///     Gets or sets the submission identifier.
        /// </summary>
        /// <value>
        ///     The submission identifier.
        /// </value>
        public Guid SubmissionId { get; set; }


        /// <summary>
        ///     Gets a value indicating whether this instance is success.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is success; otherwise, <c>false</c>.
        /// </value>
        public bool IsSuccess => ErrorCode == 0;
    }


    /// <summary>
    /// Certificate details listed on the current user.
    /// </summary>
    public class UserCertificateInfo
    {
        /// <summary>
        ///     Gets or sets the Id.
        /// </summary>
        /// <value>
        ///     The Id.
        /// </value>
        public Guid Id { get; set; }

        /// <summary>
        ///     Gets or sets the type of the storage.
        /// </summary>
        /// <value>
        ///     The type of the storage.
        /// </value>
        public StorageType StorageType { get; set; }

        /// <summary>
        ///     Gets or sets the origin.
        /// </summary>
        /// <value>
        ///     The origin.
        /// </value>
        public Origin Origin { get; set; }
    }

    /// <summary>
    /// Parsed whatever the HTTP status; on an error body the user fields keep their defaults, such
    /// as an empty Guid for Id, so check IsSuccess before using them.
    /// </summary>
    public class RetrieveCurrentUserResponse
    {
        /// <summary>
        ///     Gets or sets the error code.
        /// </summary>
        /// <value>
        ///     The error code.
        /// </value>
        public int ErrorCode { get; set; }

        /// <summary>
        ///     Gets or sets the submission identifier.
        /// </summary>
        /// <value>
        ///     The submission identifier.
        /// </value>
        public Guid SubmissionId { get; set; }


        /// <summary>
        ///     Gets a value indicating whether this instance is success.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is success; otherwise, <c>false</c>.
        /// </value>
        public bool IsSuccess => ErrorCode == 0;

        /// <summary>
        ///     Gets or sets the user identifier.
        /// </summary>
        /// <value>
        ///     The user identifier.
        /// </value>
        public Guid Id { get; set; }

        /// <summary>
        ///     Gets or sets the username.
        /// </summary>
        /// <value>
        ///     The username.
        /// </value>
        public string Username { get; set; }

        /// <summary>
        ///     Gets or sets the first name.
        /// </summary>
        /// <value>
        ///     The first name.
        /// </value>
        public string FirstName { get; set; }

        /// <summary>
        ///     Gets or sets the last name.
        /// </summary>
        /// <value>
        ///     The last name.
        /// </value>
        public string LastName { get; set; }

        /// <summary>
        ///     Gets or sets the birth date.
        /// </summary>
        /// <value>
        ///     The birth date.
        /// </value>
        public DateTime BirthDate { get; set; }

        /// <summary>
        ///     Gets or sets the status.
        /// </summary>
        /// <value>
        ///     The status.
        /// </value>
        public UserStatus Status { get; set; }

        /// <summary>
        ///     Gets or sets the certificate information.
        /// </summary>
        /// <value>
        ///     The certificate information.
        /// </value>
        public IEnumerable<UserCertificateInfo> CertificateInfo { get; set; }
    }
}
