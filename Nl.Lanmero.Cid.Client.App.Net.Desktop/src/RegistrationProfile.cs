/// <summary>
/// Two enums in the global namespace, both numbered from 1, so a value of 0 matches no named
/// member.
/// </summary>
public enum RegistrationProfile
{
    CopyUziPassToMobile = 1,

    CopyUziPassToPass = 2,

    RegisterWithPersonalData = 3,

    RegisterWithUsername = 4,

    RegisterHSM = 5
}

public enum CertificateRegistrationProfile
{
    Mobile = 1,
    SmartCard = 2,
    Sam = 3,
    CopyUziPassToPassRenewal = 4,
    CopyUziPassToPass = 5,
}
