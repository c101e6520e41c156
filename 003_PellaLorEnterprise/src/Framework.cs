/*
 * Static helpers: Hasish returns the Base64 text of the MD5 hash of a string's UTF-8 bytes,
 * AssemblyPath is the folder of the calling assembly's file, and InstallationPath is that folder's
 * parent.
 */
using System;
using System.Security.Cryptography;
using PellaLor.Enterprise.Debug;
using System.Text;
using PellaLor.Enterprise.Common;

namespace PellaLor.Enterprise
{
	/// <summary>
	/// Summary description for Framework.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	public sealed class Framework
	{
		public static string Hasish(string key)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			MD5CryptoServiceProvider hasher = new MD5CryptoServiceProvider();
			return Convert.ToBase64String(hasher.ComputeHash(encoding.GetBytes(key)));
		}

		public static string InstallationPath
		{
			// Called from here, AssemblyPath sees this assembly as its caller.
			get{ return System.IO.Directory.GetParent(AssemblyPath).FullName;}
		}

		public static string AssemblyPath
		{
			get{return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location);}
		}

	}
}
