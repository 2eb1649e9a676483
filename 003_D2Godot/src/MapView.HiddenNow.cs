/*
 * Adds one private string field to the partial MapView node.
 */
using D2.Data;
using D2.Rules;
using Godot;

namespace D2.Godot;

public partial class MapView : Node2D
{
    private string _hiddenNow;
}
