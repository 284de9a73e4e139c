namespace norlaLioTool
{
	internal static class Program
	{
		/// <summary>
		/// Set while an event migration runs, so the tool is not closed automatically meanwhile.
		/// </summary>
		public static bool AutoExitCancelled { get; set; }

		/// <summary>
		/// Einstiegspunkt des Tools
		/// </summary>
		[STAThread]
		static void Main()
		{
			ApplicationConfiguration.Initialize();
			Application.Run(new Office365SyncserviceTool());
		}
	}
}
