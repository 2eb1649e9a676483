namespace D2.Data.Ui;

/// <summary>Advanced by the elapsed time each frame.</summary>
public interface IUiTicking
{
    void Tick(int elapsedMs, UiScreenState ui);
}
