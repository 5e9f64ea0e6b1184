/*
 * The four screen corners where the overlay can be placed.
 */
namespace Drarimex.App.Platform;

public enum OverlayCorner { TopLeft, TopRight, BottomLeft, BottomRight }
