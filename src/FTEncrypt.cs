/*
 * Turns comma-terminated decimal lists into byte arrays, compares byte arrays, and encrypts a
 * password through the native libccrs ft_encrypt.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Collections;
using System;
using System.Text;

namespace CCRSAppSvr {
	public class FTEncrypt
	{
		[DllImport("libccrs")]
		static extern int ft_encrypt([In, Out] byte[] pwd, [In, Out] byte[] encPwd);

		public static byte[] ToByteArray(string commaSepByteString) {
			ArrayList aList = new ArrayList();

			string pwString = new string(commaSepByteString.ToCharArray());

			// strip out the 1 single element and make it an array
			while (pwString.Length > 0) {
				// Every number, the last included, must end with a comma: "12,34," gives {12,34},
				// while "12,34" makes IndexOf return -1 and Substring throw. Values above 255 make
				// Convert.ToByte throw.
				string number = pwString.Substring(0, pwString.IndexOf(','));
				pwString = pwString.Remove(0, number.Length + 1);
				byte element = Convert.ToByte(number, 10);
				aList.Add(element);
			}

			byte[] bArray = new byte[aList.Count];
			for (int i = 0; i < bArray.Length; i++)
				bArray[i] = (byte)aList[i];
			return bArray;
		}

		public static bool Compare(byte[] pw1, byte[] pw2)
		{
			// eww, linear complexity
			if (pw1.Length != pw2.Length)
				return false;
			for (int i = 0; i < pw1.Length; i++)
				if (pw1[i] != pw2[i])
					return false;
			return true;
		}

		public static byte[] Encrypt(string pwd)
		{
			// The extra byte holds the NUL terminator written below. ft_encrypt fills the 8-byte
			// encPwd, and a zero return gives an empty array.
			byte[] pwdBytes = new byte[System.Text.Encoding.ASCII.GetByteCount(pwd.ToCharArray(), 0, pwd.Length) + 1];
			byte[] encPwd = new byte[8];
			System.Text.Encoding.ASCII.GetBytes(pwd, 0, pwd.Length, pwdBytes, 0);
			pwdBytes[pwdBytes.Length - 1] = 0;
			if (ft_encrypt(pwdBytes, encPwd) != 0)
				return encPwd;
			else
				return new byte[0];
		}

	}
}
