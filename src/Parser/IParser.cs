/*
 * Parse returns nothing, so implementations keep their findings about the line in their own state.
 */
namespace CalnoLix.Parser
{
    public interface IParser
    {
        void Parse(string sourceFileName, int lineNumber);
    }
}
