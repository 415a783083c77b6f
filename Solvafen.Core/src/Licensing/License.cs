/*
 * Reads and writes signed license strings shaped PLIC1.payload.signature, where both parts are
 * unpadded base64url and the signature is Ed25519 over the raw payload bytes. Sign builds such a
 * string from JSON. Verify splits it, checks the signature before parsing any JSON, then maps the
 * fields into a LicenseInfo and lowers its status on a product, machine or expiry mismatch.
 * LicenseInfo turns that status into the tier callers get.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Solvafen.Core.Licensing;

public sealed record LicenseInfo(
	LicenseStatus Status,
	string LicenseId = "",
	string Email = "",
	int Seats = 0,
	bool IsTrial = false,
	DateTime? Expires = null,
	LicenseTier Granted = LicenseTier.Pro)
{
	public bool Usable => Status == LicenseStatus.Valid;

	/// <summary>
	/// Any status other than Valid yields Free, whatever tier was granted.
	/// </summary>
	public LicenseTier Tier => !Usable ? LicenseTier.Free : Granted;

	/// <summary>
	/// Rounds partial days up and clamps at zero: 1.2 days left gives 2 and a past expiry gives 0.
	/// With no expiry the result is null.
	/// </summary>
	public int? DaysLeft(DateTime nowUtc) =>
		Expires is { } e ? Math.Max(0, (int)Math.Ceiling((e - nowUtc).TotalDays)) : null;
}

public static class License
{
	public static byte[]? FromBase64Url(string s)
	{
		s = s.Replace('-', '+').Replace('_', '/');
		// Restores the padding that ToBase64Url strips: length 6 gets two '=' and length 7 gets
		// one. A remainder of 1 cannot encode whole bytes, so it is rejected.
		switch (s.Length % 4)
		{
			case 2: s += "=="; break;
			case 3: s += "="; break;
			case 1: return null;
		}

		try
		{
			return Convert.FromBase64String(s);
		}
		catch (FormatException)
		{
			return null;
		}
	}

	public static string ToBase64Url(byte[] b) =>
		Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	public static bool VerifySignature(byte[] publicKey, byte[] message, byte[] signature)
	{
		// Ed25519 needs a 32-byte key and a 64-byte signature, so other sizes fail here rather
		// than inside the signer.
		if (publicKey.Length != 32 || signature.Length != 64)
		{
			return false;
		}

		try
		{
			Ed25519Signer verifier = new Ed25519Signer();
			verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
			verifier.BlockUpdate(message, 0, message.Length);
			return verifier.VerifySignature(signature);
		}
		catch (Exception)
		{
			return false;
		}
	}
	
	private static LicenseTier ParseTier(string s) => s switch
	{
		"" or "pro" => LicenseTier.Pro,
		"plus" => LicenseTier.Plus,
		_ => LicenseTier.Free, // unknown names default down to Free, never up to Pro
	};

	public static LicenseInfo Verify(string text, byte[] publicKey,
		long productId, string systemId, DateTime nowUtc)
	{
		string[] parts = text.Trim().Split('.');
		if (parts.Length != 3 || parts[0] != "PLIC1")
		{
			return new LicenseInfo(LicenseStatus.Unreadable);
		}

		byte[]? payloadBytes = FromBase64Url(parts[1]);
		byte[]? sig = FromBase64Url(parts[2]);
		if (payloadBytes is null || sig is null)
		{
			return new LicenseInfo(LicenseStatus.Unreadable);
		}

		// The signature covers the decoded payload bytes and is checked before any JSON parsing.
		if (!VerifySignature(publicKey, payloadBytes, sig))
		{
			return new LicenseInfo(LicenseStatus.BadSignature);
		}

		JsonElement p;
		try
		{
			p = JsonDocument.Parse(payloadBytes).RootElement;
		}
		catch (JsonException)
		{
			return new LicenseInfo(LicenseStatus.Unreadable);
		}

		if (p.ValueKind != JsonValueKind.Object)
		{
			return new LicenseInfo(LicenseStatus.Unreadable);
		}

		static string Str(JsonElement e, string name) =>
			e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
				? v.GetString() ?? ""
				: "";

		long prod = p.TryGetProperty("prod", out JsonElement pr) && pr.ValueKind == JsonValueKind.Number
			? pr.GetInt64() : -1;

		int seats = p.TryGetProperty("seats", out JsonElement se) && se.ValueKind == JsonValueKind.Number
			? se.GetInt32() : 0;

		bool isTrial = Str(p, "kind") == "trial";

		DateTime? expires = null;
		string expS = Str(p, "exp");
		if (expS.Length > 0)
		{
			// An exp that is present but unparseable makes the license Unreadable, and a time
			// without an offset is read as UTC.
			if (!DateTime.TryParse(expS, CultureInfo.InvariantCulture,
					DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime ex))
			{
				return new LicenseInfo(LicenseStatus.Unreadable);
			}

			expires = ex;
		}

		// Built as Valid so each check below only changes Status and keeps the parsed fields. The
		// checks run product, machine, then expiry, and the first failure wins; a missing prod is
		// -1.
		LicenseInfo info = new(LicenseStatus.Valid, Str(p, "lid"), Str(p, "email"), seats, isTrial, expires,
			ParseTier(Str(p, "tier")));

		if (prod != productId)
		{
			return info with { Status = LicenseStatus.WrongProduct };
		}

		// Only trials are tied to a system id.
		if (isTrial && Str(p, "sys") != systemId)
		{
			return info with { Status = LicenseStatus.WrongMachine };
		}

		// Expiry is inclusive: at exactly exp the license is Expired.
		if (expires is { } e2 && nowUtc >= e2)
		{
			return info with { Status = LicenseStatus.Expired };
		}

		return info;
	}

	public static string Sign(byte[] privateKey, string payloadJson)
	{
		byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
		Ed25519Signer signer = new Ed25519Signer();
		signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
		signer.BlockUpdate(payload, 0, payload.Length);
		// Signs the UTF-8 bytes of the JSON exactly as given, which are the same bytes Verify
		// checks.
		return "PLIC1." + ToBase64Url(payload) + "." + ToBase64Url(signer.GenerateSignature());
	}
}
