// Stand-in for the CAD host program: loads the subassembly library named by its one argument,
// creates the class by name and calls its four members in the host's order.
using System;
using System.Reflection;

class Host
{
    static void Main(string[] args)
    {
        Type type = Assembly.LoadFrom(args[0]).GetType("Subassembly.Plataforma_doble_rail", true);
        object subassembly = Activator.CreateInstance(type);
        foreach (string member in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            type.GetMethod(member).Invoke(subassembly, null);
    }
}
