using Microsoft.Maui.Handlers;

namespace OS.OBDII.PartialClasses
{
    /// <summary>
    /// Android's handler for OSHapticButton: the platform button, whose press the control
    /// itself turns into haptic feedback.
    /// </summary>
    public class OSHapticButtonHandler : ButtonHandler
    {
    }
}
