/*
 * Download plug-in contract configured from XML: Download copies one file within a time limit,
 * while BeginDownload starts a batch whose returned Guid is polled through GetJobStatus.
 */
using System;
using System.Xml;

namespace PellaLor.Enterprise.Interface.Updater
{

	/// <summary>
	/// Summary description for IDownloader.
	/// </summary>
	public interface IDownloader : IDisposable
	{
		void Init(XmlNode config);
		void Download(string sourceFile, string destFile, TimeSpan maxTimeWait);
		
		Guid BeginDownload(string[] sourceFile, string[] destFile);
		JobStatus GetJobStatus(Guid jobId);	
	}
}
