// Stand-in for System.ComponentModel.DesignerProperties (phone platform): never in a design tool.
namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        public static bool IsInDesignTool
        {
            get { return false; }
        }
    }
}
