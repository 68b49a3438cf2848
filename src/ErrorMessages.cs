/*
 * Builds a user-facing message from an exception. It walks the InnerException chain for a
 * Win32Exception with native code 1223 and returns the cancellation hint. Otherwise it maps a
 * refused-connection message to the server-unavailable text, or returns the message as it is.
 */
using System;
using System.ComponentModel;

namespace QuareVex.Windows;

public static class ErrorMessages
{
    public static string Friendly(Exception error)
    {
        for (var current = error; current != null; current = current.InnerException!)
        {
            if (current is Win32Exception { NativeErrorCode: 1223 })
                return "Действие отменено. Нажмите «Восстановить сеть QuareVex» и подтвердите запрос Windows, "
                    + "если подключение не завершено.";
        }
        return error.Message.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
            ? "Сервер QuareVex временно недоступен"
            : error.Message;
    }
}
