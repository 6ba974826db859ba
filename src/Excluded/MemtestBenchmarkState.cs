using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CoreTuning;

// Left out of the build: nothing in the program starts or names this state machine, and its
// other part (MoveNext and its fields) is not in the code.
public partial class MainForm
{
	private partial struct MemtestBenchmarkState : IAsyncStateMachine
	{
		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}
}
