// Stand-in for the Godot engine: plain physics. A collision object's shape is the axis-aligned box
// around its CollisionShape3D children (rotation ignored); bodies move axis by axis and stop at
// bodies that they were not already overlapping. All space is navigable.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>
/// Each shape reduces to half extents for a box. All motion, area overlap and casting go through
/// PhysicsServer, which scans the whole scene tree for collision objects whose layer meets a mask
/// and sweeps segments against their boxes. PhysicsServer.Step moves unfrozen rigid bodies first,
/// then updates areas, then runs enabled rays, so areas and rays see the positions from that step.
/// </summary>
public class Shape3D : Resource
{
	internal virtual Vector3 HalfExtents => Vector3.Zero;
}

public class SphereShape3D : Shape3D
{
	public float Radius { get; set; } = 0.5f;
	internal override Vector3 HalfExtents => Vector3.One * Radius;
}

public class CylinderShape3D : Shape3D
{
	public float Radius { get; set; } = 0.5f;
	public float Height { get; set; } = 2;
	internal override Vector3 HalfExtents => new(Radius, Height / 2, Radius);
}

public class BoxShape3D : Shape3D
{
	public Vector3 Size { get; set; } = Vector3.One;
	internal override Vector3 HalfExtents => Size / 2;
}

public partial class CollisionShape3D : Node3D
{
	public Shape3D Shape { get; set; }
}

public partial class CollisionObject3D : Node3D
{
	public uint CollisionLayer { get; set; } = 1;
	public uint CollisionMask { get; set; } = 1;

	internal Aabb? Box()
	{
		Aabb? box = null;
		foreach (var shape in GetChildren().OfType<CollisionShape3D>().Where(shape => shape.Shape != null))
		{
			var half = shape.Shape.HalfExtents;
			var own = new Aabb(shape.GlobalPosition - half, half * 2);
			box = box?.Merge(own) ?? own;
		}
		return box;
	}
}

public partial class StaticBody3D : CollisionObject3D { }

public partial class Area3D : CollisionObject3D
{
	private List<CollisionObject3D> overlapping = new();

	public event Action<Node3D> BodyEntered;
	public event Action<Node3D> BodyExited;
	public event Action<Area3D> AreaEntered;

	internal void Update()
	{
		var now = Box() is Aabb box
			? PhysicsServer.Objects(this, CollisionMask, this, true).Where(other => other.Box() is Aabb otherBox && box.Intersects(otherBox)).ToList()
			: new List<CollisionObject3D>();
		foreach (var other in now.Except(overlapping))
		{
			if (other is Area3D area)
			{
				AreaEntered?.Invoke(area);
			}
			else
			{
				BodyEntered?.Invoke(other);
			}
		}
		// Areas that stop overlapping raise nothing here, while Godot emits area_exited for them.
		foreach (var other in overlapping.Except(now).Where(other => other is not Area3D))
		{
			BodyExited?.Invoke(other);
		}
		overlapping = now;
	}
}

public partial class CharacterBody3D : CollisionObject3D
{
	private bool onFloor;
	private Vector3 floorNormal;

	public Vector3 Velocity { get; set; }
	public float SafeMargin { get; set; } = 0.001f;
	public float FloorSnapLength { get; set; } = 0.1f;

	public bool IsOnFloor() => onFloor;
	public Vector3 GetFloorNormal() => floorNormal;

	public bool MoveAndSlide()
	{
		var contacts = new List<(CollisionObject3D Body, Vector3 Normal)>();
		var velocity = Velocity;
		bool wasOnFloor = onFloor;
		PhysicsServer.Move(this, ref velocity, (float)GetPhysicsProcessDeltaTime(), contacts);
		bool collided = contacts.Count > 0;
		if (wasOnFloor && velocity.Y <= 0 && !contacts.Any(contact => contact.Normal.Y > 0))
		{
			var snap = Vector3.Down * FloorSnapLength;
			var moved = PhysicsServer.Move(this, ref snap, 1, contacts);
			if (!contacts.Any(contact => contact.Normal.Y > 0))
			{
				GlobalPosition -= moved;
			}
		}
		onFloor = contacts.Any(contact => contact.Normal.Y > 0);
		// On a floor the normal is always straight up here, whatever the surface, while Godot
		// reports the surface's own normal.
		floorNormal = onFloor ? Vector3.Up : Vector3.Zero;
		Velocity = velocity;
		return collided;
	}
}

public class PhysicsDirectBodyState3D : GodotObject
{
	private readonly List<(CollisionObject3D Body, Vector3 Normal)> contacts;

	internal PhysicsDirectBodyState3D(List<(CollisionObject3D Body, Vector3 Normal)> contacts)
	{
		this.contacts = contacts;
	}

	public int GetContactCount() => contacts.Count;
	public Vector3 GetContactLocalNormal(int contactIdx) => contacts[contactIdx].Normal;
}

// Gravity 9.8 when not frozen; rotation is not simulated.
public partial class RigidBody3D : CollisionObject3D
{
	private List<(CollisionObject3D Body, Vector3 Normal)> contacts = new();

	public bool Freeze { get; set; }
	public bool ContactMonitor { get; set; }
	public Vector3 LinearVelocity { get; set; }
	public float Mass { get; set; } = 1;
	public event Action<Node> BodyEntered;

	public virtual void _IntegrateForces(PhysicsDirectBodyState3D state) { }

	/// <summary>
	/// The position argument is ignored. Godot adds spin for an impulse applied off the centre, and
	/// this stub has no rotation.
	/// </summary>
	public void ApplyImpulse(Vector3 impulse, Vector3 position = default)
	{
		LinearVelocity += impulse / Mass;
	}

	/// <summary>
	/// This does nothing here; in Godot it changes the angular velocity.
	/// </summary>
	public void ApplyTorqueImpulse(Vector3 impulse) { }

	internal void Step(float delta)
	{
		_IntegrateForces(new PhysicsDirectBodyState3D(contacts));
		var previous = contacts;
		contacts = new();
		var velocity = LinearVelocity + Vector3.Down * 9.8f * delta;
		PhysicsServer.Move(this, ref velocity, delta, contacts);
		if (contacts.Any(contact => contact.Normal.Y > 0))
		{
			// Friction on the floor, with a coefficient of 1.
			var sliding = new Vector3(velocity.X, 0, velocity.Z);
			velocity -= sliding.LimitLength(9.8f * delta);
		}
		LinearVelocity = velocity;
		if (ContactMonitor)
		{
			foreach (var contact in contacts.Where(contact => !previous.Any(old => old.Body == contact.Body)))
			{
				BodyEntered?.Invoke(contact.Body);
			}
		}
	}
}

public partial class RayCast3D : Node3D
{
	private GodotObject collider;
	private Vector3 collisionPoint;

	public bool Enabled { get; set; } = true;
	public Vector3 TargetPosition { get; set; } = Vector3.Down;
	public uint CollisionMask { get; set; } = 1;
	public bool ExcludeParent { get; set; } = true;
	public bool CollideWithAreas { get; set; }

	// The nearest hit; a box that holds the ray's start is not hit.
	public void ForceRaycastUpdate()
	{
		var from = GlobalPosition;
		var motion = GlobalBasis * TargetPosition;
		collider = null;
		float nearest = float.MaxValue;
		foreach (var other in PhysicsServer.Objects(this, CollisionMask, ExcludeParent ? GetParent() as CollisionObject3D : null, CollideWithAreas))
		{
			if (other.Box() is Aabb box && !box.HasPoint(from) && PhysicsServer.Sweep(box, from, motion) is float t && t < nearest)
			{
				nearest = t;
				collider = other;
				collisionPoint = from + motion * t;
			}
		}
	}

	public bool IsColliding() => collider != null;
	public GodotObject GetCollider() => collider;
	public Vector3 GetCollisionPoint() => collisionPoint;
}

// Sweeps its shape's box along TargetPosition and reports each body that the sweep touches.
public partial class ShapeCast3D : Node3D
{
	private readonly List<Vector3> points = new();

	public Shape3D Shape { get; set; }
	public Vector3 TargetPosition { get; set; } = Vector3.Down;
	public float Margin { get; set; }
	public uint CollisionMask { get; set; } = 1;
	public bool ExcludeParent { get; set; } = true;

	public void ForceShapecastUpdate()
	{
		points.Clear();
		var from = GlobalPosition;
		var motion = GlobalBasis * TargetPosition;
		var half = Shape.HalfExtents + Vector3.One * Margin;
		foreach (var other in PhysicsServer.Objects(this, CollisionMask, ExcludeParent ? GetParent() as CollisionObject3D : null, false))
		{
			if (other.Box() is Aabb box && PhysicsServer.Sweep(PhysicsServer.Grow(box, half), from, motion) is float t)
			{
				points.Add((from + motion * t).Clamp(box.Position, box.End));
			}
		}
	}

	public bool IsColliding() => points.Count > 0;
	public int GetCollisionCount() => points.Count;
	public Vector3 GetCollisionPoint(int index) => points[index];
}

public partial class NavigationRegion3D : Node3D
{
	/// <summary>
	/// This bakes nothing here, unlike Godot, which builds the region's navigation mesh.
	/// </summary>
	public void BakeNavigationMesh(bool onThread = true) { }
}

// Walks a straight path to its target.
public partial class NavigationAgent3D : Node
{
	private Vector3 targetPosition;
	private bool targetSet;

	public float TargetDesiredDistance { get; set; } = 1;

	public Vector3 TargetPosition
	{
		get => targetPosition;
		set
		{
			targetPosition = value;
			targetSet = true;
		}
	}

	public Vector3 GetNextPathPosition() => targetPosition;
	public Rid GetNavigationMap() => default;

	public bool IsNavigationFinished() =>
		!targetSet || GetParent<Node3D>().GlobalPosition.DistanceTo(targetPosition) <= TargetDesiredDistance;
}

public static class NavigationServer3D
{
	public static Vector3 MapGetClosestPoint(Rid map, Vector3 toPoint) => toPoint;
}

internal static class PhysicsServer
{
	// Overlaps shallower than this are contacts, not overlaps.
	private const float Tolerance = 1e-4f;

	internal static IEnumerable<CollisionObject3D> Objects(Node from, uint mask, CollisionObject3D exclude, bool areas) =>
		from.GetTree().Root.Descendants().OfType<CollisionObject3D>()
			.Where(other => other != exclude && (other.CollisionLayer & mask) != 0 && (areas || other is not Area3D));

	internal static Aabb Grow(Aabb box, Vector3 half) => new(box.Position - half, box.Size + half * 2);

	// The fraction of the motion at which the segment enters the box's inside, if it does.
	internal static float? Sweep(Aabb box, Vector3 from, Vector3 motion)
	{
		float enter = 0, exit = 1;
		for (int axis = 0; axis < 3; axis++)
		{
			float min = box.Position[axis] + Tolerance, max = box.End[axis] - Tolerance;
			if (motion[axis] == 0)
			{
				if (from[axis] <= min || from[axis] >= max)
				{
					return null;
				}
				continue;
			}
			float t1 = (min - from[axis]) / motion[axis], t2 = (max - from[axis]) / motion[axis];
			enter = Math.Max(enter, Math.Min(t1, t2));
			exit = Math.Min(exit, Math.Max(t1, t2));
		}
		return enter < exit ? enter : null;
	}

	// Moves axis by axis, stopping flush against what it meets, and returns how far it went.
	internal static Vector3 Move(CollisionObject3D body, ref Vector3 velocity, float delta, List<(CollisionObject3D Body, Vector3 Normal)> contacts)
	{
		if (body.Box() is not Aabb box)
		{
			body.GlobalPosition += velocity * delta;
			return velocity * delta;
		}
		var half = box.Size / 2;
		var start = box.GetCenter();
		var center = start;
		var others = Objects(body, body.CollisionMask, body, false)
			.Where(other => other.Box() is Aabb otherBox && !box.Grow(-Tolerance).Intersects(otherBox))
			.Select(other => (Body: other, Box: Grow(other.Box().Value, half))).ToList();
		foreach (int axis in new[] { 1, 0, 2 })
		{
			var step = Vector3.Zero;
			step[axis] = velocity[axis] * delta;
			if (step[axis] == 0)
			{
				continue;
			}
			(CollisionObject3D Body, Aabb Box)? hit = null;
			float nearest = 1;
			foreach (var other in others)
			{
				if (Sweep(other.Box, center, step) is float t && t < nearest)
				{
					nearest = t;
					hit = other;
				}
			}
			if (hit is { } blocker)
			{
				float sign = Math.Sign(step[axis]);
				center[axis] = sign > 0 ? blocker.Box.Position[axis] : blocker.Box.End[axis];
				var normal = Vector3.Zero;
				normal[axis] = -sign;
				contacts.Add((blocker.Body, normal));
				velocity[axis] = 0;
			}
			else
			{
				center += step;
			}
		}
		body.GlobalPosition += center - start;
		return center - start;
	}

	internal static void Step(Node root, float delta)
	{
		var nodes = root.Descendants().ToList();
		foreach (var body in nodes.OfType<RigidBody3D>().Where(body => !body.Freeze && body.IsInsideTree()))
		{
			body.Step(delta);
		}
		foreach (var area in nodes.OfType<Area3D>().Where(area => area.IsInsideTree()))
		{
			area.Update();
		}
		foreach (var ray in nodes.OfType<RayCast3D>().Where(ray => ray.Enabled && ray.IsInsideTree()))
		{
			ray.ForceRaycastUpdate();
		}
	}
}
