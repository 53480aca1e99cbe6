/*
 * Clipboard contract: once listening starts, ClipboardTextChanged reports new text, and
 * SetClipboardText writes text in.
 */
namespace IxraLix.Core.Interfaces;

public interface IClipboardSyncService : IDisposable
{
    event EventHandler<string>? ClipboardTextChanged;
    void SetClipboardText(string text);
    void StartListening();
    void StopListening();
}
