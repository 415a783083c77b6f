/*
 * Provides two static 32-byte keys, the public-key length VerifySignature accepts.
 */
namespace Solvafen.Core.Licensing
{
	public static class LicenseKeys
	{
		public static readonly byte[] SigningPublicKey = new byte[32];
		public static readonly byte[] DiscoveryKey = new byte[32];
	}
}
