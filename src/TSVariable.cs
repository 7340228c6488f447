/*
 * Id-and-name reference to a variable, held in frame, watch and lookup-item lists.
 */
namespace CalnoLix
{
    public class TSVariable
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
