/*
 * An immutable record of a parse error's message, line and position. The private constructor makes
 * Create the only way to build one.
 */
namespace SyleRo.Seldavex.Core.Meta.N3
{
    public class ParserError
    {
        ParserError()
        {
        }

        public int Line { get; private set; }
        public int Position { get; private set; }
        public string Message { get; private set; }

        public static ParserError Create(string message, int line, int position)
        {
            var err = new ParserError {Message = message, Line = line, Position = position};
            return err;
        }
    }
}
