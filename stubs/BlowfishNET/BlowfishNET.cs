// Stand-in for the outside BlowfishNET library, which no package registry serves: only the
// members that Crypt/CryptDat.cs calls, handing the cipher itself on to BouncyCastle's Blowfish
// engine. Data lengths are whole 8-byte blocks (the callers pad with zeros).
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace BlowfishNET
{
	/// <summary>Blowfish in ECB mode.</summary>
	public class BlowfishECB
	{
		private readonly KeyParameter _key;

		public BlowfishECB(byte[] key, int ofs, int len)
		{
			_key = new KeyParameter(key, ofs, len);
		}

		public void Encrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
		{
			Run(new BlowfishEngine(), _key, true, dataIn, posIn, dataOut, posOut, count);
		}

		public void Decrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
		{
			Run(new BlowfishEngine(), _key, false, dataIn, posIn, dataOut, posOut, count);
		}

		internal static void Run(IBlockCipher cipher, ICipherParameters param, bool encrypt, byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
		{
			cipher.Init(encrypt, param);
			for (int i = 0; i + 8 <= count; i += 8)
				cipher.ProcessBlock(dataIn, posIn + i, dataOut, posOut + i);
		}
	}

	/// <summary>Blowfish in CBC mode with an all-zero IV.</summary>
	public class BlowfishCBC
	{
		private readonly ICipherParameters _param;

		public BlowfishCBC(byte[] key, int ofs, int len)
		{
			_param = new ParametersWithIV(new KeyParameter(key, ofs, len), new byte[8]);
		}

		public void Encrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
		{
			BlowfishECB.Run(new CbcBlockCipher(new BlowfishEngine()), _param, true, dataIn, posIn, dataOut, posOut, count);
		}

		public void Decrypt(byte[] dataIn, int posIn, byte[] dataOut, int posOut, int count)
		{
			BlowfishECB.Run(new CbcBlockCipher(new BlowfishEngine()), _param, false, dataIn, posIn, dataOut, posOut, count);
		}
	}
}
