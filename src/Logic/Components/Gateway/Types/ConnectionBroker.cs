/*
 * Holds an immutable id and address pair, named "id" and "address" for JSON, with value equality
 * so that two instances holding the same strings compare and hash alike.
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

        /// <summary>
        /// Both fields use ordinal string comparison, and two null fields count as equal, so
        /// default instances match each other.
        /// </summary>
        private bool Equals(ConnectionBroker other)
        {
            return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ConnectionBroker))
            {
                return false;
            }

            return Equals((ConnectionBroker)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null field adds 0, so a default instance hashes to 0; unchecked lets the
                // multiply by 397 wrap instead of throwing when checked arithmetic is on.
                return ((Address != null ? Address.GetHashCode() : 0) * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
        {
            return left.Equals(right);
        }

        public static bool operator != (ConnectionBroker left, ConnectionBroker right)
        {
            return !left.Equals(right);
        }
    }
}
