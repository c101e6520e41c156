/*
 * Plug-in contract that is first configured from XML, then signs or checks signatures for a file
 * path or an XML node using a string key.
 */
using System;
using System.Xml;

namespace PellaLor.Enterprise.Interface.Updater
{

	/// <summary>
	/// Summary description for IValidator.
	/// </summary>
	public interface IValidator : IDisposable
	{
		void Init(XmlNode config);

		bool Validate(string filePath, string signature);
		bool Validate(XmlNode xml, string signature);

		string Sign(string filePath, string key);
		string Sign(XmlNode xml, string key);
	}
}
