using System.Security.Cryptography;
using Telmetra.Data.WebApi;
using Telmetra.Data;
using Telmetra.Lib;

namespace Telmetra.Backup
{
	// CryptoHelper
	// Handles common cryptography tasks

	class CryptoHelper
	{
		/// <summary>
		/// Holds no state, and the constructor does nothing.
		/// </summary>
		public CryptoHelper()
		{
		}
	}
}
