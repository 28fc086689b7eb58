// Stand-in for the host's proxy template: each member prints its name and the filled-in values.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        void Say(string member) { System.Console.WriteLine(member + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%"); }
        public void GetLogicalNames() { Say("GetLogicalNames"); }
        public void GetInputParameters() { Say("GetInputParameters"); }
        public void GetOutputParameters() { Say("GetOutputParameters"); }
        public void Draw() { Say("Draw"); }
    }
}
