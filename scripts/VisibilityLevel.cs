/*
 * Names three degrees of exposure, from hidden in shadow to fully visible.
 */
namespace Roguethief;


public enum VisibilityLevel{
	InShadow,
	BarelyVisible,
	Visible,
}
