/*
 * Input-injection contract: pointer position uses normalized coordinates, buttons and keys take
 * separate down and up events.
 */
namespace IxraLix.Core.Interfaces;

public interface IInputInjector
{
    void InjectMouseMove(double normalizedX, double normalizedY);
    void InjectMouseButton(int button, bool isDown);
    void InjectMouseWheel(int delta);
    void InjectKey(int virtualKey, bool isDown, bool isExtended, string? character = null);
    void ReleaseAllKeys();
}
