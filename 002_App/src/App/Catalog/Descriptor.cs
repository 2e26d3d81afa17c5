/*
 * Holds a label, a description and an integer priority, each set by the constructor and changeable
 * later through its own setter method.
 */
namespace App.Catalog
{
    class Descriptor
    {
        private string label;
        private string description;
        private int priority;

        /// <summary>
        /// Assigns each argument through its setter, storing values as given, null included.
        /// </summary>
        public Descriptor(string c, string d, int j)
        {
            SetLabel(c);
            SetDescription(d);
            SetPriority(j);
        }

        public string Label() => label;

        public void SetLabel(string c) => label = c;

        public string Description() => description;

        public void SetDescription(string c) => description = c;

        public int Priority() => priority;

        public void SetPriority(int c) => priority = c;
    }
}
