/*
 * Plain value struct grouping a modality's key, priority, SPS count and name.
 */
namespace Scheduling.DataModel.SearchDM
{
    public struct ModalityIdentifier
    {
        public decimal Key;
        public int Priority;
        public int SpsCount;
        public string Name;
    }
}
