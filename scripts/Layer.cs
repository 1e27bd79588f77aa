/*
 * Render layer numbers, and their conversion to one-bit masks.
 */
using Godot;

namespace Roguethief;

public static class Layer
{
	public const int WORLD = 1;
	public const int FIRST_PERSON = 2;
	/// <summary>
	/// Layers count from 1: layer 2 gives 1u &lt;&lt; 1 = 2.
	/// </summary>
	public static uint MaskForOnly(int layer) => 1u << (layer - 1);
}
