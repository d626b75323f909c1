using TextCopy;

namespace SelraFen.RemoteAgent;

// The host clipboard for FileTransfer's clip and clipget (on Linux TextCopy runs xsel under X).
public static class ClipboardBridge
{
    public static string? Get() => ClipboardService.GetText();

    // Null on success, else the reason, which FileTransfer shows to the operator.
    public static string? Set(string text)
    {
        try
        {
            ClipboardService.SetText(text);
            return null;
        }
        catch (Exception e) { return e.Message; }
    }
}
