/*
 * UZI card kinds; UnknownType is 0, the value of an unset field.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Helpers
{
    public enum UziCardType
    {
        UnknownType = 0,
        HealthcareProvider = 1,
        Employee = 2,
        UnnamedEmployee = 3,
        Server = 4
    }
}
