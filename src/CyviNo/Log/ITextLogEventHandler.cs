/*
 * Callback signature for handlers that receive one log message as plain text.
 */
namespace CyviNo.Log
{
    public delegate void ITextLogEventHandler(string message);
}
