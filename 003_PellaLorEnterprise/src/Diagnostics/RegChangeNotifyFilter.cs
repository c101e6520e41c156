using System;
using Microsoft.Win32;

namespace PellaLor.Enterprise.Diagnostics
{
	/// <summary>
	/// Flags that describe the type of registry change being watched for.
	/// </summary>
	[Flags]
	public enum RegChangeNotifyFilter
	{
		/// <summary>
		/// Notify the caller if a subkey is added or deleted.
		/// </summary>
		Key = 1,
		/// <summary>
		/// Notify the caller of changes to the attributes of the key,
		/// such as the security descriptor information.
		/// </summary>
		Attribute = 2,
		/// <summary>
		/// Notify the caller of changes to the value of the key. This can
		/// include adding or deleting values, or changing an existing value.
		/// </summary>
		Value = 4,
		/// <summary>
		/// Notify the caller of changes to the security descriptor of the key.
		/// </summary>
		Security = 8
	}
}
