namespace Telmetra.Service {
	partial class TelmetraWinService {
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Service component initialization
		/// </summary>
		/// <remarks>DO NOT modify this method contents with code editor. Use Visual Studio designer!</remarks>
		private void InitializeComponent()
		{
			// 
			// TelmetraWinService
			// 
			components = new System.ComponentModel.Container();

			this.AutoLog = true;
			this.CanHandlePowerEvent = true;
			this.CanHandleSessionChangeEvent = true;
			this.CanStop = true;
			this.CanPauseAndContinue = true;
			this.CanShutdown = true;
			this.ServiceName = "Telmetra";
		}
	}
}
