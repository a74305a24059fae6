/*
 * Describes one gateway endpoint as an immutable id, address, protocol and integer weight, each
 * named for JSON, with value equality over all four members so that equal instances compare and
 * hash alike.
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
            // The integer check comes first, so instances with different weights never reach the
            // string comparisons; strings compare ordinally and two nulls are equal.
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Gateway))
            {
                return false;
            }

            return Equals((Gateway)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each member is folded into the running value by multiplying by 397 and then
                // XORing; null strings add 0, so a default instance with weight 0 hashes to 0.
                var hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Both operators pass the struct to the private typed Equals overload, which needs no
        /// boxing.
        /// </summary>
        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }

        public static bool operator != (Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
