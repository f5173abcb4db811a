/*
 * Named states with implicit values, from None at zero to Terminated at seven.
 */
using Telmetra;
using Telmetra.Data;
namespace Telmetra.Lib
{
	public enum UploadManagerStates
	{
		/// <summary>
		/// Default value of the enum, distinct from Idle.
		/// </summary>
		None,
		Idle,
		Connecting,
		Reconnecting,
		Authenticating,
		Uploading,
		Error,
		Terminated,
	}
}
