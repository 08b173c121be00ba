// Stand-in for the dashboard host's gadget attributes: they only carry what the host reads off a gadget's controller.
using System;

namespace EPiServer.Shell.Gadgets
{
    [AttributeUsage(AttributeTargets.Class)]
    public class GadgetAttribute : Attribute
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string ClientScriptInitMethod { get; set; }
    }
}

namespace EPiServer.Shell.Web
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CssResourceAttribute : Attribute
    {
        public CssResourceAttribute(string path) { Path = path; }
        public string Path { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ScriptResourceAttribute : Attribute
    {
        public ScriptResourceAttribute(string path) { Path = path; }
        public string Path { get; private set; }
    }
}
