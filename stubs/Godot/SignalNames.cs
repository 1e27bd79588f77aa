// Stands for what Godot's source generator adds to the scripts that declare [Signal] delegates.
using Godot;

namespace Roguethief;

public partial class DiamondReceiver
{
	public class SignalName
	{
		public static readonly StringName WinGame = "WinGame";
	}
}

public partial class QodotBuildWatcher
{
	public class SignalName
	{
		public static readonly StringName BuildComplete = "BuildComplete";
	}
}

public partial class WorldLayoutShuffler
{
	public class SignalName
	{
		public static readonly StringName ShufflingDone = "ShufflingDone";
	}
}
