using NorviTo.Shared.Interfaces;
using System;
using System.Text;
using System.Security.Cryptography;

namespace NorviTo.Droid
{
	public class Crypto : ICrypto
	{

		// -----------------------------------------------------------------
		// hashPassword()
		//
		// Uses the MD5 hash functionality built into .NET to return the MD5 hash
		// of a string that is passed in.
		// -----------------------------------------------------------------
		public string hashPassword(string rawPassword)
		{

			// Non-ASCII characters encode as '?'; a null password throws.
			MD5 md5 = MD5.Create();

			//Convert to a byte array and compute hash
			byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(rawPassword);
			byte[] hash = md5.ComputeHash(inputBytes);

			// Build up string by iterating through the byte array.
			var sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				// X2 pads each byte to two digits, e.g. 0x0A becomes "0A", so the lowercased
				// result is always 32 characters.
				sb.Append(hash[i].ToString("X2"));
			}

			// Get output string
			return sb.ToString().ToLower();
		}

	}
}
