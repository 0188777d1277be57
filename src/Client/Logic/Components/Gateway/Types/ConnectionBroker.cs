/*
 * Immutable id-and-address pair with JSON names for both properties and value equality over the
 * two strings, usable in ==/!= comparisons and as a hash key.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct ConnectionBroker
    {
        public ConnectionBroker(string id, string address)
        {
            Id = id;
            Address = address;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}";
        }

        private bool Equals(ConnectionBroker other)
        {
            // Static string.Equals treats two null strings as equal, which covers
            // default(ConnectionBroker).
            return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is ConnectionBroker && Equals((ConnectionBroker)obj);
        }

        public override int GetHashCode()
        {
            // Null strings hash as 0, and unchecked lets the multiply by 397 wrap on overflow. For
            // example, an Address hash of 1 and an Id hash of 2 give (1*397)^2 = 399.
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                return ((Address != null ? Address.GetHashCode() : 0) * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                // ReSharper restore NonReadonlyMemberInGetHashCode
            }
        }

        public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
        {
            return !left.Equals(right);
        }
    }
}
