using System.Diagnostics;

namespace CoreTuning
{
	// Left out of the build: fields only, with no MoveNext and no caller; CreateProfileAsync in
	// MainForm.ThreadProfiles.cs does the same job.
	public partial class MainForm
	{
		private partial struct ProfileCreationStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
		{
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
			public MainForm Owner;
			public string ProfileName;
			public int ThreadCount;
			public bool AcceptDisclaimer;
			private Process benchmarkProcess;
			private double vid;
			private int[] coreFrequencies;
			private double[] coreErrors;
			private double[] coreTargets;
			private ulong[] affinityMasks;
			private int groupFrequency;
			private int tolerance;
			private int coreIndex;
			private System.Runtime.CompilerServices.TaskAwaiter awaiter;
		} 
	}
}
