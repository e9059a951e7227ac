/*
 * Ways a resource can be chosen, with fixed numeric values 0 to 2.
 */
namespace Scheduling.DataModel.SearchDM
{
    public enum ResourceSelectionType
    {
        Auto               = 0,
        Manual             = 1,
        Group              = 2
    }
}
