/*
 * Converts passwords, strings, byte arrays, times and GUIDs to reversible text with Blowfish, and
 * builds expiring logon tokens from them. CryptPassword pads Unicode bytes with zeros to a
 * multiple of 8, encrypts them in ECB mode and returns Base64. CryptData pads the same way,
 * encrypts in CBC mode with its own static key and returns uppercase hex made by ConvertHex. Its
 * typed Decrypt overloads all go through DecryptBinary and turn any exception into a false return
 * with a fallback value. SingleSignOn nests CryptData twice: it encrypts the expiry time, joins it
 * with the address and an MD5 digest using '|', and encrypts that whole string again.
 */
using System;
using BlowfishNET;
using System.Text;
using System.Security.Cryptography;

namespace TORVINIA.MailCarrier.Crypt {
/// <summary>
/// パスワード暗号化クラス
/// </summary>
public class CryptPassword {

	// 24-byte key (set the real key here)
	static byte[] _key = new byte[24];

	/// <summary>
	/// Undoes Encrypt with the same static key: Base64, then Blowfish ECB, then Unicode.
	/// Convert.FromBase64String throws FormatException on text that is not Base64, and nothing here
	/// catches it.
	/// </summary>
	public static string Decrypt(string encPassword)
	{
		// decode from base64
		byte[] encSrc = Convert.FromBase64String(encPassword);

		// decrypt
		byte[] decSrc = new byte[encSrc.Length];
		BlowfishECB bfECB = new BlowfishECB(_key, 0, _key.Length);
		bfECB.Decrypt(encSrc, 0, decSrc, 0, encSrc.Length);

		// convert to unicoded string
		string password = Encoding.Unicode.GetString(decSrc);
		// unpad 0x00
		int end = password.IndexOf('\0');
		// Encrypt always leaves at least one whole '\0' character after the text, so the first
		// '\0' marks the end. A password that itself contains '\0' comes back cut at that
		// character.
		if (end != -1) {
			// For example, "abc" decrypts to 8 bytes: 6 bytes of text and one '\0' character,
			// which is cut off here.
			password = password.Substring(0, end);
		}
		return password;
	}

	public static string Encrypt(string password)
	{
		// convert to character binary (unicode)
		byte[] srcBinary = Encoding.Unicode.GetBytes(password);
		// pad 0x00
		int padLen = (srcBinary.Length + 1 + 7) / 8 * 8;
		byte[] srcBuffer = new byte[padLen];
		// The bytes after the copied text must stay zero, because Decrypt finds the end of the
		// password at the first '\0'.
		Array.Clear(srcBuffer, 0, padLen);
		Array.Copy(srcBinary, srcBuffer, srcBinary.Length);

		// encrypt
		byte[] encSrc = new byte[padLen];
		Array.Clear(encSrc, 0, padLen);
		BlowfishECB bfECB = new BlowfishECB(_key, 0, _key.Length);
		bfECB.Encrypt(srcBuffer, 0, encSrc, 0, padLen);

		// convert to base64
		return Convert.ToBase64String(encSrc);
	}
}

/// <summary>
/// ByteArray <=> HexString 変換ユーティリティ
/// </summary>
public class ConvertHex {

	/// <summary>
	/// Only uppercase digits are produced, which matches the characters that HexToBin accepts.
	/// </summary>
	static char[] _hexTable = {
			'0', '1', '2', '3', '4', '5', '6', '7',
			'8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
	};

	/// <summary>
	/// Each byte becomes two characters, high nibble first; for example 0x3C gives "3C". Only the
	/// first length bytes are read, so length must not exceed source.Length.
	/// </summary>
	public static string ToHex(byte[] source, int length)
	{
		string output = "";
		for (int i = 0; i < length; i++) {
			output += _hexTable[(source[i] >> 4) & 15];
			output += _hexTable[source[i] & 15];
		}
		return output;
	}

	/// <summary>
	/// Reads the text as character pairs, so "3C" gives 0x3C. With an odd length, the last
	/// character is ignored because of the integer division.
	/// </summary>
	public static byte[] ToBinary(string hexStr)
	{
		byte[] output = new byte[hexStr.Length / 2];
		for (int i = 0; i < hexStr.Length / 2; i++) {
			output[i] = (byte) ((HexToBin(hexStr[i * 2]) << 4) | HexToBin(hexStr[i * 2 + 1]));
		}
		return output;
	}

	/// <summary>
	/// Any character outside 0-9 and A-F, lowercase letters included, maps to 0 without an error.
	/// Malformed hex therefore decodes to wrong bytes instead of throwing.
	/// </summary>
	private static int HexToBin(char a)
	{
		int a2 = 0;
		switch (a) {
		case '0': a2 = 0x0; break;
		case '1': a2 = 0x1; break;
		case '2': a2 = 0x2; break;
		case '3': a2 = 0x3; break;
		case '4': a2 = 0x4; break;
		case '5': a2 = 0x5; break;
		case '6': a2 = 0x6; break;
		case '7': a2 = 0x7; break;
		case '8': a2 = 0x8; break;
		case '9': a2 = 0x9; break;
		case 'A': a2 = 0xa; break;
		case 'B': a2 = 0xb; break;
		case 'C': a2 = 0xc; break;
		case 'D': a2 = 0xd; break;
		case 'E': a2 = 0xe; break;
		case 'F': a2 = 0xf; break;
		}
		return a2;
	}
}

/// <summary>
/// 簡易データ暗号化クラス
/// </summary>
public class CryptData {

	// 24-byte key (set the real key here)
	static byte[] _key = new byte[24];

	/// <summary>
	/// Zero padding adds no extra block: 8 bytes stay 8 and 9 become 16. The original length is not
	/// stored, so a decrypt returns the padding too.
	/// </summary>
	public static string EncryptBinary(byte[] source)
	{
		// pad 0x00
		int padLen = (source.Length + 7) / 8 * 8;
		byte[] srcBuffer = new byte[padLen];
		Array.Clear(srcBuffer, 0, padLen);
		Array.Copy(source, srcBuffer, source.Length);

		// encrypt (IV is array of zero)
		byte[] encSrc = new byte[padLen];
		Array.Clear(encSrc, 0, padLen);
		BlowfishCBC bfCBC = new BlowfishCBC(_key, 0, _key.Length);
		bfCBC.Encrypt(srcBuffer, 0, encSrc, 0, padLen);

		// convert byte array to hex string
		return ConvertHex.ToHex(encSrc, padLen);
	}

	/// <summary>
	/// Returns every decrypted byte, trailing padding zeros included. Each caller has to cope with
	/// those zeros.
	/// </summary>
	public static byte[] DecryptBinary(string encSrc)
	{
		// convert to byte array
		byte[] bytes = ConvertHex.ToBinary(encSrc);

		// decrypt (IV is array of zero)
		byte[] decSrc = new byte[bytes.Length];
		BlowfishCBC bfCBC = new BlowfishCBC(_key, 0, _key.Length);
		bfCBC.Decrypt(bytes, 0, decSrc, 0, bytes.Length);

		return decSrc;
	}

	public static string Encrypt(string str)
	{
		// convert to unicode
		byte[] srcBinary = Encoding.Unicode.GetBytes(str);
		return EncryptBinary(srcBinary);
	}

	public static string EncryptAscii(string str)
	{
		// convert to ascii
		byte[] srcBinary = Encoding.ASCII.GetBytes(str);
		return EncryptBinary(srcBinary);
	}

	/// <summary>
	/// Unlike CryptPassword.Decrypt, trailing '\0' characters from the padding are kept in decStr.
	/// If anything throws, decStr is "" and the result is false.
	/// </summary>
	public static bool Decrypt(string encStr, out string decStr)
	{
		bool result = false;
		try {
			byte[] decSrc = DecryptBinary(encStr);
			// convert to unicoded string
			decStr = Encoding.Unicode.GetString(decSrc);
			result = true;
		} catch {
			decStr = "";
		}
		return result;
	}

	/// <summary>
	/// Same as Decrypt, but bytes are read as ASCII, so trailing padding appears as '\0'
	/// characters.
	/// </summary>
	public static bool DecryptAscii(string encStr, out string decStr)
	{
		bool result = false;
		try {
			byte[] decSrc = DecryptBinary(encStr);
			// convert to ascii string
			decStr = Encoding.ASCII.GetString(decSrc);
			result = true;
		} catch {
			decStr = "";
		}
		return result;
	}

	public static string Encrypt(DateTime time)
	{
		// DateTime.ToBinary packs the ticks and the Kind into 8 bytes. That is exactly one
		// Blowfish block, so no padding is added.
		byte[] srcBinary = BitConverter.GetBytes(time.ToBinary());
		return EncryptBinary(srcBinary);
	}

	public static bool Decrypt(string encStr, out DateTime decTime)
	{
		bool result = false;
		try {
			byte[] decSrc = DecryptBinary(encStr);
			// Only the first 8 bytes are read. On failure the out value is 1900-01-01.
			decTime = DateTime.FromBinary(BitConverter.ToInt64(decSrc, 0));
			result = true;
		} catch {
			decTime = new DateTime(1900,1,1);
		}
		return result;
	}

	public static string Encrypt(Guid id)
	{
		// A Guid is 16 bytes, which is two blocks with no padding.
		return EncryptBinary(id.ToByteArray());
	}

	public static bool Decrypt(string encStr, out Guid id)
	{
		bool result = false;
		try {
			byte[] decSrc = DecryptBinary(encStr);
			// new Guid(byte[]) requires exactly 16 bytes. Hex of any other decoded length throws,
			// and the method returns false with Guid.Empty.
			id = new Guid(decSrc);
			result = true;
		} catch {
			id = Guid.Empty;
		}
		return result;
	}

	public static string Encrypt4PSX(DateTime keyTime, DateTime expireTime)
	{
		// The date is encrypted only when expireTime is exactly keyTime plus 746354 seconds. Any
		// other pair returns the fixed string below.
		if (keyTime.AddSeconds(746354) == expireTime) {
			// Builds 24 bytes: eight 0xa0 bytes, then the 8 bytes of the OLE Automation date, then
			// those same bytes in reverse order.
			byte[] srcBinary = new byte[24];
			byte[] srcTemp = BitConverter.GetBytes(expireTime.ToOADate());
			for (int i = 0; i < 8; i++) {
				srcBinary[i] = 0xa0;
				srcBinary[8 + i] = srcTemp[i];
				srcBinary[16 + i] = srcTemp[7 - i];
			}
			return EncryptBinary(srcBinary);
		} else {
			// 異常値が入ってきたとき用
			return "CD7D44C47872F2920990D306F86691172DF018501E9BFEBD";
		}
	}

	public static string Encrypt4FileupX(DateTime keyTime, DateTime expireTime)
	{
		// Encrypts the date only when expireTime is exactly keyTime plus 975467 seconds. It uses a
		// local 16-byte key instead of _key.
		if (keyTime.AddSeconds(975467) == expireTime) {
			byte[] srcTemp = BitConverter.GetBytes(expireTime.ToOADate());
			// 16-byte key (set the real key here)
			byte[] _fileupKey = new byte[16];
			// pad 0x00
			int padLen = (srcTemp.Length + 7) / 8 * 8;
			byte[] srcBuffer = new byte[padLen];
			Array.Clear(srcBuffer, 0, padLen);
			Array.Copy(srcTemp, srcBuffer, srcTemp.Length);

			// encrypt (IV is array of zero)
			byte[] encSrc = new byte[padLen];
			Array.Clear(encSrc, 0, padLen);
			BlowfishCBC bfCBC = new BlowfishCBC(_fileupKey, 0, _fileupKey.Length);
			bfCBC.Encrypt(srcBuffer, 0, encSrc, 0, padLen);

			// convert byte array to hex string
			return ConvertHex.ToHex(encSrc, padLen);
		} else {
			// 異常値が入ってきたとき用
			return "A8AF194194E156DC";
		}
	}
}

/// <summary>
/// ダウンロード認証ワンスオンリー
/// </summary>
public class SingleSignOn {

	public static string GetLogonToken(
		string mailAddress,
		int availSec)
	{
		// The encrypted time is hex and contains no '|', so the first '|' always ends the time
		// field.
		string srcStr = CryptData.Encrypt(DateTime.Now.AddSeconds(availSec)) + "|" + mailAddress;

		MD5 md5 = MD5.Create();
		// ASCII turns non-ASCII address characters into '?'. Validation hashes the same way, so
		// digests still match.
		byte[] srcBinary = Encoding.ASCII.GetBytes(srcStr);
		byte[] md5Bin = md5.ComputeHash(srcBinary);

		// The token is the Unicode string "time|address|md5hex", encrypted again into hex.
		return CryptData.Encrypt(srcStr + "|" + ConvertHex.ToHex(md5Bin, md5Bin.Length));
	}

	public static bool IsValidLogonToken(string encToken, out string mailAddress)
	{
		bool result = false;
		mailAddress = "";
		string decToken;

		if (CryptData.Decrypt(encToken, out decToken)) {
			string[] token = decToken.Split('|');
			if (token.Length < 3) {
				return result;
			}
			string encTime = token[0];
			mailAddress = token[1];
			string md5test = token[2];
			// ZERO PADなしの場合、MD5ハッシュだけstringでは\0が入ってしまう対策
			int pos = md5test.IndexOf('\0', 0);
			if (pos > 0) {
				md5test = md5test.Substring(0, pos);
			}

			MD5 md5 = MD5.Create();
			byte[] srcBinary = Encoding.ASCII.GetBytes(encTime + "|" + mailAddress);
			byte[] md5Bin = md5.ComputeHash(srcBinary);
			DateTime expire;
			// Checks in order: the recomputed digest must match, the time must decrypt, and the
			// expiry must be later than local DateTime.Now.
			if (ConvertHex.ToHex(md5Bin, md5Bin.Length) == md5test && CryptData.Decrypt(encTime, out expire) && expire > DateTime.Now) {
				result = true;
			}
		}
		return result;
	}

	public static string GetLogonTokenEx(
		string mailAddress,
		int availSec,
		string password)
	{
		// Same layout as GetLogonToken, but the password is a third field and is also covered by
		// the digest.
		string encTime = CryptData.Encrypt(DateTime.Now.AddSeconds(availSec));
		string srcStr = encTime + "|" + mailAddress + "|" + password;

		MD5 md5 = MD5.Create();
		byte[] srcBinary = Encoding.ASCII.GetBytes(srcStr);
		byte[] md5Bin = md5.ComputeHash(srcBinary);

		return CryptData.Encrypt(srcStr + "|" + ConvertHex.ToHex(md5Bin, md5Bin.Length));
	}

	public static bool IsValidLogonTokenEx(
		string password,
		string encToken,
		out string mailAddress)
	{
		bool result = false;
		mailAddress = "";
		string decToken;

		if (CryptData.Decrypt(encToken, out decToken)) {
			string[] token = decToken.Split('|');
			if (token.Length < 4) {
				return result;
			}
			string encTime = token[0];
			mailAddress = token[1];
			string pass = token[2];
			string md5test = token[3];
			// ZERO PADなしの場合、MD5ハッシュだけstringでは\0が入ってしまう対策
			int pos = md5test.IndexOf('\0', 0);
			if (pos > 0) {
				md5test = md5test.Substring(0, pos);
			}

			MD5 md5 = MD5.Create();
			byte[] srcBinary = Encoding.ASCII.GetBytes(encTime + "|" + mailAddress + "|" + password);
			byte[] md5Bin = md5.ComputeHash(srcBinary);
			DateTime expire;
			// Besides the digest and the expiry, the password carried in the token must equal the
			// one supplied.
			if (ConvertHex.ToHex(md5Bin, md5Bin.Length) == md5test && pass == password && CryptData.Decrypt(encTime, out expire) && expire > DateTime.Now) {
				result = true;
			}
		}
		return result;
	}
}
}
