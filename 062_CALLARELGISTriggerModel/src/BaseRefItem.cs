/*
 * An abstract base that gives each reference item an integer ID, a name and a description.
 */
namespace CALLAREL.GISTriggerModel
{
    public abstract class BaseRefItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
