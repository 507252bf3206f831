// Stand-in for the Navisworks API (Navisworks is not on these machines): what an add-in derives
// from and is marked with. Here the host's part (the example) calls Execute itself.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    public abstract class AddInPlugin
    {
        public abstract int Execute(params string[] parameters);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
    }

    public enum AddInLocation { AddIn }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInPluginAttribute : Attribute
    {
        public AddInPluginAttribute(AddInLocation location)
        {
            Location = location;
        }

        public AddInLocation Location { get; }
    }
}
