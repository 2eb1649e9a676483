/*
 * Loads the packed scene named by --scene and, if it is missing or fails to load, exits with code
 * 1; otherwise it instantiates the scene inside a new ScreenStage child, with the fit mode taken
 * from --scale.
 */
using System.Collections.Generic;
using Godot;
using D2.Data.Ui;

namespace D2.Godot;

/// <summary>Запускает сцену из --scene внутри игрового окна ScreenStage.</summary>
public partial class StageHost : Node
{
    public override void _Ready()
    {
        string[] args = OS.GetCmdlineUserArgs();
        string? scene = MapSource.Arg(args, "--scene");
        PackedScene? packed = scene is null ? null : ResourceLoader.Load<PackedScene>(scene, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (packed is null)
        {
            GD.PrintErr($"StageHost: нужна сцена --scene res://… (дано {scene ?? "ничего"})");
            GetTree().Quit(1);
            return;
        }
        // When ScreenFit.Parse gives null, GetValueOrDefault supplies the type's default value as
        // the mode.
        ScreenStage stage = new() { Name = "Stage", Mode = ScreenFit.Parse(MapSource.Arg(args, "--scale")).GetValueOrDefault() };
        AddChild(stage);
        GD.Print($"stage {stage.Describe()}");
        stage.Stage.AddChild(packed.Instantiate());
    }
}
