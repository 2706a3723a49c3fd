// The host's part: creates TE_AllLayers through the Grasshopper stand-in, prints its registration, runs one
// solution with the Site given on the command line and prints every output. URL and key reach the component
// as it reads them: LORVIVEX_URL and LORVIVEX_API_KEY.
using System;
using System.Collections;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using LorviVex.Components;
using Rhino.Geometry;

namespace LorviVex.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var component = new TE_AllLayers();
            var icon = component.Icon_24x24;
            Console.WriteLine($"{component.Name} ({component.NickName}) in {component.Category} > {component.SubCategory}, {component.Exposure}, icon {icon.Width}x{icon.Height}");
            foreach (var input in component.Params.Input)
            {
                Console.WriteLine($"  input {input.Name}: {input.PersistentData}");
            }

            if (args.Length > 0) component.Params.Input.Find(p => p.Name == "Site").VolatileData = args[0];
            component.ComputeData();

            Console.WriteLine($"Message: {component.Message}");
            foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
            {
                foreach (var text in component.RuntimeMessages(level)) Console.WriteLine($"{level}: {text}");
            }
            foreach (var output in component.Params.Output)
            {
                Console.WriteLine($"  {output.Name}: {Describe(output.VolatileData)}");
            }
        }

        /// <summary>
        /// An output as text: items by value, lists and trees by count, meshes by their counts.
        /// </summary>
        private static string Describe(object data)
        {
            switch (data)
            {
                case null: return "(none)";
                case Mesh mesh: return $"mesh, {mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces, {mesh.VertexColors.Count} colours";
                case IGH_DataTree tree: return $"tree, {tree.BranchCount} branches, {tree.DataCount} items";
                case string text: return text;
                case IEnumerable list: return $"list, {list.Cast<object>().Count()} items";
                default: return data.ToString();
            }
        }
    }
}
