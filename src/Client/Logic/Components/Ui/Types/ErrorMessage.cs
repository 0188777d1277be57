/*
 * Error text with an optional numeric code that defaults to 0. HasError counts as an error only a
 * non-empty message, so null and empty text both mean no error.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage
{
    public string Message { get; }
    public int Code { get; }

    public ErrorMessage(string message, int code = 0)
    {
        Message = message;
        Code = code;
    }

    public override string ToString()
    {
        return string.IsNullOrEmpty(Message) ? "" : Message;
    }
}

public static class ErrorMessageExtensions
{
    public static bool HasError(this ErrorMessage? errorMessage)
    {
        return !string.IsNullOrEmpty(errorMessage?.Message);
    }
}
