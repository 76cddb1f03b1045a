/*
 * Severity levels for validation messages, from information to error.
 */
namespace BrisaFen.Rendering.Nature
{
    public enum ValidationMessageType
    {
        Info, Warning, Error
    }
}
