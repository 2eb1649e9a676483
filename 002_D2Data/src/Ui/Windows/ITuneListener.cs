namespace D2.Data.Ui.Windows;

/// <summary>Told when a tune has finished playing.</summary>
public interface ITuneListener
{
    void TuneEnded(UiScreenState ui);
}
