/*
 * Holds a credentials type and value that are set once by the constructor. ToString shows the type
 * but prints a fixed run of asterisks in place of the value.
 */
#nullable enable
namespace Peldera.SastCorrelationInfra.Model
{
    public class SastServerAuthenticationDetails
    {
        public SastServerAuthenticationDetails(string credentialsType, string credentialsValue)
        {
            Type = credentialsType;
            Value = credentialsValue;
        }

        public string? Type { get; }

        public string? Value { get; }

        public override string ToString()
        {
            return $"{nameof(Type)}={Type}, {nameof(Value)}=**********";
        }
    }
}
