/*
 * Immutable outcome of a parse: whether it succeeded, a message, and a numeric level.
 */
namespace Wintermute
{
	internal class ParseResult
    {
        public readonly bool Success;
        public readonly string Message;
        public readonly int Level;
        public ParseResult(bool success, string message, int level)
        {
            Success = success;
            Message = message;
            Level = level;
        }
    }
}
