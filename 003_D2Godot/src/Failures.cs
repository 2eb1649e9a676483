using System.Threading.Tasks;
using Godot;

namespace D2.Godot;

/// <summary>Сбой — строкой в журнал и, если это проверка, с кодом 1.</summary>
public static class Failures
{
    /// <summary>Идет ли проверка — <c>--check</c> после <c>--</c>.</summary>
    public static bool Checking => System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--check") >= 0;

    /// <summary>
    /// Outside a check this only logs and returns, so the caller carries on after the failure.
    /// </summary>
    public static void Report(Node node, string where, System.Exception e)
    {
        System.ArgumentNullException.ThrowIfNull(e);
        GD.PushError($"{where}: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        PortProbe.Journal?.Error("caught", e.ToString(), where);
        if (Checking)
            Quit(node);
    }

    /// <summary>Тело под async void — после raise исключение не уносит движок.</summary>
    public static async void Run(Node node, System.Func<Task> body, string where)
    {
        System.ArgumentNullException.ThrowIfNull(body);
        try { await body(); }
        catch (System.Exception e)
        {
            Report(node, where, e);
            // Report quits only under --check, so an exception escaping the body ends the process
            // with code 1 either way.
            Quit(node);
        }
    }

    /// <summary>
    /// Uses the node's tree while the node is live and in the tree. Otherwise it uses the main loop
    /// if that is a SceneTree; with neither, nothing quits.
    /// </summary>
    private static void Quit(Node node)
    {
        if (node != null && GodotObject.IsInstanceValid(node) && node.IsInsideTree())
        {
            node.GetTree().Quit(1);
            return;
        }

        if (Engine.GetMainLoop() is SceneTree tree)
            tree.Quit(1);
    }
}
