using System.IO;
using System.Security.Cryptography;

namespace AldaNex.Enterprise.Connector.Crypto
{
	public class Aes256
	{
		/// <summary>
		/// Decrypts with the RijndaelManaged defaults, which are CBC mode with PKCS7 padding. The
		/// key and IV must be valid AES sizes, or the property setters throw. Text is decoded with
		/// StreamReader's default UTF-8 detection.
		/// </summary>
		public static string decryptStringFromBytes(byte[] cipherText, byte[] Key, byte[] IV)
		{
			// Check arguments.
			if (cipherText == null || cipherText.Length == 0)
			{
				// Empty arrays are rejected here as well, reported with the same exception type as
				// null.
				throw new System.ArgumentNullException("cipherText");
			}
			if (Key == null || Key.Length == 0)
			{
				throw new System.ArgumentNullException("Key");
			}
			if (IV == null || IV.Length == 0)
			{
				throw new System.ArgumentNullException("IV");
			}

			// Declare the RijndaelManaged object
			// used to decrypt the data.
			RijndaelManaged rijAlg = null;

			// Declare the string used to hold
			// the decrypted text.
			string plaintext = null;

			// Create a RijndaelManaged object
			// with the specified key and IV.
			try
			{
				rijAlg = new RijndaelManaged();
				rijAlg.Key = Key;
				rijAlg.IV = IV;

				// Create a decryptor to perform the stream transform.
				ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

				// Create the streams used for decryption.
				using (MemoryStream msDecrypt = new MemoryStream(cipherText))
				{
					// A wrong key or corrupted data usually surfaces here as a
					// CryptographicException when the padding is removed.
					using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
					{

						using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						{
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}
			finally
			{
				// Clear the RijndaelManaged object.
				if (rijAlg != null)
				{
					// Clears the key material whether or not decryption succeeded.
					rijAlg.Clear();
				}
			}

			return plaintext;
		}
	}
}
