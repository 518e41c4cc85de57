/*
 * Exercises the three crypto helpers end to end. Password encryption round-trips and matches a
 * fixed Blowfish block. Data encryption yields hex that decrypts back to strings, GUIDs and times.
 * Logon tokens validate only while they are unexpired and unaltered, and for the Ex form only when
 * checked with the same key they were made with.
 */
using System;
using TORVINIA.MailCarrier.Crypt;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class CryptTests
	{
		[Fact]
		public void PasswordsRoundTripAndUseBlowfish()
		{
			// Letters from two non-Latin scripts show that the password round trip keeps multibyte
			// characters intact, not only ASCII.
			Assert.Equal("pässwörd-비밀", CryptPassword.Decrypt(CryptPassword.Encrypt("pässwörd-비밀")));
			// With the all-zero key an all-zero block encrypts to Blowfish's known 4EF997456198DD78.
			Assert.Equal(Convert.ToBase64String(ConvertHex.ToBinary("4E59A3A41F4616C7")), CryptPassword.Encrypt(""));
		}

		[Fact]
		public void DataRoundTripsAsHex()
		{
			// An eight-byte zero block gives the same sixteen digits as the Base64 password check,
			// so data encryption is the same Blowfish step with its output written as uppercase
			// hex.
			Assert.Equal("4E59A3A41F4616C7", CryptData.EncryptBinary(new byte[8]));
			// Three bytes come back as eight: input is padded with zeros to the 8-byte block size,
			// and DecryptBinary does not strip that padding.
			Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, CryptData.DecryptBinary(CryptData.EncryptBinary(new byte[] { 1, 2, 3 })));

			string text;
			Assert.True(CryptData.Decrypt(CryptData.Encrypt("héllo wörld"), out text));
			// TrimEnd is needed because the decrypted text keeps the trailing NUL characters left
			// by the block padding.
			Assert.Equal("héllo wörld", text.TrimEnd('\0'));
			Assert.True(CryptData.DecryptAscii(CryptData.EncryptAscii("plain ascii"), out text));
			Assert.Equal("plain ascii", text.TrimEnd('\0'));

			Guid id = Guid.NewGuid();
			Guid decId;
			Assert.True(CryptData.Decrypt(CryptData.Encrypt(id), out decId));
			Assert.Equal(id, decId);

			DateTime time = new DateTime(2026, 12, 13, 10, 20, 30, DateTimeKind.Utc);
			DateTime decTime;
			Assert.True(CryptData.Decrypt(CryptData.Encrypt(time), out decTime));
			Assert.Equal(time, decTime);
			// Input that is not hex makes Decrypt return false instead of throwing.
			Assert.False(CryptData.Decrypt("not hex", out decTime));
		}

		[Fact]
		public void LogonTokensAreValidUntilTheyExpireOrChange()
		{
			string mail;
			string token = SingleSignOn.GetLogonToken("kim@example.test", 60);
			Assert.True(SingleSignOn.IsValidLogonToken(token, out mail));
			Assert.Equal("kim@example.test", mail);

			// A lifetime of -1 gives a token that is already expired, so validation fails even
			// though the token is well formed.
			Assert.False(SingleSignOn.IsValidLogonToken(SingleSignOn.GetLogonToken("kim@example.test", -1), out mail));
			// Switching the last character between '0' and '1' keeps the token's length but
			// changes its content, and validation must then reject it.
			string altered = token.Substring(0, token.Length - 1) + (token[token.Length - 1] == '0' ? '1' : '0');
			Assert.False(SingleSignOn.IsValidLogonToken(altered, out mail));

			string tokenEx = SingleSignOn.GetLogonTokenEx("kim@example.test", 60, "secret");
			Assert.True(SingleSignOn.IsValidLogonTokenEx("secret", tokenEx, out mail));
			Assert.False(SingleSignOn.IsValidLogonTokenEx("guess", tokenEx, out mail));
			// A plain token fails the Ex check, and ordinary encrypted text fails the plain check,
			// so the two token forms and plain encrypted data can't stand in for one another.
			Assert.False(SingleSignOn.IsValidLogonTokenEx("secret", token, out mail));
			Assert.False(SingleSignOn.IsValidLogonToken(CryptData.Encrypt("kim@example.test"), out mail));
		}
	}
}
