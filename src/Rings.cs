/*
 * Encodes and decodes text with DES under one key given to the constructor. Encrypt turns UTF-8
 * bytes into Base64 through Transform, and Decrypt undoes both steps. Each Transform call builds
 * and disposes its own DES object. The record kinds follow.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Rings
{
	/// <summary>
	/// 密码的编码：DES(CBC，密钥兼作初始向量)，结果为Base64文本。
	/// 同样的输入总是得到同样的文本，所以编码后的密码可以直接在SQL里比较。
	/// </summary>
	public class ClassEncrypt
	{
		private byte[] keyBytes;

		public ClassEncrypt(string key)
		{
			// The ASCII key bytes serve as both DES key and initial vector, so the key text needs
			// eight bytes for Transform to work.
			keyBytes = Encoding.ASCII.GetBytes(key);
		}

		public string Encrypt(string text)
		{
			return Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(text), true));
		}

		public string Decrypt(string text)
		{
			return Encoding.UTF8.GetString(Transform(Convert.FromBase64String(text), false));
		}

		private byte[] Transform(byte[] input, bool encrypting)
		{
			using (DES des = DES.Create())
			using (ICryptoTransform transform = encrypting ? des.CreateEncryptor(keyBytes, keyBytes) : des.CreateDecryptor(keyBytes, keyBytes))
				return transform.TransformFinalBlock(input, 0, input.Length);
		}
	}
}

namespace Rings.Sam
{
	/// <summary>
	/// 单据类型。SaveMedicalRecord比较Clinic等写法，CancelRecord等比较全大写的写法，两种都需要。
	/// </summary>
	public enum RecordType
	{
		Clinic,
		Emergency,
		Hospital,
		Health,
		CLINIC,
		EMERGENCY,
		HOSPITAL,
		HEALTH,
		MISCELLANEOUS,
		NURSE
	}
}
