// Stand-in for the Godot engine: the math and attributes come from the real GodotSharp package,
// which runs without the engine; these aliases let the scripts' `using Godot;` find them.
extern alias GodotSharp;

global using Aabb = GodotSharp::Godot.Aabb;
global using Basis = GodotSharp::Godot.Basis;
global using Color = GodotSharp::Godot.Color;
global using ExportAttribute = GodotSharp::Godot.ExportAttribute;
global using ExportGroupAttribute = GodotSharp::Godot.ExportGroupAttribute;
global using Mathf = GodotSharp::Godot.Mathf;
global using PropertyHint = GodotSharp::Godot.PropertyHint;
global using Quaternion = GodotSharp::Godot.Quaternion;
global using Rid = GodotSharp::Godot.Rid;
global using SignalAttribute = GodotSharp::Godot.SignalAttribute;
global using ToolAttribute = GodotSharp::Godot.ToolAttribute;
global using Transform3D = GodotSharp::Godot.Transform3D;
global using Vector2 = GodotSharp::Godot.Vector2;
global using Vector3 = GodotSharp::Godot.Vector3;
