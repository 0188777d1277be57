/*
 * Immutable gateway entry with id, address, protocol and weight, each mapped to a lower-case JSON
 * name and compared by value over all four properties.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct Gateway
    {
        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        [JsonPropertyName("protocol")]
        public string Protocol { get; }

        [JsonPropertyName("weight")]
        public int Weight { get; }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }

        private bool Equals(Gateway other)
        {
            // All four must match. Static string.Equals treats two null strings as equal, as in
            // default(Gateway).
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is Gateway && Equals((Gateway)obj);
        }

        public override int GetHashCode()
        {
            // The hash starts from Weight and folds in Protocol, Address and Id by multiplying by
            // 397 and XOR-ing, with null strings as 0 and unchecked wrap-around. For example,
            // Weight 2 with all strings null gives 2*397*397*397 = 125141546.
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                var hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
                // ReSharper restore NonReadonlyMemberInGetHashCode
            }
        }

        /// <summary>
        /// == and != delegate to the private Equals, so they agree with Equals(object).
        /// </summary>
        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
