using System.Runtime.CompilerServices;
using System.ServiceProcess;

[assembly: InternalsVisibleTo("Telmetra.Tests")]

namespace Telmetra.Service
{
	static class Program
	{
		/// <summary>
		/// Runs the service under the service control manager (mono-service under Mono).
		/// </summary>
		static void Main()
		{
			ServiceBase.Run(new TelmetraWinService());
		}
	}
}
