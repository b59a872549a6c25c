/*
 * Holds the access_token field of a registry token response; Json.NET fills it through the public
 * setter. Equality and hashing use only AccessToken, and a null token hashes to 0.
 */
using System;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    public sealed class BearerTokenDto : IEquatable<BearerTokenDto>
    {
        private string _accessToken;

        /// <summary>
        /// Starts from an empty string rather than null, so a fallback instance still has a
        /// readable AccessToken.
        /// </summary>
        public BearerTokenDto() : this(string.Empty)
        {
        }

        public BearerTokenDto(string token)
        {
            AccessToken = token;
        }

        [JsonProperty("access_token")] public string AccessToken
        {
            get => _accessToken;
            set => _accessToken = value;
        }

        public bool Equals(BearerTokenDto other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return AccessToken == other.AccessToken;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return obj is BearerTokenDto other && Equals(other);
        }

        public override int GetHashCode()
        {
            return AccessToken != null ? AccessToken.GetHashCode() : 0;
        }
    }
}
