/*
 * States returned by IDownloader.GetJobStatus; Ready is zero and therefore the default value.
 */
namespace PellaLor.Enterprise.Interface.Updater
{
	public enum JobStatus
	{
		Ready,
		Downloading,
		Error,
		Cancelled,
		Validating
	}
}
