/*
 * Builds error message strings by appending either a response's error text or an exception's
 * message to a caller's message.
 */
using System;
using OrionIntegration.Types;

namespace OrionIntegration.Helpers;

public class ErrorHelper
{
    public static string GetError<T>(OrionResponse<T> response, string message)
    {
        // For example, message "Load failed" with Error "timeout" gives "Load failed - timeout"; a
        // null or empty Error returns the message alone.
        return message + (string.IsNullOrEmpty(response.Error) ? "" : " - " + response.Error);
    }

    public static string GetError(string message, Exception exception)
    {
        return message + ": " + exception.Message;
    }
}
