/*
 * Encrypts a string with AES-256 in CBC mode with PKCS7 padding, using a fixed key and IV taken
 * from UTF-8 constants, and returns the ciphertext as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace weldaVo.Work.Tools
{
    /// <summary>
    /// AES Encryption
    /// </summary>
    public static class AesEncryption
	{
		/// <summary>
		/// Security key
		/// </summary>
		private const string AES_KEY = "REPLACE_WITH_32_BYTE_AES_KEY_XXX";

		/// <summary>
		/// IV
		/// </summary>
		private const string AES_IV = "REPLACE_16B_IV__";

		/// <summary>
		/// Encrypt
		/// </summary>
		/// <param name="message">Source 
		/// text</param>
		/// <returns>encrypted 
		/// text</returns>
		public static string? Encrypt(string? message)
		{
			AesCryptoServiceProvider encryptDecryptProvider = new AesCryptoServiceProvider();
			encryptDecryptProvider.BlockSize = 128;
			encryptDecryptProvider.KeySize = 256;
			// The UTF-8 bytes of the IV must number exactly 16 to match the 128-bit block, and
			// those of the key 32 for the 256-bit key size, or these setters throw.
			encryptDecryptProvider.IV = Encoding.UTF8.GetBytes(AES_IV);
			encryptDecryptProvider.Key = Encoding.UTF8.GetBytes(AES_KEY);
			encryptDecryptProvider.Mode = CipherMode.CBC;
			encryptDecryptProvider.Padding = PaddingMode.PKCS7;

			var messageBytes = Encoding.UTF8.GetBytes(message);
			using (var encryptor = encryptDecryptProvider.CreateEncryptor())
			{
				return Convert.ToBase64String(encryptor.TransformFinalBlock(messageBytes, 0, messageBytes.Length));
			}
		}
	}
}
