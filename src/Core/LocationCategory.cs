/*
 * Holds one named group of prefab names with a Checked flag that the panel's checklist reads and
 * writes directly.
 */
namespace LocationFinder.Core
{
    public class LocationCategory
    {
        public string   Name;
        public string[] Prefabs;
        public bool     Checked;

        public LocationCategory(string name, bool defaultChecked, params string[] prefabs)
        {
            Name     = name;
            Prefabs  = prefabs;
            Checked  = defaultChecked;
        }
    }
}
