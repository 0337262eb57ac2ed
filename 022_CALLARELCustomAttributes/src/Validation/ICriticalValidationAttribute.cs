/*
 * Declares a contract exposing an attribute's base error message as BaseErrorMessage.
 */
namespace CALLAREL.CustomAttributes.Validation
{
    public interface ICriticalValidationAttribute
    {
        string BaseErrorMessage { get; }
    }
}
