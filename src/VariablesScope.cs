/*
 * Marks whether a variable is local, a parameter, or a class member.
 */
namespace CalnoLix
{
    public enum VariablesScope
    {
        Local = 0,
        Parametar = 1,
        Class = 2
    }
}
