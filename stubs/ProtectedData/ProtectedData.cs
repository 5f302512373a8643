/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on non-Windows builds.
 * Only the members SifreKasasi calls: Protect, Unprotect and DataProtectionScope. Data is sealed
 * with AES-GCM under a random 256-bit key kept in a file on this machine (created on first use,
 * readable by its owner only); the scope is mixed into the key and the entropy is bound as
 * associated data, so data sealed under another scope or entropy, or altered, throws
 * CryptographicException as DPAPI does. Layout: nonce (12) | tag (16) | cipher text.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
	CurrentUser = 0,
	LocalMachine = 1
}

public static class ProtectedData
{
	private const int NonceBoyu = 12;
	private const int EtiketBoyu = 16;

	/// <summary>Key file; XMLAKTAR_PROTECTEDDATA_KEY overrides the default under the local application data folder.</summary>
	public static string AnahtarDosyasi =>
		Environment.GetEnvironmentVariable("XMLAKTAR_PROTECTEDDATA_KEY") is { Length: > 0 } yol
			? yol
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
				Environment.SpecialFolderOption.Create), "XmlAktar", "protecteddata.key");

	public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		ArgumentNullException.ThrowIfNull(userData);
		var sonuc = new byte[NonceBoyu + EtiketBoyu + userData.Length];
		var nonce = sonuc.AsSpan(0, NonceBoyu);
		RandomNumberGenerator.Fill(nonce);
		using var aes = new AesGcm(Anahtar(scope), EtiketBoyu);
		aes.Encrypt(nonce, userData, sonuc.AsSpan(NonceBoyu + EtiketBoyu), sonuc.AsSpan(NonceBoyu, EtiketBoyu), optionalEntropy);
		return sonuc;
	}

	public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		ArgumentNullException.ThrowIfNull(encryptedData);
		if (encryptedData.Length < NonceBoyu + EtiketBoyu)
			throw new CryptographicException("The data is invalid.");
		var acik = new byte[encryptedData.Length - NonceBoyu - EtiketBoyu];
		using var aes = new AesGcm(Anahtar(scope), EtiketBoyu);
		// A wrong key, scope, entropy or altered byte fails the tag check with a CryptographicException.
		aes.Decrypt(encryptedData.AsSpan(0, NonceBoyu), encryptedData.AsSpan(NonceBoyu + EtiketBoyu),
			encryptedData.AsSpan(NonceBoyu, EtiketBoyu), acik, optionalEntropy);
		return acik;
	}

	private static byte[] Anahtar(DataProtectionScope scope) =>
		HKDF.DeriveKey(HashAlgorithmName.SHA256, AnaAnahtar(), 32, info: [(byte)scope]);

	private static byte[] AnaAnahtar()
	{
		var dosya = AnahtarDosyasi;
		if (!File.Exists(dosya))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(dosya)!);
			try
			{
				// CreateNew: when two processes race, the loser reads the winner's key below.
				var ayar = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
				if (!OperatingSystem.IsWindows()) ayar.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
				using var akis = new FileStream(dosya, ayar);
				akis.Write(RandomNumberGenerator.GetBytes(32));
			}
			catch (IOException) when (File.Exists(dosya))
			{
			}
		}
		var anahtar = File.ReadAllBytes(dosya);
		if (anahtar.Length != 32)
			throw new CryptographicException("The protection key file is invalid: " + dosya);
		return anahtar;
	}
}
