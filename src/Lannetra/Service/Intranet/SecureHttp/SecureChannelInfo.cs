/*
 * Data contract returned as JSON when a client opens a secure channel: the channel token, plus the
 * Base64 modulus and exponent of the RSA public key the client uses to encrypt its symmetric key.
 */
using System.Runtime.Serialization;

namespace Lannetra.Service.Intranet.SecureHttp
{
    [DataContract]
    public class SecureChannelInfo
    {
        internal SecureChannelInfo(string channelId, string publicKeyModulus, string publicKeyExponent)
        {
            ChannelId = channelId;
            PublicKeyModulus = publicKeyModulus;
            PublicKeyExponent = publicKeyExponent;
        }

        [DataMember]
        public string ChannelId { get; private set; }

        [DataMember]
        public string PublicKeyModulus { get; private set; }

        [DataMember]
        public string PublicKeyExponent { get; private set; }
    }
}
