/*
 * Collects lookup items and gets one back by its integer id.
 */
namespace CalnoLix
{
    public interface ITSVarLookupItem
    {
        void AddVarLookupItem(TSVarLookupItem varLookupItem);

        TSVarLookupItem GetLookupItemById(int id);
    }
}
