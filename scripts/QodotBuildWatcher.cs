using Godot;

namespace Roguethief;

// It'd be nice to subclass Qodot's `QodotMap`, but you can't — gdscript class
// extensions are, as far as I can tell, purely a gdscript phenomenon. As a workaround,
// we attach this script to the map and use it to trigger a proxy signal when the Qodot
// build completes.
public partial class QodotBuildWatcher : Node3D
{
	[Signal] public delegate void BuildCompleteEventHandler();

	public void BuildCompletedProxy()
	{
		EmitSignal(SignalName.BuildComplete);
	}
}
